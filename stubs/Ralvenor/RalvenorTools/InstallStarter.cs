// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: the
// install starter downloads a program's latest version into the distribution folder, or installs
// the downloaded distribution into an install folder.
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using RalvenorTools.Model.Shared;
using RalvenorTools.Model.Shared.Enums;

namespace RalvenorTools.Model.Setup.Starters
{
    /// <summary>
    /// DownloadOnly copies &lt;source&gt;/&lt;id&gt;/&lt;latest&gt;/ into &lt;distr&gt;/&lt;id&gt;/&lt;latest&gt;/; Force installs
    /// that distribution into installedPath (empty: &lt;program folder&gt;/Programs/&lt;id&gt;) and writes setup.ini.
    /// When the source is not reachable, the latest version is the newest one already downloaded.
    /// </summary>
    public class InstallStarter : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _programId;
        private readonly string _installedPath;
        private readonly UIInteractionClass _ui;
        private readonly InstallOptionsEnum _options;
        private readonly IAutoRenewIni _autoRenew;
        private readonly VersionsIni _versionsIni;
        private readonly string _distr;
        private readonly string _version;

        public InstallStarter(string programId, string installedPath, UIInteractionClass ui, IWindowManager windowManager,
            InstallOptionsEnum options, IAutoRenewIni autoRenew, string distrSavePath, OSRouteMode osRoute)
        {
            _programId = programId;
            _installedPath = string.IsNullOrWhiteSpace(installedPath) ? Path.Combine(UpdateFolders.ProgramDirectory, "Programs", programId) : installedPath;
            _ui = ui;
            _options = options;
            _autoRenew = autoRenew;
            _distr = Path.Combine(UpdateFolders.Distr(distrSavePath), programId);

            var discovery = new VersionsIniDiscovery(autoRenew);
            discovery.Discover();
            _versionsIni = discovery.VersionsIni;
            _version = _versionsIni.LatestVersion(programId);
            if (_version.Length == 0) _version = UpdateFolders.Versions(_distr).LastOrDefault() ?? string.Empty;
        }

        private string DistrVersion => Path.Combine(_distr, _version);

        /// <summary>
        /// Whether the distribution folder holds every file of the latest version; when the source is
        /// not reachable, whether the folder exists and is not empty. Callers pass true; the check is
        /// the same either way.
        /// </summary>
        public bool IsDistrCorrect(bool checkFiles)
        {
            if (_version.Length == 0 || !Directory.Exists(DistrVersion)) return false;
            var source = UpdateFolders.SourceVersion(_autoRenew, _programId, _version);
            if (source == null || !Directory.Exists(source)) return FileSet.List(DistrVersion).Length > 0;
            return FileSet.List(source).All(f =>
            {
                var copy = new FileInfo(Path.Combine(DistrVersion, f));
                return copy.Exists && copy.Length == new FileInfo(Path.Combine(source, f)).Length;
            });
        }

        public Task Start() => StarterSupport.Run(_ui, Logger, _options == InstallOptionsEnum.DownloadOnly ? Download : Install);

        public void Dispose() { }

        private void Download()
        {
            if (_version.Length == 0)
            {
                Report($"{_programId}: the latest version is unknown (update source {UpdateFolders.SourceName(_autoRenew)} not reachable).", ResultMessageType.Error);
                return;
            }
            var source = UpdateFolders.SourceVersion(_autoRenew, _programId, _version);
            if (source == null)
            {
                Report($"{_programId}: update source {UpdateFolders.SourceName(_autoRenew)} not reachable.", ResultMessageType.Error);
                return;
            }
            if (!Directory.Exists(source))
            {
                Report($"{_programId}: files of version {_version} not found in {source}.", ResultMessageType.Error);
                return;
            }
            FileSet.Copy(source, DistrVersion, FileSet.List(source), _ui);
            Report($"{_programId}: distribution of version {_version} downloaded to {DistrVersion}.");
        }

        private void Install()
        {
            var files = _version.Length == 0 ? Array.Empty<string>() : FileSet.List(DistrVersion);
            if (files.Length == 0)
            {
                Report($"{_programId}: no distribution found in {_distr}; download it first.", ResultMessageType.Error);
                return;
            }
            FileSet.Copy(DistrVersion, _installedPath, files, _ui);

            var setupIni = UpdateFolders.ReadSetupIni(_installedPath);
            setupIni.ProgramId = _programId;
            setupIni.Version = _version;
            var mainFile = files.FirstOrDefault(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase));
            if (mainFile != null) setupIni.MainFile = mainFile;
            if (_versionsIni.Contains(_programId))
            {
                setupIni.ProgramName = _versionsIni.GetValue(_programId, "NameRu");
                setupIni.ProgramNameEng = _versionsIni.GetValue(_programId, "NameEn");
            }
            setupIni.Write();

            var renewIni = ProgramSearcher.FindRenewIniList();
            if (renewIni.Exists()) renewIni.Read();
            renewIni.SetPath(_programId, _installedPath);
            renewIni.Write();
            Report($"{_programId}: version {_version} installed in {_installedPath}.");
        }

        private void Report(string message, ResultMessageType type = ResultMessageType.Info) => StarterSupport.Report(_ui, Logger, message, type);
    }
}
