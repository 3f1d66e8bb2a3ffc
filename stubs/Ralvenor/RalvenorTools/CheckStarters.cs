// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: the
// check starter lists the files of the installed version that are missing from the install
// folder, and the repair starter copies them back. The version's file set is taken from the update
// source last given to the engine in this process (or the one passed in), else from the renew
// save copy.
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using RalvenorSetup.CheckVersion.ErrorResults;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using RalvenorTools.Model.Shared;

namespace RalvenorSetup.CheckVersion.ErrorResults
{
    /// <summary>A file of the installed version that is not in the install folder.</summary>
    public class CheckVerErrorFileMissing : CheckVerError
    {
        public CheckVerErrorFileMissing(string fileName) => FileName = fileName;

        public string FileName { get; }

        public override string GetMessage() => $"File missing: {FileName}";
    }
}

namespace RalvenorTools.Model.Setup.Starters
{
    /// <summary>Finds the installed version's reference file set and the files missing from the install folder.</summary>
    internal sealed class InstalledFiles
    {
        private InstalledFiles() { }

        public string ProgramId { get; private init; }
        public string Version { get; private init; }
        public string Reference { get; private init; }
        public string[] Files { get; private init; }

        /// <summary>Null (and the reason reported as an Error) when there is nothing to compare with.</summary>
        public static InstalledFiles Locate(string installedPath, IAutoRenewIni autoRenew, UIInteractionClass ui, NLog.Logger logger)
        {
            var setupIni = UpdateFolders.ReadSetupIni(installedPath);
            if (!setupIni.Exists())
            {
                StarterSupport.Report(ui, logger, $"No program installed in {installedPath} (setup.ini not found).", ResultMessageType.Error);
                return null;
            }
            var reference = UpdateFolders.VersionFiles(autoRenew, setupIni.ProgramId, setupIni.Version);
            if (reference == null)
            {
                StarterSupport.Report(ui, logger, $"{setupIni.ProgramId}: files of version {setupIni.Version} found neither in the update source nor in the renew save folder.", ResultMessageType.Error);
                return null;
            }
            return new InstalledFiles { ProgramId = setupIni.ProgramId, Version = setupIni.Version, Reference = reference, Files = FileSet.List(reference) };
        }
    }

    public class CheckStarter : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _installedPath;
        private readonly UIInteractionClass _ui;
        private readonly IAutoRenewIni _autoRenew;
        private readonly List<CheckVerError> _errors = new();

        /// <summary>autoRenew: the update source; null means the one last given to the engine.</summary>
        public CheckStarter(string installedPath, UIInteractionClass ui, IWindowManager windowManager, IAutoRenewIni autoRenew = null)
        {
            _installedPath = installedPath;
            _ui = ui;
            _autoRenew = autoRenew;
        }

        /// <summary>One error per missing file (setup.ini itself when the folder has none); a cancel adds CheckVerErrorUserCancelled.</summary>
        public IEnumerable<CheckVerError> CheckVerErrors => _errors;

        public Task Start() => StarterSupport.Run(_ui, Logger, () =>
        {
            try
            {
                Check();
            }
            catch (UserCancelledException)
            {
                _errors.Add(new CheckVerErrorUserCancelled());
            }
        });

        public void Dispose() { }

        private void Check()
        {
            var setupIniPath = Path.Combine(_installedPath ?? string.Empty, "setup.ini");
            if (!File.Exists(setupIniPath)) _errors.Add(new CheckVerErrorFileMissing(setupIniPath));
            var installed = InstalledFiles.Locate(_installedPath, _autoRenew ?? UpdateFolders.LastSource, _ui, Logger);
            if (installed == null) return;

            _ui.ProgressInteraction.ReportProgress(0);
            for (var i = 0; i < installed.Files.Length; i++)
            {
                _ui.ThrowIfCancelled();
                if (!File.Exists(Path.Combine(_installedPath, installed.Files[i]))) _errors.Add(new CheckVerErrorFileMissing(installed.Files[i]));
                _ui.ProgressInteraction.ReportProgress((i + 1) * 100 / installed.Files.Length);
            }
            StarterSupport.Report(_ui, Logger, $"{installed.ProgramId} {installed.Version}: {installed.Files.Length} files checked, {_errors.Count} missing.");
        }
    }

    public class RepairStarter : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _installedPath;
        private readonly UIInteractionClass _ui;
        private readonly IAutoRenewIni _autoRenew;

        /// <summary>autoRenew: the update source; null means the one last given to the engine.</summary>
        public RepairStarter(string installedPath, UIInteractionClass ui, IWindowManager windowManager, IAutoRenewIni autoRenew = null)
        {
            _installedPath = installedPath;
            _ui = ui;
            _autoRenew = autoRenew;
        }

        public Task Start() => StarterSupport.Run(_ui, Logger, Repair);

        public void Dispose() { }

        private void Repair()
        {
            var installed = InstalledFiles.Locate(_installedPath, _autoRenew ?? UpdateFolders.LastSource, _ui, Logger);
            if (installed == null) return;

            var missing = installed.Files.Where(f => !File.Exists(Path.Combine(_installedPath, f))).ToArray();
            FileSet.Copy(installed.Reference, _installedPath, missing, _ui);
            StarterSupport.Report(_ui, Logger, missing.Length == 0
                ? $"{installed.ProgramId} {installed.Version}: no file missing, nothing to repair."
                : $"{installed.ProgramId} {installed.Version}: {missing.Length} missing files restored from {installed.Reference}.");
        }
    }
}
