using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorTools.Model.Shared;

namespace CService.Model;

/// <summary>The engine's save folders: an empty setting means its default under the program folder.</summary>
internal static class SaveFolders
{
    public static string Renew(string path) => OrDefault(path, "Renew");

    public static string Distr(string path) => OrDefault(path, "Distr");

    /// <summary>renew.ini of the program folder, read when it exists.</summary>
    public static RenewIniList ReadRenewIni()
    {
        var renewIni = ProgramSearcher.FindRenewIniList();
        if (renewIni.Exists()) renewIni.Read();
        return renewIni;
    }

    public static string ProgramFolder(string folder, string programId, RenewIniList renewIni)
        => Path.Combine(folder, CommonInfo.GetProgramSubDirectory(programId, renewIni));

    private static string OrDefault(string path, string name)
        => string.IsNullOrWhiteSpace(path) ? Path.Combine(IOHelperShared.GetCurrentDirectory(), name) : path;
}
