// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: the
// update source is a folder holding versions.ini and <id>/<version>/ file sets; installed
// programs are listed in renew.ini in the program folder. An FTP source is never reachable.
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.Ini.Base;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace RalvenorTools.Model.Shared
{
    /// <summary>
    /// versions.ini of the update source: one section a program id with NameRu, NameEn, Mask,
    /// Version (the latest), Site, Online (0/1) and Desc. Empty when it was not discovered.
    /// </summary>
    public class VersionsIni : IniFile
    {
        public VersionsIni(string path) : base(path) { }

        internal bool Contains(string programId) => Sections.Contains(programId, StringComparer.OrdinalIgnoreCase);

        internal string LatestVersion(string programId) => GetValue(programId, "Version");
    }

    /// <summary>Finds and reads versions.ini of the update source.</summary>
    public class VersionsIniDiscovery
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IAutoRenewIni _autoRenew;

        public VersionsIniDiscovery(IAutoRenewIni autoRenew) => _autoRenew = UpdateFolders.Remember(autoRenew);

        /// <summary>Empty until Discover finds the file.</summary>
        public VersionsIni VersionsIni { get; private set; } = new(string.Empty);

        public void Discover()
        {
            var root = UpdateFolders.SourceRoot(_autoRenew);
            var ini = new VersionsIni(root == null ? string.Empty : Path.Combine(root, "versions.ini"));
            if (ini.Exists())
            {
                ini.Read();
            }
            else
            {
                Logger.Warn("Update source not reachable or without versions.ini: {0}", UpdateFolders.SourceName(_autoRenew));
            }
            VersionsIni = ini;
        }
    }

    /// <summary>renew.ini in the program folder: [id] Path=install folder.</summary>
    public class RenewIniList : IniFile
    {
        private const string PathKey = "Path";

        public RenewIniList(string path) : base(path) { }

        internal string GetPath(string programId) => GetValue(programId, PathKey);

        internal void SetPath(string programId, string path) => SetValue(programId, PathKey, path);
    }

    public static class ProgramSearcher
    {
        /// <summary>renew.ini of the program folder, not yet read.</summary>
        public static RenewIniList FindRenewIniList() => new(Path.Combine(IOHelperShared.GetCurrentDirectory(), "renew.ini"));
    }

    /// <summary>The folders the update engine works with.</summary>
    internal static class UpdateFolders
    {
        private static volatile IAutoRenewIni _lastSource;

        public static string ProgramDirectory => IOHelperShared.GetCurrentDirectory();

        /// <summary>
        /// Keeps the source settings last given to the engine in this process, for the starters that
        /// are not given any (check, repair).
        /// </summary>
        public static IAutoRenewIni Remember(IAutoRenewIni autoRenew)
        {
            if (autoRenew != null) _lastSource = autoRenew;
            return autoRenew;
        }

        public static IAutoRenewIni LastSource => _lastSource;

        /// <summary>The source folder, or null when the source is FTP (no server here) or the folder is missing.</summary>
        public static string SourceRoot(IAutoRenewIni autoRenew)
            => autoRenew is { IsRenewModeLocal: true } && !string.IsNullOrWhiteSpace(autoRenew.LocalRootDir) && Directory.Exists(autoRenew.LocalRootDir)
                ? autoRenew.LocalRootDir
                : null;

        public static string SourceName(IAutoRenewIni autoRenew)
            => autoRenew == null ? "(none)" : autoRenew.IsRenewModeLocal ? autoRenew.LocalRootDir : autoRenew.FtpServerAddr;

        /// <summary>&lt;source&gt;/&lt;id&gt;/&lt;version&gt;, or null when the source is not reachable.</summary>
        public static string SourceVersion(IAutoRenewIni autoRenew, string programId, string version)
        {
            var root = SourceRoot(autoRenew);
            return root == null ? null : Path.Combine(root, programId, version);
        }

        /// <summary>The renew save folder: AutoRenew.SaveRenewFilesPath, empty means &lt;program folder&gt;/Renew.</summary>
        public static string RenewSave(IAutoRenewIni autoRenew)
            => string.IsNullOrWhiteSpace(autoRenew?.SaveRenewFilesPath) ? Path.Combine(ProgramDirectory, "Renew") : autoRenew.SaveRenewFilesPath;

        /// <summary>The distribution folder: the given one, empty means &lt;program folder&gt;/Distr.</summary>
        public static string Distr(string distrSavePath)
            => string.IsNullOrWhiteSpace(distrSavePath) ? Path.Combine(ProgramDirectory, "Distr") : distrSavePath;

        /// <summary>
        /// The complete file set of an installed version: &lt;source&gt;/&lt;id&gt;/&lt;version&gt;/ when there,
        /// else the renew save copy; null when neither exists.
        /// </summary>
        public static string VersionFiles(IAutoRenewIni autoRenew, string programId, string version)
        {
            var source = SourceVersion(autoRenew, programId, version);
            if (source != null && Directory.Exists(source)) return source;
            var saved = Path.Combine(RenewSave(autoRenew), programId, version);
            return Directory.Exists(saved) ? saved : null;
        }

        /// <summary>The versions held in &lt;folder&gt;/&lt;version&gt;/ with at least one file, oldest first.</summary>
        public static string[] Versions(string folder)
            => Directory.Exists(folder)
                ? Directory.GetDirectories(folder)
                    .Where(d => Directory.EnumerateFiles(d, "*", SearchOption.AllDirectories).Any())
                    .Select(Path.GetFileName)
                    .OrderBy(VersionMaskHelper.VersionToDouble)
                    .ToArray()
                : Array.Empty<string>();

        public static bool IsNewer(string version, string than) => VersionMaskHelper.VersionToDouble(version) > VersionMaskHelper.VersionToDouble(than);

        /// <summary>setup.ini of an install folder, read when it exists.</summary>
        public static SetupIni ReadSetupIni(string directory)
        {
            var setupIni = new SetupIni(directory);
            if (setupIni.Exists()) setupIni.Read();
            return setupIni;
        }
    }

    /// <summary>Lists and copies the files of a folder, one file at a time.</summary>
    internal static class FileSet
    {
        /// <summary>Relative paths of every file under the folder, skipping the named top-level folders.</summary>
        public static string[] List(string directory, params string[] skipFolders)
        {
            if (!Directory.Exists(directory)) return Array.Empty<string>();
            return Directory.GetFiles(directory, "*", SearchOption.AllDirectories)
                .Select(f => Path.GetRelativePath(directory, f))
                .Where(f => !skipFolders.Any(s => f.StartsWith(s + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(f => f, StringComparer.Ordinal)
                .ToArray();
        }

        /// <summary>
        /// Copies the files (relative paths) from one folder to another, reporting progress 0..100 and
        /// checking for a cancel before each file. beforeReplace is called for a file about to be overwritten.
        /// </summary>
        public static void Copy(string fromDirectory, string toDirectory, IReadOnlyList<string> files, UIInteractionClass ui, Action<string> beforeReplace = null)
        {
            ui.ProgressInteraction.ReportProgress(0);
            for (var i = 0; i < files.Count; i++)
            {
                ui.ThrowIfCancelled();
                var destination = Path.Combine(toDirectory, files[i]);
                if (beforeReplace != null && File.Exists(destination)) beforeReplace(files[i]);
                IOHelperShared.CopyFile(Path.Combine(fromDirectory, files[i]), destination);
                ui.ProgressInteraction.ReportProgress((i + 1) * 100 / files.Count);
            }
            if (files.Count == 0) ui.ProgressInteraction.ReportProgress(100);
        }
    }
}
