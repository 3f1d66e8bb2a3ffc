/*
 * Shows a filtered, searchable list of log journal entries for a date range. Changing the date
 * range or receiving the container's JournalChanged event re-reads entries from the container.
 * Changing the search text only re-filters the entries already cached in _loadedItems. Changing
 * the mode refilters after a fresh read. Each refresh builds a new JournalItems collection,
 * wrapping each entry in a JournalItemViewModel that gets the program-list delegate.
 */
using CService.Model.Shared.Schedule;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.LogJournals.Containers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using CService.Model;
using CService.ViewModels.Entity;

namespace CService.ViewModels.Tabs
{
    public class JournalViewModel : TabViewModelBase
    {
        /// <summary>
        /// Guards RefreshItems so two refreshes cannot interleave their reads of _loadedItems and
        /// their replacement of JournalItems.
        /// </summary>
        private object _lockObj = new object();
        private ObservableCollection<JournalItemViewModel> _journalItems;
        private ILogJournalContainerDb _logJournalContainer;
        /// <summary>
        /// Holds the last result of Read, so search-only refreshes can refilter without going back
        /// to the container; it starts empty rather than null so the filter has something to
        /// enumerate.
        /// </summary>
        private IEnumerable<LogJournalItem> _loadedItems = Array.Empty<LogJournalItem>();
        private ObservableCollection<JournalModeItem> _modes;
        private JournalModeItem _selectedMode;
        private JournalItemViewModel _selectedItem;
        private string _searchText;
        private DateTime? _dateFrom;
        private DateTime? _dateTo;
        /// <summary>
        /// Set while SetToday or SetYday change both dates, so the two date setters do not each
        /// trigger a read; RefreshItems returns immediately while it is true.
        /// </summary>
        private bool _blockRefresh;
        private readonly Func<ProgramList> _getProgramsFunc;

        public JournalViewModel(ILogJournalContainerDb logJournalContainer, Func<ProgramList> getProgramsFunc)
        {
            _logJournalContainer = logJournalContainer;
            _getProgramsFunc = getProgramsFunc;
            // Builds one selectable item per JournalModeEnum value, in the enum's declared order.
            Modes = new ObservableCollection<JournalModeItem>(Enum.GetValues(typeof(JournalModeEnum)).Cast<JournalModeEnum>().Select(m => new JournalModeItem
            {
                Mode = m,
            }));
            SelectedMode = Modes.FirstOrDefault(m => m.Mode == JournalModeEnum.App);
            // Subscribes before the initial date setup, so a later change in the container
            // re-reads using whatever range is selected at that moment.
            _logJournalContainer.JournalChanged += _logJournalContainer_JournalChanged;
            SetToday();
        }


        private void _logJournalContainer_JournalChanged()
        {
            RefreshItems();
        }

        public ObservableCollection<JournalModeItem> Modes
        {
            get => _modes;
            set
            {
                _modes = value;
                RaisePropertyChanged(nameof(Modes));
            }
        }

        public JournalModeItem SelectedMode
        {
            get => _selectedMode;
            set
            {
                _selectedMode = value;
                RaisePropertyChanged(nameof(JournalModeItem));
                RefreshItems();
            }
        }

        public DateTime? DateFrom
        {
            get => _dateFrom;
            set
            {
                // The comparison is taken before assigning, so setting the same date again raises
                // the notification but does not re-read.
                var refresh = _dateFrom != value;
                _dateFrom = value;
                RaisePropertyChanged(nameof(DateFrom));
                if (refresh) RefreshItems(false);
            }
        }
        public DateTime? DateTo
        {
            get => _dateTo;
            set
            {
                var refresh = _dateTo != value;
                _dateTo = value;
                RaisePropertyChanged(nameof(DateTo));
                if (refresh) RefreshItems(false);
            }
        }

        public ObservableCollection<JournalItemViewModel> JournalItems
        {
            get => _journalItems;
            set
            {
                _journalItems = value;
                RaisePropertyChanged(nameof(JournalItems));
            }
        }

        /// <summary>
        /// The blockLoading argument set to true skips the container read and refilters the cached
        /// _loadedItems; the default false reloads for the current DateFrom and DateTo first.
        /// </summary>
        private void RefreshItems(bool blockLoading = false)
        {
            lock (_lockObj)
            {
                if (_blockRefresh) return;
                if (!blockLoading)
                {
                    _loadedItems = _logJournalContainer.Read(DateFrom, DateTo);
                }

                JournalItems = new ObservableCollection<JournalItemViewModel>(
                    _loadedItems.Where(m =>
                    {
                        // Both keeps every entry. Otherwise the two comparisons must agree: in
                        // Service mode only entries tagged "svc" pass, and in any other mode (such
                        // as App) only entries not tagged "svc" pass.
                        if (SelectedMode.Mode == JournalModeEnum.Both
                            || (SelectedMode.Mode == JournalModeEnum.Service) == (m.Tag == "svc"))
                        {
                            // Search is a case-insensitive substring match against the program,
                            // the status text, the comment or the message. A null field counts as
                            // empty. Blank or whitespace-only search text keeps every entry of the
                            // selected mode.
                            if (!string.IsNullOrWhiteSpace(SearchText))
                            {
                                return (m.Program ?? string.Empty).Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                                    || m.Status.ToString().Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                                    || (m.Comment ?? string.Empty).Contains(SearchText, StringComparison.OrdinalIgnoreCase)
                                    || (m.Message ?? string.Empty).Contains(SearchText, StringComparison.OrdinalIgnoreCase);
                            }
                            return true;
                        }
                        return false;
                    }).Select(m => new JournalItemViewModel(m, _getProgramsFunc)).OrderByDescending(m => m.Id));
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (_searchText != value)
                {
                    _searchText = value;
                    RaisePropertyChanged(nameof(SearchText));
                    // Passes true, so typing never re-reads from the container and only refilters
                    // what the last date or mode refresh loaded.
                    RefreshItems(true);
                }
                // Raised on every set, even when the text did not change, so the view's
                // empty-search state is always re-evaluated.
                OnPropertyChanged(nameof(IsSearchEmpty));
            }
        }

        public JournalItemViewModel SelectedItem
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                RaisePropertyChanged(nameof(SelectedItem));
            }
        }

        public string ColumnDate => ViewModelLocalizer.GetValue(nameof(ColumnDate));
        public string ColumnProgram => ViewModelLocalizer.GetValue(nameof(ColumnProgram));
        public string ColumnEvent => ViewModelLocalizer.GetValue(nameof(ColumnEvent));
        public string ColumnService => ViewModelLocalizer.GetValue(nameof(ColumnService));
        public string ColumnStatus => ViewModelLocalizer.GetValue(nameof(ColumnStatus));
        public string SetTodayText => ViewModelLocalizer.GetValue($"{nameof(SetTodayText)}");
        public string SetTodayToolTip => ViewModelLocalizer.GetValue($"{nameof(SetTodayToolTip)}");
        public string SetYdayText => ViewModelLocalizer.GetValue($"{nameof(SetYdayText)}");
        public string SetYdayToolTip => ViewModelLocalizer.GetValue($"{nameof(SetYdayToolTip)}");

        /// <summary>
        /// Sets the range to midnight today up to midnight tomorrow; for example, at 14:30 it gives
        /// today 00:00 to tomorrow 00:00. It then does a single reload after the block is lifted.
        /// </summary>
        private void SetToday()
        {
            _blockRefresh = true;
            DateFrom = DateTime.Now.Date;
            DateTo = DateTime.Now.Date.AddDays(1d);
            _blockRefresh = false;
            RefreshItems();
        }
        /// <summary>
        /// Same pattern as SetToday, but the range is midnight yesterday up to midnight today.
        /// </summary>
        private void SetYday()
        {
            _blockRefresh = true;
            DateFrom = DateTime.Now.Date.AddDays(-1d);
            DateTo = DateTime.Now.Date;
            _blockRefresh = false;
            RefreshItems();
        }

        /// <summary>
        /// Each get returns a new RelayCommand instance wrapping the same action.
        /// </summary>
        public RelayCommand SetTodayCommand => new RelayCommand(m => SetToday());
        public RelayCommand SetYdayCommand => new RelayCommand(m => SetYday());
        public RelayCommand CleanSearchCommand => new RelayCommand(m => SearchText = string.Empty);
        public bool IsSearchEmpty => string.IsNullOrWhiteSpace(SearchText);
    }

}
