// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: the
// build-distribution starter copies or zips an install folder into an output folder; a
// self-extracting archive is the SFX module followed by the zip.
using System.IO.Compression;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using RalvenorTools.Model.Shared;

namespace RalvenorTools.Model.Setup.Starters
{
    /// <summary>
    /// Builds &lt;output&gt;/&lt;id&gt;_&lt;version&gt;/ (fullDistr), &lt;output&gt;/&lt;id&gt;_&lt;version&gt;.zip (fullZip) and
    /// &lt;output&gt;/&lt;id&gt;_&lt;version&gt;.exe (sfx, needs the SFX module at sfxPath) from the install folder,
    /// leaving out its Backup folder.
    /// </summary>
    public class BuildDistribStarter : IDisposable
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly string _installedPath;
        private readonly string _outputDirectory;
        private readonly bool _fullDistr;
        private readonly bool _fullZip;
        private readonly bool _sfx;
        private readonly string _sfxPath;
        private readonly UIInteractionClass _ui;

        public BuildDistribStarter(string installedPath, string outputDirectory, bool fullDistr, bool fullZip, bool sfx, string sfxPath,
            UIInteractionClass ui, IWindowManager windowManager)
        {
            _installedPath = installedPath;
            _outputDirectory = outputDirectory;
            _fullDistr = fullDistr;
            _fullZip = fullZip;
            _sfx = sfx;
            _sfxPath = sfxPath;
            _ui = ui;
        }

        public Task Start() => StarterSupport.Run(_ui, Logger, Build);

        public void Dispose() { }

        private void Build()
        {
            var setupIni = UpdateFolders.ReadSetupIni(_installedPath);
            if (!setupIni.Exists())
            {
                Report($"No program installed in {_installedPath} (setup.ini not found).", ResultMessageType.Error);
                return;
            }
            var name = $"{setupIni.ProgramId}_{setupIni.Version}";
            var files = FileSet.List(_installedPath, "Backup");
            if (!_fullDistr && !_fullZip && !_sfx)
            {
                Report($"{name}: no distribution kind chosen, nothing built.");
                return;
            }

            if (_fullDistr)
            {
                var folder = Path.Combine(_outputDirectory, name);
                FileSet.Copy(_installedPath, folder, files, _ui);
                Report($"{name}: distribution folder written to {folder}.");
            }
            if (_fullZip)
            {
                var zip = Path.Combine(_outputDirectory, name + ".zip");
                WriteZip(zip, files);
                Report($"{name}: distribution archive written to {zip}.");
            }
            if (_sfx)
            {
                if (string.IsNullOrEmpty(_sfxPath) || !File.Exists(_sfxPath))
                {
                    Report($"{name}: SFX module not found ({_sfxPath}), no self-extracting archive built.", ResultMessageType.Error);
                    return;
                }
                var exe = Path.Combine(_outputDirectory, name + ".exe");
                var tempZip = Path.GetTempFileName();
                try
                {
                    WriteZip(tempZip, files);
                    using var output = File.Create(exe);
                    foreach (var part in new[] { _sfxPath, tempZip })
                    {
                        using var input = File.OpenRead(part);
                        input.CopyTo(output);
                    }
                }
                finally
                {
                    File.Delete(tempZip);
                }
                Report($"{name}: self-extracting archive written to {exe}.");
            }
        }

        private void WriteZip(string zipPath, IReadOnlyList<string> files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(zipPath))!);
            File.Delete(zipPath);
            _ui.ProgressInteraction.ReportProgress(0);
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            for (var i = 0; i < files.Count; i++)
            {
                _ui.ThrowIfCancelled();
                zip.CreateEntryFromFile(Path.Combine(_installedPath, files[i]), files[i].Replace('\\', '/'));
                _ui.ProgressInteraction.ReportProgress((i + 1) * 100 / files.Count);
            }
        }

        private void Report(string message, ResultMessageType type = ResultMessageType.Info) => StarterSupport.Report(_ui, Logger, message, type);
    }
}
