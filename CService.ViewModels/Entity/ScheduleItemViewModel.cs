/*
 * Wraps one ScheduleItem as a schedule list row. It formats localized summaries of the item's
 * type, tasks, timing and extra parameters, exposes activation and registration flags, and runs
 * the edit flow. Saving is delegated to _saveScheduleItemAct, which is called when
 * IsActiveWithSaving actually changes the flag and after a confirmed edit. Editing works on a
 * clone, so the live item stays untouched until the window reports success; then the changes are
 * copied back, all bindings are refreshed and the item is saved. IsRegistered is view-only state
 * set from outside through RegistUpdated and combined with IsActive into two derived flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace CService.ViewModels.Entity;

public class ScheduleItemViewModel : ViewModelExt
{
    private ScheduleItem _scheduleItem;
    private IWindowManagerCService _windowManagerCService;
    private UIInteractionClass _uIInteraction;
    private Func<Model.ProgramList> _getProgramsFunc;
    private Action<ScheduleItem> _saveScheduleItemAct;
    private bool _isRegistered;

    private readonly Func<IEnumerable<ScheduleItem>> _getItemsListFunc;
    private readonly JournalSettings _baseJournalSettings;
    
    /// <summary>
    /// Sets the display order, Monday first. Lookups into WeekDays still use the DayOfWeek number,
    /// where Sunday is 0.
    /// </summary>
    private DayOfWeek[] Weekdays = new[]
        { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday, DayOfWeek.Saturday, DayOfWeek.Sunday };

    public ScheduleItemViewModel(
        ScheduleItem scheduleItem, 
        IWindowManagerCService windowManagerCService,
        UIInteractionClass uIInteraction,
        Func<Model.ProgramList> getProgramsFunc,
        Action<ScheduleItem> saveScheduleItemAct,
        Func<IEnumerable<ScheduleItem>> getItemsListFunc,
        JournalSettings baseJournalSettings
        )
    {
        _scheduleItem = scheduleItem;
        _windowManagerCService = windowManagerCService;
        _uIInteraction = uIInteraction;
        _getProgramsFunc = getProgramsFunc;
        _saveScheduleItemAct = saveScheduleItemAct;

        _getItemsListFunc = getItemsListFunc;
        _baseJournalSettings = baseJournalSettings;
    }

    public ScheduleItem ScheduleItem
    {
        get => _scheduleItem;
    }

    public string Name
    {
        get => _scheduleItem.Name;
        set
        {
            _scheduleItem.Name = value;
            RaisePropertyChanged(nameof(Name));
        }
    }

    /// <summary>
    /// Changes the model without saving; IsActiveWithSaving below also saves.
    /// </summary>
    public bool IsActive
    {
        get => _scheduleItem.IsActive;
        set
        {
            _scheduleItem.IsActive = value;
            RaisePropertyChanged(nameof(IsActive));
            RaisePropertyChanged(nameof(IsRegisteredAndActive));
            RaisePropertyChanged(nameof(IsNotRegisteredAndActive));
        }
    }

    public bool IsActiveWithSaving
    {
        get => _scheduleItem.IsActive;
        set
        {
            // Setting the same value does nothing, so a repeated assignment triggers no save.
            if (_scheduleItem.IsActive != value)
            {
                _scheduleItem.IsActive = value;
                RaisePropertyChanged(nameof(IsActive));
                RaisePropertyChanged(nameof(IsRegisteredAndActive));
                RaisePropertyChanged(nameof(IsNotRegisteredAndActive));
                _saveScheduleItemAct(ScheduleItem);
            }
        }
    }

    public string RenewTypeString
    {
        get
        {
            // Run and RatesRalvenor have their own labels; any other type falls through to the
            // programs label.
            if (_scheduleItem.ScheduleType == ScheduleItemTypeEnum.Run)
                return ViewModelLocalizer.GetValue("RenewTypeRunFile");

            if (_scheduleItem.ScheduleType == ScheduleItemTypeEnum.RatesRalvenor)
                return ViewModelLocalizer.GetValue("RenewTypeRates");

            return ViewModelLocalizer.GetValue("RenewTypeProgs");
        }
    }

    public string TasksString
    {
        get
        {
            var retList = new List<string>();

            // Run lists only TaskRun. Otherwise IsRatesTypeSelected chooses between program and
            // rates flags. The download entry appears once even when both DoSaveRenew and
            // DoSaveDistr are set, so both of those plus DoRenew give two entries.
            if (_scheduleItem.ScheduleType == ScheduleItemTypeEnum.Run)
            {
                retList.Add(ViewModelLocalizer.GetValue("TaskRun"));
            }
            else if (!_scheduleItem.IsRatesTypeSelected)
            {
                if (_scheduleItem.SettingsPrograms.DoSaveRenew || _scheduleItem.SettingsPrograms.DoSaveDistr)
                {
                    retList.Add(ViewModelLocalizer.GetValue("TaskDownload"));
                }

                if (_scheduleItem.SettingsPrograms.DoRenew)
                {
                    retList.Add(ViewModelLocalizer.GetValue("TaskRenew"));
                }
            }
            else
            {
                if (_scheduleItem.SettingsRates.DoSaveVal)
                {
                    retList.Add(ViewModelLocalizer.GetValue("DownloadVed"));
                }

                if (_scheduleItem.SettingsRates.DoSaveCRS)
                {
                    retList.Add(ViewModelLocalizer.GetValue("DownloadZd"));
                }
            }

            // With no flags set the list is empty and the result is an empty string.
            return string.Join(", ", retList);
        }
    }
    
    public string TimeString
    {
        get
        {
            string ret = string.Empty;
            // Checks run in order: all days, then only workdays, then only weekends; any other
            // selection is listed day by day.
            if (_scheduleItem.SchedulePeriod.AllDaysSelected)
            {
                ret = ViewModelLocalizer.GetValue("EveryDay");
            }
            else if (_scheduleItem.SchedulePeriod.OnlyWorkdaySelected)
            {
                ret = ViewModelLocalizer.GetValue("WorkDays");
            }
            else if (_scheduleItem.SchedulePeriod.OnlyWeekendSelected)
            {
                ret = ViewModelLocalizer.GetValue("Weekends");
            }
            else
            {
                var days = new List<string>();
                foreach (var weekday in Weekdays)
                {
                    // Indexed by the DayOfWeek number (Sunday 0 to Saturday 6), so WeekDays needs
                    // at least seven entries.
                    if (_scheduleItem.SchedulePeriod.WeekDays[(int)weekday])
                    {
                        // The localization key is the first three letters of the enum name, for
                        // example "Mon" for Monday. If no day is selected, the list is empty and
                        // the final text begins with ", ".
                        days.Add(ViewModelLocalizer.GetValue("ScheduleEditView", weekday.ToString().Substring(0, 3)));
                    }
                }

                ret = string.Join(", ", days);
            }
            
            // A fixed time adds the At label with two-digit hours and minutes, so 7:05 becomes
            // "07:05". Otherwise an interval of 3 hours starting at 8:30 gives the Every label,
            // "3", the HrsSince label and "08:30".
            if (_scheduleItem.SchedulePeriod.PeriodType == SchedulePeriodType.ScheduleTime)
            {
                ret = $"{ret}, {ViewModelLocalizer.GetValue("At")} {_scheduleItem.SchedulePeriod.ScheduleTime.Hours.ToString("00")}:{_scheduleItem.SchedulePeriod.ScheduleTime.Minutes.ToString("00")}";
            }
            else
            {
                ret = $"{ret}, {ViewModelLocalizer.GetValue("Every")} {_scheduleItem.SchedulePeriod.IntervalHrs} {ViewModelLocalizer.GetValue("HrsSince")} {_scheduleItem.SchedulePeriod.IntervalStartTime.Hours.ToString("00")}:{_scheduleItem.SchedulePeriod.IntervalStartTime.Minutes.ToString("00")}";
            }

            return ret;
        }
    }

    public string AdditionalParamsString
    {
        get
        {
            var retList = new List<string>();

            // Unlike TasksString, this branches on ScheduleType rather than IsRatesTypeSelected.
            // In the programs branch each set flag adds its own entry, so all three flags give
            // three entries.
            if (_scheduleItem.ScheduleType == ScheduleItemTypeEnum.Run)
            {
                retList.Add(ViewModelLocalizer.GetValue("AdditRun"));
            }
            else if (_scheduleItem.ScheduleType == ScheduleItemTypeEnum.RatesRalvenor)
            {
                retList.Add(ViewModelLocalizer.GetValue("AdditRates"));
            }
            else
            {
                if (_scheduleItem.SettingsPrograms.DoSaveRenew)
                {
                    retList.Add(ViewModelLocalizer.GetValue("AdditSaveRenew"));
                }

                if (_scheduleItem.SettingsPrograms.DoRenew)
                {
                    retList.Add(ViewModelLocalizer.GetValue("AdditRenew"));
                }

                if (_scheduleItem.SettingsPrograms.DoSaveDistr)
                {
                    retList.Add(ViewModelLocalizer.GetValue("AdditSaveDistr"));
                }
            }

            return string.Join(", ", retList);
        }
    }

    public RelayCommand EditCommand
    {
        get => new RelayCommand(m => Edit());
    }

    public async void Edit()
    {
        await EditAsync();
    }

    public async Task EditAsync()
    {
        // Works on a clone so that cancelling the window leaves the live item unchanged.
        var newSi = ScheduleItem.Clone();
        if (await _windowManagerCService
                .ScheduleEditWindow(_uIInteraction, _getItemsListFunc().Where(m => m != ScheduleItem), newSi, _getProgramsFunc(),
                    _baseJournalSettings))
        {
            // Copies the edits back first, then refreshes the bindings, and saves last so the
            // saved item holds the new values.
            ScheduleItem.FillFrom(newSi);
            RefreshAll();
            _saveScheduleItemAct(ScheduleItem);
        }
    }

    /// <summary>
    /// Depends on both IsRegistered and IsActive, which is why both setters announce this and
    /// IsRegisteredAndActive.
    /// </summary>
    public bool IsNotRegisteredAndActive
    {
        get => !IsRegistered && IsActive;
    }

    public bool IsRegisteredAndActive
    {
        get => IsRegistered && IsActive;
    }

    public bool IsRegistered
    {
        get => _isRegistered;
        set
        {
            _isRegistered = value;
            
            RaisePropertyChanged(nameof(IsRegistered));
            RaisePropertyChanged(nameof(IsRegisteredAndActive));
            RaisePropertyChanged(nameof(IsNotRegisteredAndActive));
        }
    }

    /// <summary>
    /// Internal entry point through which code in this assembly pushes the registration state into
    /// the row.
    /// </summary>
    internal void RegistUpdated(bool isRegistered)
    {
        this.IsRegistered = isRegistered;
    }

    public string RegRequiredTooltip
    {
        get => ViewModelLocalizer.GetValue("RegRequiredTooltip");
    }
}
