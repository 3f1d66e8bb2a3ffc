using CService.Model.Shared.Enums;
using CService.ViewModels.Entity;
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using Ralvenor.UI.Common.Abstractions;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;
using System.ComponentModel;

namespace CService.ViewModels.Window
{
    public partial class ExecutionViewModel
    {
        /// <summary>
        /// Runs the current step for the current item on the worker thread. Each result message is
        /// routed to the item and written to the journal. A user cancel, thrown by the step or requested
        /// before it starts or while it runs, becomes this item's error and aborts the whole run; any
        /// other exception becomes an error of this item and aborts the rest only with stop-on-error.
        /// </summary>
        private void DoWork(object sender, DoWorkEventArgs e)
        {
            var execItem = _executionItems[_currentItemIndex];
            var execAction = _actions[_currentActionIndex];
            var messages = new List<KeyValuePair<ResultMessage, bool>>();

            void OnNewMessage(ResultMessage m)
            {
                ResultMessagesHandler_NewMessage(execItem, execAction, messages, m);
                AddJournalRow(execItem, execAction, m.Message, Enum.Parse<LogJournalStatusEnum>(m.ResultMessageType.ToString()));
            }

            _uiInteractionItem.ResultMessagesHandler.NewMessage += OnNewMessage;
            try
            {
                _uiInteraction.ThrowIfCancelled();
                execAction.SetActionStatus(execItem, ProgramItemExecutionStatus.Run);
                execAction.RunAction(_uiInteractionItem, execItem.ProgramItem, _windowHandle);
                _uiInteraction.ThrowIfCancelled();
            }
            catch (UserCancelledException ex)
            {
                _wasCancelled = true;
                ResultStatus = (int)ExecutableViewModeResultStatus.AbortExecution;
                execItem.AddError(ex.Message, execAction.IsDownload);
                AddJournalRow(execItem, execAction, ex.Message, LogJournalStatusEnum.Warning);
            }
            catch (Exception ex)
            {
                execItem.AddError(ex.Message, execAction.IsDownload);
                AddJournalRow(execItem, execAction, ex.Message, LogJournalStatusEnum.Error);
                if (_stopOnError)
                {
                    ResultStatus = (int)ExecutableViewModeResultStatus.AbortExecution;
                }
            }
            finally
            {
                _uiInteractionItem.ResultMessagesHandler.NewMessage -= OnNewMessage;
            }

            // Without stop-on-error the step's messages reach the item once the step has ended.
            foreach (var message in messages)
            {
                execItem.HandleLogMessage(message.Key, message.Value);
            }
        }

        private void AddJournalRow(ExecutionProgramItemViewModel execItem, ProgramItemViewModelAction execAction, string message, LogJournalStatusEnum status)
        {
            _logJournalContainer.Add(new LogJournalItem
            {
                Dated = DateTime.Now,
                ProgramId = execItem.ProgramItem.Id,
                Program = execItem.Name,
                Message = message,
                Status = status,
                Comment = execAction.Name
            });
        }
    }
}
