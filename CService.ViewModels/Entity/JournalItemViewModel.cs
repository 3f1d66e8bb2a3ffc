/*
 * Presents one log journal entry for display, reading from and writing to the wrapped
 * LogJournalItem. The program column is resolved on each read by matching the entry's program id
 * against the list returned by the supplied function, and it falls back to the text stored in the
 * entry when there is no match. The status is shown as localized text, with the entry's comment
 * appended in parentheses when one is present.
 */
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.LogJournals;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using System;
using System.Linq;
using static CService.ViewModels.Entity.ProgramItemViewModel;
using CService.Model;

namespace CService.ViewModels.Entity
{
    public class JournalItemViewModel : ViewModelExt
    {
        private readonly LogJournalItem _logJournalItem;
        /// <summary>
        /// Invoked on every read of Program, so it should return the current program list.
        /// </summary>
        private readonly Func<ProgramList> _getProgramsFunc;

        public JournalItemViewModel(LogJournalItem logJournalItem, Func<ProgramList> getProgramsFunc)
        {
            _logJournalItem = logJournalItem;
            _getProgramsFunc = getProgramsFunc;
        }

        public long Id { get => _logJournalItem.Id; }

        public DateTime Date
        {
            get => _logJournalItem.Dated;
            set
            {
                _logJournalItem.Dated = value;

                RaisePropertyChanged("Date");
            }
        }

        public String Program
        {
            get
            {
                // Id match ignores case. A match takes priority over the stored text, so a value
                // written through the setter shows only for entries whose id matches no program.
                var program = _getProgramsFunc().FirstOrDefault(m => String.Equals(m.Id, _logJournalItem.ProgramId, StringComparison.OrdinalIgnoreCase));

                if (program != null) 
                    return program.Name;
                else
                    return _logJournalItem.Program;
            }
            set
            {
                _logJournalItem.Program = value;

                RaisePropertyChanged("Program");
            }
        }

        public String Message
        {
            get =>
                _logJournalItem.Message;
            set
            {
                _logJournalItem.Message = value;

                RaisePropertyChanged("Message");
            }
        }

        public String Status
        {
            // The localization key is "Status" plus the enum member name; for example, Error looks
            // up "StatusError".
            get =>
                ViewModelLocalizer.GetValue("Status" + _logJournalItem.Status.ToString());
        }

        public String StatusWithPostfix
        { 
            // For example, Comment "timeout" gives "<status> (timeout)", while a null, empty or
            // whitespace comment adds nothing.
            get => Status + (string.IsNullOrWhiteSpace(_logJournalItem.Comment) ? string.Empty : " (" + _logJournalItem.Comment + ")");
        }

        public String StatusWithPostfixTooltip
        {
            // Same as StatusWithPostfix, but the comment goes on its own line for the tooltip.
            get => Status + (string.IsNullOrWhiteSpace(_logJournalItem.Comment) ? string.Empty : Environment.NewLine + "(" + _logJournalItem.Comment + ")");
        }

        private string GetStatusPostfixForOutput()
        {
            string ret = (_logJournalItem.Comment ?? string.Empty);
            // Cuts a long comment to its first 64 characters plus "..."; a 70-character comment
            // becomes 64 characters followed by "...".
            if (ret.Length > 64) ret = ret.Substring(0, 64) + "...";

            return string.IsNullOrWhiteSpace(ret) ? string.Empty : " (" + ret + ")";
        }


        public Boolean Svc
        {
            // Exact, case-sensitive match, so "SVC" or "svc " give false.
            get => _logJournalItem.Tag == "svc";
        }

        public Boolean IsError
        {
            get => _logJournalItem.Status == LogJournalStatusEnum.Error;
        }
    }
}
