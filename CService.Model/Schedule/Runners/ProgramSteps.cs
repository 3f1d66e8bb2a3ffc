/*
 * Wraps the update engine's starters. Each method builds a starter for one program from the shared
 * window manager and update source, blocks until its task completes, and disposes it. CheckRepair
 * runs a check and, only if it reported errors, a repair. DownloadRenew and Renew fetch and apply
 * updates through AutoRenewStarter, each given the closePrograms flag. DownloadDistr and
 * BuildDistr fetch or build a distribution in the distribution save folder.
 */
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using RalvenorTools.Model.Setup.Starters;
using RalvenorTools.Model.Shared.Enums;
using RalvenorTools.Model.Shared.Setup;

namespace CService.Model.Schedule.Runners;

/// <summary>The update-engine calls of a programs job, made as the Programs tab makes them, from one source.</summary>
internal class ProgramSteps
{
    private readonly IWindowManager _windowManager;
    private readonly IAutoRenewIni _source;
    private readonly Settings _settings;
    private readonly bool _closePrograms;

    public ProgramSteps(IWindowManager windowManager, IAutoRenewIni source, Settings settings, bool closePrograms)
    {
        _windowManager = windowManager;
        _source = source;
        _settings = settings;
        _closePrograms = closePrograms;
    }

    /// <summary>Missing files found by the check are reported as warnings and restored by a repair.</summary>
    public void CheckRepair(UIInteractionClass ui, ProgramItem program)
    {
        string[] errors;
        using (var check = new CheckStarter(program.InstalledPath, ui, _windowManager, _source))
        {
            // GetAwaiter().GetResult() keeps the job's steps in order on the calling thread and
            // lets a starter's exception surface directly instead of as an AggregateException.
            check.Start().GetAwaiter().GetResult();
            // A cancel during the check stops here, before any error is reported or a repair
            // starts.
            ui.ThrowIfCancelled();
            // The messages are taken before the check starter is disposed.
            errors = check.CheckVerErrors.Select(m => m.GetMessage()).ToArray();
        }
        if (errors.Length == 0) return;
        foreach (var error in errors) ui.ResultMessagesHandler.HandleMessage(error, ResultMessageType.Warning);
        using var repair = new RepairStarter(program.InstalledPath, ui, _windowManager, _source);
        repair.Start().GetAwaiter().GetResult();
    }

    /// <summary>An installed program is taken from its folder, any other from its catalog data.</summary>
    public void DownloadRenew(UIInteractionClass ui, ProgramItem program)
    {
        // These options are shared by both branches below: download only, with backup.
        const RenewOptionsEnum options = RenewOptionsEnum.DownloadOnly | RenewOptionsEnum.Backup;
        if (program.IsInstalled)
        {
            using var starter = new AutoRenewStarter(program.InstalledPath, string.Empty, ui, _windowManager, options, _source, null, null,
                OSRouteModeExtension.Current, -1, false, RalvenorSetupSelector.GetDirectory(), _closePrograms);
            starter.Start().GetAwaiter().GetResult();
            return;
        }
        // For a program that is not installed, a SetupIni with an empty path is filled from the
        // catalog item's id, mask and names, and the starter is also given StoreRenewVersionsNum.
        var setupIni = new SetupIni(string.Empty)
        {
            ProgramId = program.Id,
            Tmpl = program.RenewMask,
            ProgramName = program.NameRu,
            ProgramNameEng = program.NameEn
        };
        using var catalogStarter = new AutoRenewStarter(setupIni, _settings.StoreRenewVersionsNum, ui, _windowManager, options, _source, null, null,
            OSRouteModeExtension.Current, -1, false, RalvenorSetupSelector.GetDirectory(), _closePrograms);
        catalogStarter.Start().GetAwaiter().GetResult();
    }

    /// <summary>To the source's latest version; from the renew save folder when the job has just downloaded there.</summary>
    public void Renew(UIInteractionClass ui, ProgramItem program, bool downloaded)
    {
        // Example: downloaded true gives Backup | UseOnlyLocalFiles; false gives Backup alone.
        var options = RenewOptionsEnum.Backup | (downloaded ? RenewOptionsEnum.UseOnlyLocalFiles : RenewOptionsEnum.None);
        // Unlike the installed branch of DownloadRenew, which passes false, this starter is given
        // the BackupFilesBeforeRenew setting.
        using var starter = new AutoRenewStarter(program.InstalledPath, string.Empty, ui, _windowManager, options, _source, null, null,
            OSRouteModeExtension.Current, -1, _settings.BackupFilesBeforeRenew, RalvenorSetupSelector.GetDirectory(), _closePrograms);
        starter.Start().GetAwaiter().GetResult();
    }

    /// <summary>A distribution already complete is not downloaded again.</summary>
    public void DownloadDistr(UIInteractionClass ui, ProgramItem program, DistrSettings distrSettings)
    {
        using var starter = new InstallStarter(program.Id, program.InstalledPath, ui, _windowManager, InstallOptionsEnum.DownloadOnly, _source,
            distrSettings.SaveFilesPath, OSRouteModeExtension.Current);
        // IsDistrCorrect(true) decides whether the starter runs at all; when it returns true,
        // nothing is downloaded and nothing is reported here.
        if (!starter.IsDistrCorrect(true)) starter.Start().GetAwaiter().GetResult();
    }

    /// <summary>Into &lt;distr&gt;/&lt;id&gt;/&lt;installed version&gt;, the version read again as a renew may just have changed it.</summary>
    public void BuildDistr(UIInteractionClass ui, ProgramItem program, DistrSettings distrSettings)
    {
        var setupIni = new SetupIni(program.InstalledPath);
        // When setup.ini is missing, Read is skipped and Version is used as the new SetupIni holds
        // it.
        if (setupIni.Exists()) setupIni.Read();
        // Example: an empty SaveFilesPath puts the output under the Distr folder of the current
        // directory, then the program's subfolder from renew.ini, then the version.
        var output = Path.Combine(SaveFolders.ProgramFolder(SaveFolders.Distr(distrSettings.SaveFilesPath), program.Id, SaveFolders.ReadRenewIni()),
            setupIni.Version);
        // The full-distribution, zip and SFX choices come from the job's distribution settings,
        // while the SFX path comes from the global settings.
        using var starter = new BuildDistribStarter(program.InstalledPath, output, distrSettings.DoFullDistr, distrSettings.DoFullZip,
            distrSettings.DoSfx, _settings.SfxPath, ui, _windowManager);
        starter.Start().GetAwaiter().GetResult();
    }
}
