using System.Diagnostics;
using CService.Model.Rates;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;

namespace CService.Model.Schedule.Runners;

/// <summary>
/// Runs one schedule item. Each step works on its own interaction over the given one's progress and
/// questions: every message becomes a journal row (the step's program, the step's name as comment)
/// and reaches the given interaction's messages. A manual run (isAuto false) runs in the execution
/// window, which journals the messages itself, so the rows are then only kept for the mail. An exception, a cancel included, is journaled and
/// thrown on; either way the run's rows are mailed when the item asks for it and the journal is saved.
/// </summary>
public class ScheduleMainRunner
{
    private readonly UIInteractionClass _ui;
    private readonly ScheduleItem _item;
    private readonly Run _run;
    private readonly ILogJournalContainerDb _journal;
    private readonly Func<ProgramList> _getPrograms;
    private readonly Func<Settings> _getSettings;
    private readonly IWindowManager _windowManager;
    private readonly bool _isAuto;
    private readonly List<LogJournalItem> _rows = new();

    public ScheduleMainRunner(UIInteractionClass ui, ScheduleItem item, Run run, ILogJournalContainerDb journal, Func<ProgramList> getPrograms,
        Func<Settings> getSettings, IWindowManager windowManager, bool isService, bool isAuto)
    {
        _ui = ui;
        _item = item;
        _run = run;
        _journal = journal;
        _getPrograms = getPrograms;
        _getSettings = getSettings;
        _windowManager = windowManager;
        _isAuto = isAuto;
    }

    public void Run()
    {
        var settings = _getSettings();
        try
        {
            switch (_item.ScheduleType)
            {
                case ScheduleItemTypeEnum.AutoRenewSelected or ScheduleItemTypeEnum.AutoRenewAll or ScheduleItemTypeEnum.AutoRenewInstalled:
                    RunPrograms(settings);
                    break;
                case ScheduleItemTypeEnum.RatesRalvenor:
                    Step(null, "Rates", ui => new RatesLoaderMain(_item.SettingsRates, settings.AutoRenew, ui).Load());
                    break;
                case ScheduleItemTypeEnum.Run:
                    Step(null, "Run file", RunFile);
                    break;
            }
        }
        catch (Exception e)
        {
            Report(null, "Run", e.Message, e is UserCancelledException ? ResultMessageType.Warning : ResultMessageType.Error);
            throw;
        }
        finally
        {
            if (_item.JournalSettings.IsActive)
                new RunJournalMail(_item, settings.JournalSettings).Send(_rows, error => Report(null, "Mail", error, ResultMessageType.Error));
            _journal.Save();
        }
    }

    /// <summary>
    /// All, installed or the selected programs, rail programs left out and excluded ones journaled
    /// as skipped, each taken through check-repair, renew download, renew and distribution as the
    /// item asks, from the item's source with its renew save folder.
    /// </summary>
    private void RunPrograms(Settings settings)
    {
        var programsSettings = _item.SettingsPrograms;
        var source = programsSettings.SourceInfo.Clone();
        source.SaveRenewFilesPath = programsSettings.SaveRenewFolder;
        var distrSettings = _item.DistrSettings.IsIndividual ? _item.DistrSettings : settings.DistrSettings;
        var steps = new ProgramSteps(_windowManager, source, settings, programsSettings.BeforeRenewClosePrograms);

        var programs = _getPrograms().Where(m => !m.IsPRILEDORRail && IsPicked(m)).ToArray();
        _run.ProgramIds = programs.Where(m => !m.IsExcluded).Select(m => m.Id).ToArray();
        foreach (var program in programs)
        {
            if (program.IsExcluded)
            {
                Report(program, "Skip", "Excluded, skipped.", ResultMessageType.Info);
                continue;
            }
            if (programsSettings.BeforeRenewCheckRepair && program.IsInstalled)
                Step(program, "Check and repair", ui => steps.CheckRepair(ui, program));
            if (programsSettings.DoSaveRenew)
                Step(program, "Download renew", ui => steps.DownloadRenew(ui, program));
            if (programsSettings.DoRenew && program.IsInstalled)
                Step(program, "Renew", ui => steps.Renew(ui, program, programsSettings.DoSaveRenew));
            if (programsSettings.DoSaveDistr)
            {
                if (distrSettings.DoDownload)
                    Step(program, "Download distribution", ui => steps.DownloadDistr(ui, program, distrSettings));
                if (program.IsInstalled && (distrSettings.DoFullDistr || distrSettings.DoFullZip || distrSettings.DoSfx))
                    Step(program, "Build distribution", ui => steps.BuildDistr(ui, program, distrSettings));
            }
        }
    }

    private bool IsPicked(ProgramItem program) => _item.ScheduleType switch
    {
        ScheduleItemTypeEnum.AutoRenewAll => true,
        ScheduleItemTypeEnum.AutoRenewInstalled => program.IsInstalled,
        _ => _item.SettingsPrograms.ProgramIds.Contains(program.Id, StringComparer.OrdinalIgnoreCase)
    };

    /// <summary>Starts the file with its parameters and does not wait for it.</summary>
    private void RunFile(UIInteractionClass ui)
    {
        var runFile = _item.SettingsRunFile;
        using var process = Process.Start(new ProcessStartInfo(runFile.FileName, runFile.Parameters ?? string.Empty) { UseShellExecute = true });
        ui.ResultMessagesHandler.HandleMessage($"{runFile.FileName} started.", ResultMessageType.Info);
    }

    private void Step(ProgramItem program, string step, Action<UIInteractionClass> work)
    {
        var ui = new UIInteractionClass(_ui.ProgressInteraction, _ui.UserQuestionsHandler);
        ui.ResultMessagesHandler.NewMessage += m =>
        {
            _rows.Add(new LogJournalItem
            {
                Dated = DateTime.Now,
                ProgramId = program?.Id,
                Program = program?.Name ?? _item.Name,
                Message = m.Message,
                Status = Enum.Parse<LogJournalStatusEnum>(m.ResultMessageType.ToString()),
                Comment = step
            });
            if (_isAuto) _journal.Add(_rows[^1]);
            _ui.ResultMessagesHandler.HandleMessage(m.Message, m.ResultMessageType);
        };
        work(ui);
    }

    private void Report(ProgramItem program, string step, string message, ResultMessageType type)
        => Step(program, step, ui => ui.ResultMessagesHandler.HandleMessage(message, type));
}
