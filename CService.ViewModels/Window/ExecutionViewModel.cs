/*
 * Runs a set of program items through one or two actions, one item and one action at a time, each
 * on its own BackgroundWorker, while showing per-item and overall progress. The constructor builds
 * the action list, orders the items and registers a Run record. Run() splits the overall progress
 * bar into one part per item-action pair and starts the first step through DoWork(). Each
 * RunWorkerCompleted moves the item/action cursor forward and starts the next step, so steps never
 * overlap. After the last step, or on abort, it settles the result status, saves the log journal,
 * ends the Run record and may ask the window to close.
 */
using CService.Model.DAL;
using CService.Model.Enums;
using CService.Model.Shared.Enums;
using CService.ViewModels.Entity;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.ForAuto;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using MessagesHandler = RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.Commands;
using Ralvenor.UI.Common.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;

namespace CService.ViewModels.Window
{
    using CService.Model;
    using CService.Model.Shared;
    using RalvenorSetup.Model.Shared.LogJournals.Containers;
    using System.Windows.Input;

    public partial class ExecutionViewModel : ViewModelExt, IExecutableViewModel
    {
        /// <summary>
        /// Owner window for the cancel prompts in Exit; it stays -1 until SetWindowHandle is
        /// called.
        /// </summary>
        private IntPtr _windowHandle = -1;

        /// <summary>
        /// Base folder for the status images; the Status* properties at the end append file names
        /// to it.
        /// </summary>
        private readonly string StatusesPath = "../Images/StatusesPRILEDOR";

        /// <summary>
        /// Steps applied to every item, filled in the order first action then second, so a lone
        /// second action sits at index 0.
        /// </summary>
        private ProgramItemViewModelAction[] _actions;

        private ObservableCollection<ExecutionProgramItemViewModel> _executionItems;

        private Action _completeAction;

        /// <summary>
        /// Drives the overall progress bar across all steps; built once in Run().
        /// </summary>
        private UIInteractionClass _uiInteraction;

        /// <summary>
        /// Rebuilt for each step around that step's worker, so Exit's second cancel request reaches
        /// the step that is running.
        /// </summary>
        private UIInteractionClass _uiInteractionItem;

        private readonly UIInteractionClass _uIInteractionMain;

        private BackgroundWorker _worker;

        private ILogJournalContainerDb _logJournalContainer;

        private int _progressValue;

        private bool _doAutoHide;

        private bool _isProgressBarVisible;

        private string _buttonText;

        /// <summary>
        /// Kept as an int so the IsWorkerCompleted property can read and switch it with
        /// Interlocked.
        /// </summary>
        private int _isWorkerCompleted;

        private int _resultStatus;

        /// <summary>
        /// Together with _currentActionIndex this is the cursor over item-action pairs;
        /// RunWorkerCompleted advances the action first and wraps to the next item.
        /// </summary>
        private int _currentItemIndex;

        private int _currentActionIndex;

        private readonly Run _run;

        private readonly bool _stopOnError;

        private bool _wasExit;

        private bool _wasCancelled;

        public event EventHandler OnRequestClose;

        public ExecutionViewModel(
            UIInteractionClass uIInteractionMain,
            ExecutionTask executionTask,
            ProgramItem[] executionItems,
            ILogJournalContainerDb logJournalContainer,
            bool doAutoHide,
            bool stopOnError = true)
        {
            _uIInteractionMain = uIInteractionMain;
            _logJournalContainer = logJournalContainer;
            ProgressMaximum = 100;

            // The array is sized to the number of actions that are present.
            if (executionTask.FirstAction is not null && executionTask.SecondAction is not null)
            {
                _actions = new ProgramItemViewModelAction[2];
            }
            else
            {
                _actions = new ProgramItemViewModelAction[1];
            }

            if (executionTask.FirstAction is not null)
            {
                // The constructor uses _currentActionIndex as the fill position; Run() resets it
                // to 0 before any step starts.
                _actions[_currentActionIndex++] = new ProgramItemViewModelAction
                {
                    Name = executionTask.FirstAction.Name,
                    RunAction = executionTask.FirstAction.RunAction,
                    SetActionStatus = (m, s) => m.DownloadStatus = s,
                    SetProgressAction = (m, p) => m.DownloadPercentage = p,
                    IsDownload = true
                };
            }

            if (executionTask.SecondAction is not null)
            {
                _actions[_currentActionIndex++] = new ProgramItemViewModelAction
                {
                    Name = executionTask.SecondAction.Name,
                    RunAction = executionTask.SecondAction.RunAction,
                    SetActionStatus = (m, s) => m.RenewStatus = s,
                    SetProgressAction = (m, p) => m.RenewPercentage = p
                };
            }

            // OrderBy is stable, so items keep their given order except any with Id "CSERVICE",
            // which key 2 moves to the end.
            ExecutionItems = new ObservableCollection<ExecutionProgramItemViewModel>(executionItems
                .Select(m => new ExecutionProgramItemViewModel(m))
                .OrderBy(m => m.ProgramItem.Id == "CSERVICE" ? 2 : 1));
            ExecutionName = executionTask.Name;
            _completeAction = executionTask.CompleteAction;
            IsProgressBarVisible = true;
            IsLogVisible = true;
            IsButtonVisible = true;
            _doAutoHide = doAutoHide;
            _stopOnError = stopOnError;
            ButtonText = ViewModelLocalizer.GetValue("Global", "Cancel");

            // The Run record takes the program ids in their incoming order, not the sorted order
            // used for execution.
            _run = new Run
            {
                StartDate = DateTime.Now,
                IsService = false,
                ScheduleItem = SystemScheduleLoader.Load(),
                ProgramIds = executionItems.Select(m => m.Id).ToArray(),
                Status = RunStatusEnum.Registered
            };
        }

        public bool IsAction1Visible => _actions.Any();

        public bool IsAction2Visible => _actions.Length > 1;

        public string Action1Name => IsAction1Visible ? _actions[0].Name : string.Empty;

        public string Action2Name => IsAction2Visible ? _actions[1].Name : string.Empty;

        /// <summary>
        /// Sums the visible sections: a 35 base plus 55, 200 and 45, so 335 with all three shown;
        /// the setter discards assignments.
        /// </summary>
        public int WindowHeight
        {
            get
            {
                int height = 35;
                if (IsProgressBarVisible)
                    height += 55;

                if (IsLogVisible)
                    height += 200;

                if (IsButtonVisible)
                    height += 45;

                return height;
            }
            set
            { }
        }

        public bool IsWorkerCompleted
        {
            // CompareExchange with value and comparand both 1 writes only where the field is
            // already 1, so it returns the current value without changing it.
            get
            { return Interlocked.CompareExchange(ref _isWorkerCompleted, 1, 1) == 1; }
            set
            {
                // Each branch flips only from the opposite state, so assigning the current value
                // changes nothing, though the change notice is still raised.
                if (value)
                    Interlocked.CompareExchange(ref _isWorkerCompleted, 1, 0);
                else
                    Interlocked.CompareExchange(ref _isWorkerCompleted, 0, 1);
                OnPropertyChanged(nameof(IsWorkerCompleted));
            }
        }

        public int ResultStatus
        {
            get
            { return _resultStatus; }
            set
            {
                _resultStatus = value;
                OnPropertyChanged(nameof(ResultStatus));
            }
        }

        public string ExecutionName { get; set; }

        public bool IsProgressBarVisible
        {
            get { return _isProgressBarVisible; }
            set
            {
                _isProgressBarVisible = value;
                OnPropertyChanged(nameof(IsProgressBarVisible));
            }
        }

        public bool IsLogVisible { get; set; }

        public bool IsButtonVisible { get; set; }

        public string ButtonText
        {
            get { return _buttonText; }
            set
            {
                _buttonText = value;
                OnPropertyChanged(nameof(ButtonText));
            }
        }

        public int ProgressMaximum { get; set; }

        public int ProgressValue
        {
            get
            { return _progressValue; }
            private set
            {
                // Raises the change notice only when the value actually differs.
                if (_progressValue != value)
                {
                    _progressValue = value;
                    OnPropertyChanged(nameof(ProgressValue));
                }
            }
        }

        public void Run()
        {
            _run.Write();
            var progressMainInteraction = new ProgressInteractionAuto(ProgressMaximum);

            progressMainInteraction.OnApplyReportProgress += ProgressMain_OnApplyReportProgress;
            _uiInteraction = new UIInteractionClass(progressMainInteraction, _uIInteractionMain.UserQuestionsHandler);

            // Example: 3 items and 2 actions give 6 parts of 100 / 6 = 16, so parts are 16, 32,
            // 48, 64, 80 and then 100; the last part takes the integer remainder.
            var itemsCount = _executionItems.Count * _actions.Length;

            var oneActionPercentage = ProgressMaximum / itemsCount;
            var parts = new int[itemsCount];

            for (int i = 0; i < itemsCount - 1; i++)
            {
                parts[i] = (i + 1) * oneActionPercentage;
            }
            parts[itemsCount - 1] = ProgressMaximum;
            _uiInteraction.ProgressInteraction.Parts = parts;

            // The constructor left this index at the action count, so it must go back to 0 before
            // the first step.
            _currentActionIndex = 0;
            DoWork();
        }

        private void DoWork()
        {
            _run.Status = RunStatusEnum.Running;
            _run.Write();
            // Each step moves the overall bar onto its next part.
            _uiInteraction.ProgressInteraction.NextPart();
            _uiInteraction.ProgressInteraction.SetPartDetails(ProgressMaximum);
            // A new worker and per-step interaction are made for every step, so the handlers
            // attached below belong to this step only.
            _worker = new BackgroundWorker();
            var progressInteractionWorker = new ProgressInteractionWorker(_worker, ProgressMaximum);
            _uiInteractionItem = new UIInteractionClass(progressInteractionWorker, _uIInteractionMain.UserQuestionsHandler);

            _worker.WorkerReportsProgress = true;
            _worker.WorkerSupportsCancellation = true;

            // Binds the DoWork overload that matches DoWorkEventHandler, not this parameterless
            // method.
            _worker.DoWork += new DoWorkEventHandler(DoWork);
            _worker.ProgressChanged += new ProgressChangedEventHandler(ProgressChanged);
            _worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(RunWorkerCompleted);
            _worker.RunWorkerAsync();
        }

        private void ProgressMain_OnApplyReportProgress(int progress) => ProgressValue = progress;

        private void ResultMessagesHandler_NewMessage(ExecutionProgramItemViewModel execItem, ProgramItemViewModelAction execAction, List<KeyValuePair<MessagesHandler.ResultMessage, bool>> messages, MessagesHandler.ResultMessage m)
        {
            // With stop-on-error each message goes straight to the item's log; otherwise it is
            // collected, with the action's download flag, in the supplied list for later handling.
            if (_stopOnError)
            {
                execItem.HandleLogMessage(m, execAction.IsDownload);
            }
            else
            {
                messages.Add(new KeyValuePair<MessagesHandler.ResultMessage, bool>(m, execAction.IsDownload));
            }
        }

        private void ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Negative percentages reach neither the item column nor the overall bar.
            if (e.ProgressPercentage < 0)
                return;

            // Updates the current item's column for the current action, then the overall bar.
            _actions[_currentActionIndex].SetProgressAction(_executionItems[_currentItemIndex], e.ProgressPercentage);
            _uiInteraction.ProgressInteraction.ReportProgress(e.ProgressPercentage);
        }

        private void RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The post-increment marks the step that just finished and leaves the index on the
            // next action.
            _actions[_currentActionIndex++].SetActionStatus(_executionItems[_currentItemIndex], ProgramItemExecutionStatus.Complete);

            if (ResultStatus != (int)Ralvenor.UI.Common.Abstractions.ExecutableViewModeResultStatus.AbortExecution)
            {
                // Past the last action the cursor wraps to action 0 of the next item.
                if (_currentActionIndex > _actions.Length - 1)
                {
                    _currentActionIndex = 0;
                    _currentItemIndex++;
                }

                // Returning after starting the next step means the finishing code below runs once,
                // after the last step.
                if (_currentItemIndex < _executionItems.Count)
                {
                    DoWork();
                    return;
                }
            }
            else
            {
                // Marks every step not yet run as cancelled. Example with 2 actions and 3 items,
                // aborted during item 1 action 0: the index is already 1, so item 1 gets only
                // action 1 marked and item 2 gets both.
                for (int i = _currentItemIndex; i < _executionItems.Count; i++)
                {
                    for (int j = 0; j < _actions.Length; j++)
                    {
                        if (i > _currentItemIndex || j >= _currentActionIndex)
                        {
                            _executionItems[i].AddError(new UserCancelledException().Message, _actions[j].IsDownload);
                            _actions[j].SetActionStatus(_executionItems[i], ProgramItemExecutionStatus.Complete);
                        }
                    }
                }
            }

            // Only statuses below Error are replaced, so an Error or AbortExecution already set is
            // kept; otherwise any item error gives Error, else Success.
            if (ResultStatus < (int)Ralvenor.UI.Common.Abstractions.ExecutableViewModeResultStatus.Error)
            {
                if (_executionItems.SelectMany(m => m.Errors).Any())
                {
                    ResultStatus = (int)Ralvenor.UI.Common.Abstractions.ExecutableViewModeResultStatus.Error;
                }
                else
                {
                    ResultStatus = (int)Ralvenor.UI.Common.Abstractions.ExecutableViewModeResultStatus.Success;
                }
            }

            _logJournalContainer.Save();

            _completeAction?.Invoke();

            // The run ends as Cancelled, with "Cancelled by user." as its note, only when
            // _wasCancelled is set; otherwise it is Completed with an empty note.
            _run.End(_wasCancelled ? RunStatusEnum.Cancelled : RunStatusEnum.Completed, _wasCancelled ? "Cancelled by user." : "");

            // Once IsWorkerCompleted is true, Exit closes the window instead of requesting a
            // cancel.
            ButtonText = ViewModelLocalizer.GetValue("Global", "Ok");
            IsWorkerCompleted = true;
            IsProgressBarVisible = false;

            // The window closes on its own when auto-hide is on, or when the user chose exit and
            // the run was cancelled.
            if (_doAutoHide || (_wasExit && _wasCancelled))
            {
                OnRequestClose?.Invoke(this, new EventArgs());
            }
        }

        public void SetWindowHandle(IntPtr handle) => _windowHandle = handle;

        public ICommand OnClickExitCommand => new RelayCommand(m => Exit(true));

        public ICommand OnClickCancelCommand => new RelayCommand(m => Exit(false));

        /// <summary>
        /// While the worker runs, cancel is requested on both the overall and the per-step
        /// progress; the window stays open until the worker completes. After completion the window
        /// closes; the run was already ended at completion.
        /// </summary>
        public void Exit(bool exit)
        {
            if (!IsWorkerCompleted)
            {
                _uiInteraction.ProgressInteraction.RequestCancel(ViewModelLocalizer.GetValue("AbortMessage"), _windowHandle);
                _uiInteractionItem.ProgressInteraction.RequestCancel(ViewModelLocalizer.GetValue("AbortMessage"), _windowHandle);
                if (exit)
                {
                    // Recorded only while the worker runs; at completion it decides, together with
                    // _wasCancelled, whether the window closes itself.
                    _wasExit = true;
                }
            }
            else
            {
                OnRequestClose?.Invoke(this, new EventArgs());
            }
        }
        public ObservableCollection<ExecutionProgramItemViewModel> ExecutionItems
        {
            get => _executionItems;
            // SetAndRaise stores the collection and raises the change notice for the binding.
            set => SetAndRaise(ref _executionItems, value);
        }

        public string ResultSuccess => ViewModelLocalizer.GetValue(nameof(ResultSuccess));

        public string ResultError => ViewModelLocalizer.GetValue(nameof(ResultError));

        public string ResultAbort => ViewModelLocalizer.GetValue(nameof(ResultAbort));

        /// <summary>
        /// Status image paths are built by appending a file name to StatusesPath.
        /// </summary>
        public string StatusSuccess => StatusesPath + "/Success.png";

        public string StatusError => StatusesPath + "/Error.png";

        public string StatusWarning => StatusesPath + "/Warning.png";
    }
}
