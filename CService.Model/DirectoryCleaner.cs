/*
 * CleanForPrograms resolves each program's renew and distribution folders through SaveFolders,
 * where an empty path falls back to a default under the current directory. It then deletes the
 * older version subfolders in each of those folders. Each kind of folder has its own keep count.
 */
using CService.Model.Shared;
using NLog;
using RalvenorSetup.Model.Shared.Helpers;

namespace CService.Model;

/// <summary>
/// Keeps, per program, the newest storeRenewVersionsNum version folders of &lt;renew&gt;/&lt;id&gt;/ and the
/// newest storeDistrVersionsNum of &lt;distr&gt;/&lt;id&gt;/, versions compared with VersionMaskHelper.VersionToDouble.
/// A folder that cannot be deleted is logged and left.
/// </summary>
public class DirectoryCleaner
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private readonly string _distrSavePath;
    private readonly string _renewSavePath;
    private readonly int _storeRenewVersionsNum;
    private readonly int _storeDistrVersionsNum;

    public DirectoryCleaner(string distrSavePath, string renewSavePath, int storeRenewVersionsNum, int storeDistrVersionsNum)
    {
        _distrSavePath = distrSavePath;
        _renewSavePath = renewSavePath;
        _storeRenewVersionsNum = storeRenewVersionsNum;
        _storeDistrVersionsNum = storeDistrVersionsNum;
    }

    public void CleanForPrograms(ProgramItem[] programs)
    {
        // renew.ini is read once and passed to every subfolder lookup, because it takes part in
        // naming each program's subfolder.
        var renewIni = SaveFolders.ReadRenewIni();
        foreach (var program in programs)
        {
            Clean(SaveFolders.ProgramFolder(SaveFolders.Renew(_renewSavePath), program.Id, renewIni), _storeRenewVersionsNum);
            Clean(SaveFolders.ProgramFolder(SaveFolders.Distr(_distrSavePath), program.Id, renewIni), _storeDistrVersionsNum);
        }
    }

    private static void Clean(string folder, int keep)
    {
        if (!Directory.Exists(folder)) return;
        // Example: with keep 2 and subfolders scoring 4, 3 and 2 under VersionToDouble, the one
        // scoring 2 is deleted. A keep of zero or less skips nothing, so every subfolder is
        // deleted. Ties keep the order GetDirectories returned.
        var old = Directory.GetDirectories(folder)
            .OrderByDescending(m => VersionMaskHelper.VersionToDouble(Path.GetFileName(m)))
            .Skip(keep);
        foreach (var version in old)
        {
            try
            {
                // The delete is recursive, so the version's files go too. A failure on one folder
                // does not stop the cleaning of the next.
                Directory.Delete(version, true);
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Cannot delete {0}", version);
            }
        }
    }
}
