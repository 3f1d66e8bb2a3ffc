/*
 * Edits one schedule job in a dialog and, through a second view model, lets the user pick which
 * programs it covers. Most setters in the editor write straight into the ScheduleItem it was
 * given; only the two time-of-day triples are held in fields and written back once OK passes
 * validation. The job type chosen from ScheduleTypeItems decides which settings view model (rates,
 * run file or programs) is validated and which summary flags are raised. The program picker
 * returns its choice through SelectProgramsDialogResult, which SelectProgramsAsync turns into the
 * item's ProgramIds. The window handle must be set through SetWindowHandle before message boxes
 * get a real owner.
 */
using System.Linq;
using System.Threading.Tasks;
using CService.Model.Shared;
using CService.Model.Shared.Schedule;
using CService.ViewModels.Entity;
using CService.Model.Shared.Enums;
using NLog;
using System.Collections.Generic;
using System;
using System.Windows;
using Ralvenor.Localization;
using Ralvenor.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using CService.Model.Shared.DialogResults;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.ViewModels;
using Ralvenor.UI.Common.Commands;

namespace CService.ViewModels.Window;

/// <summary>
/// Dialog view model whose result is true after a valid OK and false on cancel. Cancel does not
/// undo values the setters have already written into the ScheduleItem.
/// </summary>
public class ScheduleEditViewModel : ViewModelExt<bool>
{
    #region Data members

    private CService.Model.Shared.Schedule.ScheduleItem _scheduleItem;
    private System.Collections.ObjectModel.ObservableCollection<ScheduleItemTypeViewModel> _scheduleTypeItems;
    private CService.Model.Shared.IWindowManagerCService _windowManagerCService;
    private IEnumerable<ProgramItem> _programs;
    private RalvenorSetup.Model.Shared.UIInteraction.UIInteractionClass _uIInteraction;
    private Ralvenor.UI.Common.Abstractions.IMessageBox _messageBoxService;
    /// <summary>
    /// Other jobs, read for default-name numbering and the duplicate-name check.
    /// </summary>
    private readonly IEnumerable<ScheduleItem> _scheduleList;
    /// <summary>
    /// Used only as the base settings passed to the journal settings window.
    /// </summary>
    private readonly CService.Model.Shared.Schedule.JournalSettings _baseJournalsettings;
    /// <summary>
    /// Zero until SetWindowHandle is called; used as the owner of the validation message box and
    /// read lazily by SettingsPrograms.
    /// </summary>
    private nint _windowHandle;

    /// <summary>
    /// Buffered parts of SchedulePeriod.ScheduleTime, loaded by SetTimes and written back only in
    /// ValidateAndClose.
    /// </summary>
    private int _hour;
    private int _minute;
    private int _second;

    /// <summary>
    /// Buffered parts of SchedulePeriod.IntervalStartTime, handled like the fields above.
    /// </summary>
    private int _hourInt;
    private int _minuteInt;
    private int _secondInt;

    private ScheduleItemTypeViewModel _scheduleType;

    #endregion

    #region Constructor

    /// <summary>
    /// Precondition: scheduleItem.ScheduleType must be one of the offered types, since ScheduleType
    /// is set from FirstOrDefault and its setter reads the value, so a null match throws.
    /// </summary>
    public ScheduleEditViewModel(
        RalvenorSetup.Model.Shared.UIInteraction.UIInteractionClass uIInteraction,
        IEnumerable<ScheduleItem> scheduleList,
        ScheduleItem scheduleItem,
        IEnumerable<ProgramItem> programs,
        CService.Model.Shared.Schedule.JournalSettings baseJournalsettings,
        CService.Model.Shared.IWindowManagerCService windowManagerCService,
        Ralvenor.UI.Common.Abstractions.IMessageBox messageBoxService)
    {
        _uIInteraction = uIInteraction;
        _scheduleList = scheduleList;

        _scheduleItem = scheduleItem;
        // Programs flagged IsPRILEDORRail are dropped here, so they never appear in the picker,
        // the default id list or SelectedProgramsString.
        _programs = programs.Where(m => !m.IsPRILEDORRail);
        _baseJournalsettings = baseJournalsettings;
        _windowManagerCService = windowManagerCService;
        _messageBoxService = messageBoxService;

        // Only enum values at or above AutoRenewSelected are offered, in the order Enum.GetValues
        // returns them, which is ascending by underlying value.
        ScheduleTypeItems = new(Enum.GetValues(typeof(ScheduleItemTypeEnum)).Cast<ScheduleItemTypeEnum>().Select(m => new ScheduleItemTypeViewModel(m)).Where(m => m.ScheduleItemType >= ScheduleItemTypeEnum.AutoRenewSelected));

        // The handle is passed as a lambda so SettingsPrograms sees a handle set after
        // construction, not the zero held now.
        SettingsPrograms = new ScheduleItemSettingsProgramsViewModel(_uIInteraction, _scheduleItem.SettingsPrograms, _scheduleItem.DistrSettings, messageBoxService, _windowManagerCService, this, () => _windowHandle);
        SettingsRates = new ScheduleItemSettingsRatesViewModel(_scheduleItem.SettingsRates, messageBoxService);
        SettingsRunFile = new ScheduleItemSettingsRunFileViewModel(_scheduleItem.SettingsRunFile, messageBoxService);


        // Assigning through the property writes the same type back into the item, raises the
        // dependent flags and may fill in a default name.
        ScheduleType = ScheduleTypeItems.FirstOrDefault(m => m.ScheduleItemType == _scheduleItem.ScheduleType);

        // A null or empty id list becomes every program left after the filter, so an
        // AutoRenewSelected job starts with all programs chosen.
        if (_scheduleItem.SettingsPrograms.ProgramIds == null || !_scheduleItem.SettingsPrograms.ProgramIds.Any())
        {
            _scheduleItem.SettingsPrograms.ProgramIds = _programs.Select(m => m.Id).ToArray();
        }

        // SetTimes must run before any OK, since ValidateAndClose rebuilds both TimeSpans from the
        // buffered fields.
        SetTimes();
        SetDefaultName();
    }

    #endregion

    #region Member methods

    /// <summary>
    /// Replaces only a blank name, so once a name is generated, later type changes keep it rather
    /// than renaming.
    /// </summary>
    private void SetDefaultName()
    {
        if (string.IsNullOrWhiteSpace(Name))
        {
            Name = BuildName();
        }
    }

    /// <summary>
    /// Finds the smallest counter from 1 whose "prefix counter" text matches no existing job name
    /// exactly (ordinal). With a localized prefix P and existing names "P 1" and "P 3", the loop
    /// stops at 2 and returns "P 2".
    /// </summary>
    private string BuildName()
    {
        var namePrefix = ViewModelLocalizer.GetValue($"NamePrefix{_scheduleItem.ScheduleType}");
        var counter = 1;
        while (_scheduleList.Any(m => string.Equals(m.Name, namePrefix + " " + counter)))
        {
            counter++;
        }
        return namePrefix + " " + counter;
    }

    /// <summary>
    /// TimeSpan.Hours is the hour component only, so days are dropped: 1.02:03:04 gives 2, 3 and 4.
    /// </summary>
    private void SetTimes()
    {
        Hour = _scheduleItem.SchedulePeriod.ScheduleTime.Hours;
        Minute = _scheduleItem.SchedulePeriod.ScheduleTime.Minutes;
        Second = _scheduleItem.SchedulePeriod.ScheduleTime.Seconds;
        HourInt = _scheduleItem.SchedulePeriod.IntervalStartTime.Hours;
        MinuteInt = _scheduleItem.SchedulePeriod.IntervalStartTime.Minutes;
        SecondInt = _scheduleItem.SchedulePeriod.IntervalStartTime.Seconds;
    }

    #endregion

    #region Properties

    public CService.ViewModels.Entity.ScheduleItemSettingsProgramsViewModel SettingsPrograms { get; set; }
    public CService.ViewModels.Entity.ScheduleItemSettingsRatesViewModel SettingsRates { get; set; }
    public CService.ViewModels.Entity.ScheduleItemSettingsRunFileViewModel SettingsRunFile { get; set; }

    /// <summary>
    /// Gives callers the same instance the setters edit.
    /// </summary>
    public CService.Model.Shared.Schedule.ScheduleItem ScheduleItem => _scheduleItem;

    public string Name
    {
        get => _scheduleItem.Name;
        set
        {
            _scheduleItem.Name = value;
            RaisePropertyChanged(nameof(Name));
        }
    }

    public bool IsActive
    {
        get => _scheduleItem.IsActive;
        set
        {
            _scheduleItem.IsActive = value;
            RaisePropertyChanged(nameof(IsActive));
        }
    }
    /// <summary>
    /// Each weekday flag reads and writes the period's selection directly; ValidateAndClose
    /// requires at least one of the seven.
    /// </summary>
    public bool IsPeriodCheckedMon
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Monday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Monday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedMon));
        }
    }
    public bool IsPeriodCheckedTue
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Tuesday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Tuesday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedTue));
        }
    }
    public bool IsPeriodCheckedWed
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Wednesday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Wednesday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedWed));
        }
    }
    public bool IsPeriodCheckedThu
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Thursday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Thursday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedThu));
        }
    }
    public bool IsPeriodCheckedFri
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Friday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Friday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedFri));
        }
    }
    public bool IsPeriodCheckedSat
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Saturday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Saturday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedSat));
        }
    }
    public bool IsPeriodCheckedSun
    {
        get => _scheduleItem.SchedulePeriod.IsWeekdaySelected(System.DayOfWeek.Sunday);
        set
        {
            _scheduleItem.SchedulePeriod.SetWeekdaySelection(System.DayOfWeek.Sunday, value);
            RaisePropertyChanged(nameof(IsPeriodCheckedSun));
        }
    }

    /// <summary>
    /// Chooses whether IntervalHrs is validated: only OnInterval triggers the 1 to 24 check.
    /// </summary>
    public CService.Model.Shared.Enums.SchedulePeriodType SchedulePeriodType
    {
        get => _scheduleItem.SchedulePeriod.PeriodType;
        set
        {
            _scheduleItem.SchedulePeriod.PeriodType = value;
            RaisePropertyChanged(nameof(SchedulePeriodType));
        }
    }

    /// <summary>
    /// No range check here or in validation; new TimeSpan(Hour, Minute, Second) normalizes
    /// overflow, so 10, 75, 0 is stored as 11:15:00.
    /// </summary>
    public int Hour
    {
        get => _hour;
        set
        {
            _hour = value;
            RaisePropertyChanged(nameof(Hour));
        }
    }

    public int Minute
    {
        get => _minute;
        set
        {
            _minute = value;
            RaisePropertyChanged(nameof(Minute));
        }
    }

    public int Second
    {
        get => _second;
        set
        {
            _second = value;
            RaisePropertyChanged(nameof(Second));
        }
    }

    /// <summary>
    /// Written to the model at once, unlike the buffered time fields.
    /// </summary>
    public int IntervalHrs
    {
        get => _scheduleItem.SchedulePeriod.IntervalHrs;
        set
        {
            _scheduleItem.SchedulePeriod.IntervalHrs = value;
            RaisePropertyChanged(nameof(IntervalHrs));
        }
    }

    public int HourInt
    {
        get => _hourInt;
        set
        {
            _hourInt = value;
            RaisePropertyChanged(nameof(HourInt));
        }
    }

    public int MinuteInt
    {
        get => _minuteInt;
        set
        {
            _minuteInt = value;
            RaisePropertyChanged(nameof(MinuteInt));
        }
    }

    public int SecondInt
    {
        get => _secondInt;
        set
        {
            _secondInt = value;
            RaisePropertyChanged(nameof(SecondInt));
        }
    }

    public System.Collections.ObjectModel.ObservableCollection<ScheduleItemTypeViewModel> ScheduleTypeItems
    {
        get => _scheduleTypeItems;
        set
        {
            _scheduleTypeItems = value;
            RaisePropertyChanged(nameof(ScheduleTypeItems));
        }
    }

    /// <summary>
    /// Shows and sets the job's own JournalSettings.IsActive, not the base settings.
    /// </summary>
    public bool SendJournal
    {
        get => _scheduleItem.JournalSettings.IsActive;
        set
        {
            _scheduleItem.JournalSettings.IsActive = value;
            RaisePropertyChanged(nameof(SendJournal));
        }
    }

    /// <summary>
    /// The type flags, the summary string and its emptiness flag are all computed from the item, so
    /// each is re-announced here after the type changes.
    /// </summary>
    public ScheduleItemTypeViewModel ScheduleType
    {
        get => _scheduleType;
        set
        {
            _scheduleType = value;
            _scheduleItem.ScheduleType = _scheduleType.ScheduleItemType;
            RaisePropertyChanged(nameof(ScheduleType));
            RaisePropertyChanged(nameof(IsRatesTypeSelected));
            RaisePropertyChanged(nameof(IsProgramsSelected));
            RaisePropertyChanged(nameof(IsProgramsSelectedAndStringNotEmpty));
            RaisePropertyChanged(nameof(IsSelectedProgramsSelected));
            RaisePropertyChanged(nameof(IsRunFileTypeSelected));
            RaisePropertyChanged(nameof(SelectedProgramsString));
            SetDefaultName();
        }
    }

    public bool IsRatesTypeSelected => _scheduleItem.IsRatesTypeSelected;
    /// <summary>
    /// Any type that is neither rates nor run file counts as a programs job, matching the final
    /// else branch in ValidateAndClose.
    /// </summary>
    public bool IsProgramsSelected => !_scheduleItem.IsRatesTypeSelected && !_scheduleItem.IsRunFileSelected;
    /// <summary>
    /// False for a programs job whose summary is blank, for example AutoRenewSelected with no id
    /// that matches a listed program.
    /// </summary>
    public bool IsProgramsSelectedAndStringNotEmpty => IsProgramsSelected && !string.IsNullOrWhiteSpace(SelectedProgramsString);
    public bool IsSelectedProgramsSelected => _scheduleItem.IsSelectedProgramsSelected;
    public bool IsRunFileTypeSelected => _scheduleItem.IsRunFileSelected;
    /// <summary>
    /// Lists program names in the order of the filtered list, not of ProgramIds. Ids match
    /// case-insensitively, ids with no program are skipped, and non-program types give an empty
    /// string.
    /// </summary>
    public string SelectedProgramsString => _scheduleItem.ScheduleType switch
    {
        CService.Model.Shared.Enums.ScheduleItemTypeEnum.AutoRenewAll => string.Join(", ", _programs.Select(m => m.Name)),
        CService.Model.Shared.Enums.ScheduleItemTypeEnum.AutoRenewInstalled => string.Join(", ", _programs.Where(m => m.IsInstalled).Select(m => m.Name)),
        CService.Model.Shared.Enums.ScheduleItemTypeEnum.AutoRenewSelected => string.Join(", ", _programs.Where(m => _scheduleItem.SettingsPrograms.ProgramIds != null && _scheduleItem.SettingsPrograms.ProgramIds.Any(id => string.Equals(id, m.Id, StringComparison.OrdinalIgnoreCase))).Select(m => m.Name)),
        _ => string.Empty
    };

    #endregion

    #region Commands

    /// <summary>
    /// A new command is built on each read of the property; it only forwards to ValidateAndClose.
    /// </summary>
    public RelayCommand OnClickOkCommand => new(m =>
    {
        ValidateAndClose();
    },
    null);

    /// <summary>
    /// Gathers every failed rule before reporting, so the user sees all problems in one message
    /// rather than only the first.
    /// </summary>
    private void ValidateAndClose()
    {
        var messages = new List<string>();
        // Whitespace-only names pass this check, since IsNullOrEmpty is used here, unlike the
        // IsNullOrWhiteSpace test in SetDefaultName.
        if (string.IsNullOrEmpty(Name))
        {
            messages.Add(ViewModelLocalizer.GetValue("ValidationNameEmpty"));
        }
        // Ordinal, case-sensitive comparison against every name in the schedule list.
        if (_scheduleList.Any(m => string.Equals(m.Name, Name, StringComparison.Ordinal)))
        {
            messages.Add(ViewModelLocalizer.GetValue("ValidationNameAlreayExists"));
        }
        if (!IsPeriodCheckedMon && !IsPeriodCheckedTue && !IsPeriodCheckedWed && !IsPeriodCheckedThu && !IsPeriodCheckedFri && !IsPeriodCheckedSat && !IsPeriodCheckedSun)
        {
            messages.Add(ViewModelLocalizer.GetValue("ValidationNoDaysSelected"));
        }
        if (SchedulePeriodType == Model.Shared.Enums.SchedulePeriodType.OnInterval)
        {
            if (IntervalHrs < 1 || IntervalHrs > 24)
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongInterval"));
            }
        }

        // Exactly one settings group is checked: rates first, then run file, otherwise programs.
        if (IsRatesTypeSelected)
        {
            if (!SettingsRates.DoSaveVal && !SettingsRates.DoSaveCRS)
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationNoRatesLoadingTypeSelected"));
            }
            // A directory is checked only when its loading type is enabled, so an unused path may
            // hold anything.
            if (SettingsRates.DoSaveVal && !IOHelperShared.IsValidPath(SettingsRates.RatesValDirectory))
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongRatesValDirectory"));
            }
            if (SettingsRates.DoSaveCRS && !IOHelperShared.IsValidPath(SettingsRates.RatesCRSDirectory))
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongRatesCRSDirectory"));
            }
        }
        else if (IsRunFileTypeSelected)
        {
            if (string.IsNullOrWhiteSpace(SettingsRunFile.RunFile))
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationRunFileEmpty"));
            }
        }
        else
        {
            if (SettingsPrograms.DoSaveRenew && !IOHelperShared.IsValidPath(SettingsPrograms.SaveRenewFolder))
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongRenewSaveFolder"));
            }
            // The address of the source the job uses (the local folder in local mode, else the
            // server) is required for every programs job, whichever actions are enabled.
            if (string.IsNullOrWhiteSpace(SettingsPrograms.Address))
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongSourceAddress"));
            }
            // At least one of distribution save, renew save or renew must be enabled.
            if (!SettingsPrograms.DoSaveDistr && !SettingsPrograms.DoSaveRenew && !SettingsPrograms.DoRenew)
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationNoProgramsActionSelected"));
            }
            if (SettingsPrograms.DoSaveDistr && !SettingsPrograms.IsDistrSettingsCorrect)
            {
                messages.Add(ViewModelLocalizer.GetValue("ValidationWrongDistrSettings"));
            }
        }

        // Started with Task.Run and not awaited, so the method returns at once; the dialog stays
        // open and the times are not written back.
        if (messages.Any())
        {
            Task.Run(async () =>
            {
                return await _messageBoxService.ShowAsync(
                    ViewModelLocalizer.GetValue("ValidationIncorrectDataFound") + Environment.NewLine + string.Join(Environment.NewLine, messages), 
                    ViewModelLocalizer.GetValue("Global", "Warning"), 
                    MessageBoxIcon.Stop, 
                    _windowHandle, 
                    MessageBoxButton.Ok);
            });
        }
        else
        {
            // The only place the buffered times reach the model, and only after every rule has
            // passed.
            _scheduleItem.SchedulePeriod.ScheduleTime = new TimeSpan(Hour, Minute, Second);
            _scheduleItem.SchedulePeriod.IntervalStartTime = new TimeSpan(HourInt, MinuteInt, SecondInt);
            Close(true);
        }
    }

    public RelayCommand OnClickSelectPrograms => new(m =>
    {
        SelectPrograms();
    },
    null);

    public RelayCommand OnClickCancelCommand => new(m =>
    {
        Close(false);
    },
    null);

    public RelayCommand OnClickProxySettings => new(m =>
    {
        ProxySettings();
    },
    null);

    /// <summary>
    /// Async void wrapper so the synchronous command lambda can start the awaited work.
    /// </summary>
    public async void ProxySettings()
    {
        await ProxySettingsAsync();
    }

    public async Task ProxySettingsAsync()
    {
        // The window edits a clone, so cancelling it leaves the item's SourceInfo as it was.
        var sourceInfo = _scheduleItem.SettingsPrograms.SourceInfo.Clone();
        if (await _windowManagerCService.ProxyEditWindow(_uIInteraction, _messageBoxService, sourceInfo, false, false, this))
        {
            // On confirm both the model and the programs view model get the new object, so
            // SettingsPrograms does not keep showing the old source.
            _scheduleItem.SettingsPrograms.SourceInfo = sourceInfo;
            SettingsPrograms.Source = new SourceViewModel(sourceInfo);
        }
    }

    public RelayCommand SendJournalSettingsClickCommand => new(m =>
    {
        SendJournalSettingsClick();
    },
    null);

    public async void SendJournalSettingsClick()
    {
        await SendJournalSettingsClickAsync();
    }

    public async Task SendJournalSettingsClickAsync()
    {
        // The window receives the item's own JournalSettings object; no result is checked here.
        await _windowManagerCService.SendJournalSettingsWindow(_uIInteraction, _scheduleItem.JournalSettings, _baseJournalsettings, this);
    }

    public async void SelectPrograms()
    {
        await SelectProgramsAsync();
    }

    public async Task SelectProgramsAsync()
    {
        // Offers only the filtered programs and preselects the current ids.
        var res = await _windowManagerCService.SelectProgramsWindow(_uIInteraction, _programs, _scheduleItem.SettingsPrograms.ProgramIds, this);
        if (res.Result)
        {
            // This enumerates the picker's deferred SelectedItems query, so the ids reflect the
            // rows' checked state at this moment.
            _scheduleItem.SettingsPrograms.ProgramIds = res.Items.Select(m => m.Id).ToArray();
            RaisePropertyChanged(nameof(SelectedProgramsString));
            // Re-announced because this flag depends on the summary string that just changed.
            RaisePropertyChanged(nameof(IsProgramsSelectedAndStringNotEmpty));
        }
    }

    #endregion

    #region public methods


    /// <summary>
    /// Called once the view has a window; later message boxes use this handle as owner.
    /// </summary>
    public void SetWindowHandle(nint handle)
    {
        _windowHandle = handle;
    }

    #endregion
    #region Helpers

    /// <summary>
    /// One entry in the type picker; Name is the localized text keyed by the enum member's name.
    /// </summary>
    public class ScheduleItemTypeViewModel : ViewModelExt
    {
        public ScheduleItemTypeViewModel(CService.Model.Shared.Enums.ScheduleItemTypeEnum scheduleItemType)
        {
            _scheduleItemType = scheduleItemType;
        }

        private CService.Model.Shared.Enums.ScheduleItemTypeEnum _scheduleItemType;

        public ScheduleItemTypeEnum ScheduleItemType => _scheduleItemType;

        public string Name => ViewModelLocalizer.GetValue(_scheduleItemType.ToString());
    }

    public string SettingsIcon => @"pack://application:,,,/CService.UI.WPF;component/Images/TabsPRILEDOR/Settings.png";

    #endregion
}

/// <summary>
/// Program picker dialog. Each row reports its changes to RefreshSelection, which keeps the
/// SelectAll check box in step, and OK requires at least one checked row.
/// </summary>
public class SelectProgramsViewModel : ViewModelExt<SelectProgramsDialogResult>
{
    private System.Collections.ObjectModel.ObservableCollection<ProgramItemViewModelWithSelection> _programs;
    private RalvenorSetup.Model.Shared.UIInteraction.UIInteractionClass _uIInteraction;
    /// <summary>
    /// True while SelectAll is pushing a value to every row, so the rows' callbacks do not
    /// recompute SelectAll mid-loop.
    /// </summary>
    private bool _selectAllProcessing;
    private nint _windowHandle;
    public SelectProgramsViewModel(RalvenorSetup.Model.Shared.UIInteraction.UIInteractionClass uIInteraction, IEnumerable<ProgramItem> programs, IEnumerable<string> selectedPrograms)
    {
        _uIInteraction = uIInteraction;
        // Programs is assigned before the preselection loop, so a callback into RefreshSelection
        // reads a populated collection.
        Programs = new(programs.Select(m => new ProgramItemViewModelWithSelection(m, uIInteraction, () => { RefreshSelection(); })));
        // A null list leaves every row unchecked; ids with no matching row are ignored, and
        // matching is case-insensitive.
        if (selectedPrograms != null)
        {
            foreach (var program in Programs.Where(m => selectedPrograms.Any(p => string.Equals(p, m.ProgramItem.Id, StringComparison.OrdinalIgnoreCase))))
            {
                program.IsSelected = true;
            }
        }
    }

    public System.Collections.ObjectModel.ObservableCollection<ProgramItemViewModelWithSelection> Programs
    {
        get => _programs;
        set
        {
            _programs = value;
            RaisePropertyChanged(nameof(Programs));
        }
    }

    /// <summary>
    /// Sets the backing field directly instead of the SelectAll setter, so the rows are not looped
    /// over again. An empty list counts as all selected, and a mixed state leaves the flag as it
    /// was.
    /// </summary>
    private void RefreshSelection()
    {
        if (_selectAllProcessing) { return; }
        if (_programs.All(m => m.IsSelected))
        {
            _selectAll = true;
            OnPropertyChanged(nameof(SelectAll));
        }
        else if (_programs.All(m => !m.IsSelected))
        {
            _selectAll = false;
            OnPropertyChanged(nameof(SelectAll));
        }
    }

    public void SetWindowHandle(nint handle)
    {
        _windowHandle = handle;
    }

    private bool _selectAll;
    /// <summary>
    /// Applies the value to every row under the processing guard, then announces the property once.
    /// </summary>
    public bool SelectAll
    {
        get => _selectAll;
        set
        {
            _selectAll = value;
            _selectAllProcessing = true;
            foreach (var p in _programs)
            {
                p.IsSelected = value;
            }
            _selectAllProcessing = false;
            OnPropertyChanged(nameof(SelectAll));
        }
    }

    /// <summary>
    /// Deferred LINQ query, re-evaluated on each enumeration, including by whoever reads Items from
    /// the result.
    /// </summary>
    private IEnumerable<ProgramItem> SelectedItems => _programs.Where(m => m.IsSelected).Select(m => m.ProgramItem);

    public RelayCommand OnClickOkCommand => new(
        m =>
        {
            if (!SelectedItems.Any())
            {
                // Not awaited; the dialog stays open so the user can pick a program.
                _uIInteraction.UserQuestionsHandler.InformationAsync(ViewModelLocalizer.GetValue("SelectProgramMessage"), ViewModelLocalizer.GetValue("SelectProgramTitle"), _windowHandle);
            }
            else
            {
                Close(new SelectProgramsDialogResult() { Result = true, Items = SelectedItems});
            }
        },
        null);

    public RelayCommand OnClickCancelCommand => new(
       m =>
       {
           // Items is left unset; SelectProgramsAsync reads Items only when Result is true.
           Close(new SelectProgramsDialogResult() { Result = false });
       },
       null);

    /// <summary>
    /// Localized column headers for the program list.
    /// </summary>
    public string ColumnName => ViewModelLocalizer.GetValue("ColumnName");
    public string ColumnCatalog => ViewModelLocalizer.GetValue("ColumnCatalog");
}
