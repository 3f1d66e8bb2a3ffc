// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: the
// shared run/report frame of the starters, and the renew starter (download renew files, renew an
// install folder, or list the renew steps already downloaded).
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using RalvenorSetup.Model.Shared.VersionsStuff;
using RalvenorTools.Model.Shared;
using RalvenorTools.Model.Shared.Enums;

namespace RalvenorTools.Model.Setup.Starters
{
    /// <summary>
    /// Runs a starter's work: failures are reported as Error messages, not thrown; a cancel surfaces
    /// as a faulted task holding the UserCancelledException.
    /// </summary>
    internal static class StarterSupport
    {
        public static Task Run(UIInteractionClass ui, NLog.Logger logger, Action work)
        {
            try
            {
                work();
                return Task.CompletedTask;
            }
            catch (UserCancelledException e)
            {
                logger.Info("Cancelled by user.");
                return Task.FromException(e);
            }
            catch (Exception e)
            {
                logger.Error(e);
                ui.ResultMessagesHandler.HandleMessage(e.Message, ResultMessageType.Error);
                return Task.CompletedTask;
            }
        }

        public static void Report(UIInteractionClass ui, NLog.Logger logger, string message, ResultMessageType type = ResultMessageType.Info)
        {
            logger.Log(type switch { ResultMessageType.Error => NLog.LogLevel.Error, ResultMessageType.Warning => NLog.LogLevel.Warn, _ => NLog.LogLevel.Info }, message);
            ui.ResultMessagesHandler.HandleMessage(message, type);
        }

        /// <summary>The latest version of the program named by the source's versions.ini.</summary>
        public static string LatestVersion(string programId, IAutoRenewIni autoRenew)
        {
            var discovery = new VersionsIniDiscovery(autoRenew);
            discovery.Discover();
            return discovery.VersionsIni.LatestVersion(programId);
        }
    }

    /// <summary>
    /// Renews an installed program to a version (empty: the latest), or with DownloadOnly copies the
    /// version's files into the renew save folder. With an empty target, DisablePrompt and
    /// UseOnlyLocalFiles it only lists the renew steps already in the renew save folder.
    /// </summary>
    public class AutoRenewStarter : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _installedPath;
        private readonly SetupIni _setupIni;
        private readonly string _targetVersion;
        private readonly UIInteractionClass _ui;
        private readonly RenewOptionsEnum _options;
        private readonly IAutoRenewIni _autoRenew;
        private readonly bool _backupFiles;
        private readonly bool _closePrograms;

        /// <summary>Works on the program installed in installedPath (its setup.ini names id and version).</summary>
        public AutoRenewStarter(string installedPath, string targetVersion, UIInteractionClass ui, IWindowManager windowManager,
            RenewOptionsEnum options, IAutoRenewIni autoRenew, RenewIniList renewIni = null, VersionsIni versionsIni = null,
            OSRouteMode osRoute = default, int p = -1, bool backupFiles = false, string setupDirectory = null, bool closePrograms = false)
            : this(UpdateFolders.ReadSetupIni(installedPath), targetVersion, ui, options, autoRenew, backupFiles, closePrograms)
        {
            _installedPath = installedPath;
        }

        /// <summary>
        /// Works on a program known only by its catalog data (not installed): only DownloadOnly makes
        /// sense. Pruning old renew versions (storeRenewVersionsNum) is left to the program's DirectoryCleaner.
        /// </summary>
        public AutoRenewStarter(SetupIni setupIni, int storeRenewVersionsNum, UIInteractionClass ui, IWindowManager windowManager,
            RenewOptionsEnum options, IAutoRenewIni autoRenew, RenewIniList renewIni = null, VersionsIni versionsIni = null,
            OSRouteMode osRoute = default, int p = -1, bool backupFiles = false, string setupDirectory = null, bool closePrograms = false)
            : this(setupIni, string.Empty, ui, options, autoRenew, backupFiles, closePrograms)
        {
        }

        private AutoRenewStarter(SetupIni setupIni, string targetVersion, UIInteractionClass ui, RenewOptionsEnum options,
            IAutoRenewIni autoRenew, bool backupFiles, bool closePrograms)
        {
            _setupIni = setupIni;
            _targetVersion = targetVersion ?? string.Empty;
            _ui = ui;
            _options = options;
            _autoRenew = UpdateFolders.Remember(autoRenew);
            _backupFiles = backupFiles;
            _closePrograms = closePrograms;
        }

        /// <summary>The scan mode's chain (installed->v1, v1->v2, ...), otherwise the step done (none when nothing was done).</summary>
        public List<RenewFileVersionPair> RenewFilesBatchesList { get; } = new();

        public Task Start() => StarterSupport.Run(_ui, Logger, Run);

        public void Dispose() { }

        private bool Has(RenewOptionsEnum option) => (_options & option) == option;

        private void Run()
        {
            var id = _setupIni.ProgramId;
            var installed = _setupIni.Version;
            if (string.IsNullOrEmpty(id))
            {
                Report($"No program found in {_installedPath} (setup.ini with ProgramId missing).", ResultMessageType.Error);
                return;
            }
            var saved = Path.Combine(UpdateFolders.RenewSave(_autoRenew), id);

            if (_targetVersion.Length == 0 && Has(RenewOptionsEnum.DisablePrompt | RenewOptionsEnum.UseOnlyLocalFiles))
            {
                var from = installed;
                foreach (var version in UpdateFolders.Versions(saved).Where(v => UpdateFolders.IsNewer(v, installed)))
                {
                    RenewFilesBatchesList.Add(new RenewFileVersionPair(from, version));
                    from = version;
                }
                _ui.ProgressInteraction.ReportProgress(100);
                return;
            }

            var target = _targetVersion.Length > 0 ? _targetVersion : StarterSupport.LatestVersion(id, _autoRenew);
            if (target.Length == 0 && Has(RenewOptionsEnum.UseOnlyLocalFiles) && !Has(RenewOptionsEnum.DownloadOnly))
            {
                target = UpdateFolders.Versions(saved).LastOrDefault() ?? string.Empty;
            }
            if (target.Length == 0)
            {
                Report($"{id}: the latest version is unknown (update source {UpdateFolders.SourceName(_autoRenew)} not reachable).", ResultMessageType.Error);
                return;
            }
            if (installed.Length > 0 && !UpdateFolders.IsNewer(target, installed))
            {
                Report($"{id}: version {installed} is installed, nothing to renew to {target}.");
                _ui.ProgressInteraction.ReportProgress(100);
                return;
            }

            var fromLocal = Has(RenewOptionsEnum.UseOnlyLocalFiles) && !Has(RenewOptionsEnum.DownloadOnly);
            var source = fromLocal ? Path.Combine(saved, target) : UpdateFolders.SourceVersion(_autoRenew, id, target);
            if (source == null)
            {
                Report($"{id}: update source {UpdateFolders.SourceName(_autoRenew)} not reachable.", ResultMessageType.Error);
                return;
            }
            if (!Directory.Exists(source))
            {
                Report($"{id}: files of version {target} not found in {source}.", ResultMessageType.Error);
                return;
            }
            var files = FileSet.List(source);

            if (Has(RenewOptionsEnum.DownloadOnly))
            {
                FileSet.Copy(source, Path.Combine(saved, target), files, _ui);
                RenewFilesBatchesList.Add(new RenewFileVersionPair(installed, target));
                Report($"{id}: renew files of version {target} downloaded to {Path.Combine(saved, target)}.");
                return;
            }

            if (!_setupIni.Exists())
            {
                Report($"{id}: not installed, nothing to renew.", ResultMessageType.Error);
                return;
            }
            if (_closePrograms)
            {
                Logger.Info("{0}: programs running from {1} would be closed here.", id, _installedPath);
            }
            var backup = Path.Combine(_installedPath, "Backup", installed);
            FileSet.Copy(source, _installedPath, files, _ui,
                _backupFiles ? file => IOHelperShared.CopyFile(Path.Combine(_installedPath, file), Path.Combine(backup, file)) : null);

            // Read again: the version's files may hold a setup.ini of their own.
            var setupIni = UpdateFolders.ReadSetupIni(_installedPath);
            setupIni.Version = target;
            if (string.IsNullOrEmpty(setupIni.ProgramId)) setupIni.ProgramId = id;
            setupIni.Write();
            RenewFilesBatchesList.Add(new RenewFileVersionPair(installed, target));
            Report($"{id}: renewed from {installed} to {target}.");
        }

        private void Report(string message, ResultMessageType type = ResultMessageType.Info) => StarterSupport.Report(_ui, Logger, message, type);
    }
}
