// Stand-in for the maker's UI-interaction layer (RalvenorSetup.Model.Shared.UIInteraction and its
// sub-namespaces): progress reporting, user questions and result messages, plus the message-box
// enums and the user-cancelled exception that go with them.
using System.ComponentModel;
using Ralvenor.Exceptions.RalvenorSetup.Model.Shared;
using Ralvenor.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.UIInteraction.ForAuto;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;

namespace Ralvenor.Model.Shared.Enums
{
    public enum MessageBoxIcon { None, Question, Warning, Error, Exclamation, Stop, Information }
}

namespace RalvenorSetup.Model.Shared.MessageBox
{
    public enum MessageBoxButton { Ok, Yes, No, Cancel }
}

namespace Ralvenor.Exceptions.RalvenorSetup.Model.Shared
{
    public class UserCancelledException : Exception
    {
        public UserCancelledException() : base("Cancelled by user.") { }
    }
}

namespace RalvenorSetup.Model.Shared.UIInteraction.Interfaces
{
    public interface IUserQuestionsHandler
    {
        Task<MessageBoxButton> AskUserNewAsync(string text, string caption, MessageBoxIcon icon, IEnumerable<MessageBoxButton> buttons,
            bool dontAskAgain = false, IntPtr hwnd = default, MessageBoxButton closeButton = MessageBoxButton.Cancel);
        Task InformationAsync(string text, string caption, IntPtr hwnd = default);
        Task<KeyValuePair<bool, string>> BrowseFolderAsync(string initialPath, string description, bool showNewFolderButton);
        Task<KeyValuePair<bool, string[]>> BrowseFileAsync(string filter, string defaultExt, bool checkFileExists, string initialFile, bool multiSelect, string title);
    }

    public interface IProgressInteraction
    {
        /// <summary>Cumulative end value of each part of the overall progress.</summary>
        int[] Parts { get; set; }
        void NextPart();
        void SetPartDetails(int maximum);
        void ReportProgress(int value);
        void RequestCancel(string message, IntPtr hwnd);
        bool CancellationPending { get; }
    }
}

namespace RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler
{
    public enum ResultMessageType { Info, Warning, Error }

    public class ResultMessage
    {
        public ResultMessage(string message, ResultMessageType type)
        {
            Message = message;
            ResultMessageType = type;
        }

        public string Message { get; }
        public ResultMessageType ResultMessageType { get; }
    }

    public class ResultMessagesHandler
    {
        private readonly List<ResultMessage> _messages = new();

        public event Action<ResultMessage> NewMessage;

        public IEnumerable<ResultMessage> Messages
        {
            get { lock (_messages) return _messages.ToArray(); }
        }

        public void HandleMessage(string message, ResultMessageType type)
        {
            var m = new ResultMessage(message, type);
            lock (_messages) _messages.Add(m);
            NewMessage?.Invoke(m);
        }
    }
}

namespace RalvenorSetup.Model.Shared.UIInteraction.ForAuto
{
    /// <summary>Progress without a window: raises OnApplyReportProgress with the overall value.</summary>
    public class ProgressInteractionAuto : IProgressInteraction
    {
        private int _part = -1;
        private int _partMaximum = 100;
        private volatile bool _cancel;

        public ProgressInteractionAuto() { }

        public ProgressInteractionAuto(int maximum) => ProgressMaximum = maximum;

        public event Action<int> OnApplyReportProgress;

        public int ProgressMaximum { get; set; } = 100;
        public int[] Parts { get; set; }
        public bool CancellationPending => _cancel;

        public void NextPart()
        {
            _part++;
            OnApplyReportProgress?.Invoke(PartStart);
        }

        public void SetPartDetails(int maximum) => _partMaximum = maximum;

        public void ReportProgress(int value)
        {
            if (Parts == null || _part < 0)
            {
                OnApplyReportProgress?.Invoke(value);
                return;
            }
            var end = Parts[Math.Min(_part, Parts.Length - 1)];
            OnApplyReportProgress?.Invoke(PartStart + (end - PartStart) * Math.Min(value, _partMaximum) / Math.Max(_partMaximum, 1));
        }

        public void RequestCancel(string message, IntPtr hwnd) => _cancel = true;

        private int PartStart => Parts == null || _part <= 0 ? 0 : Parts[Math.Min(_part, Parts.Length) - 1];
    }

    /// <summary>Answers without asking: the first offered button, no information shown, no browsing.</summary>
    public class UserQuestionsHandlerAuto : IUserQuestionsHandler
    {
        public Task<MessageBoxButton> AskUserNewAsync(string text, string caption, MessageBoxIcon icon, IEnumerable<MessageBoxButton> buttons,
            bool dontAskAgain = false, IntPtr hwnd = default, MessageBoxButton closeButton = MessageBoxButton.Cancel)
            => Task.FromResult(buttons.DefaultIfEmpty(closeButton).First());

        public Task InformationAsync(string text, string caption, IntPtr hwnd = default) => Task.CompletedTask;

        public Task<KeyValuePair<bool, string>> BrowseFolderAsync(string initialPath, string description, bool showNewFolderButton)
            => Task.FromResult(new KeyValuePair<bool, string>(false, initialPath));

        public Task<KeyValuePair<bool, string[]>> BrowseFileAsync(string filter, string defaultExt, bool checkFileExists, string initialFile, bool multiSelect, string title)
            => Task.FromResult(new KeyValuePair<bool, string[]>(false, new[] { initialFile }));
    }
}

namespace RalvenorSetup.Model.Shared.UIInteraction
{
    /// <summary>
    /// Progress on a BackgroundWorker: values (0..100) go to ReportProgress as they are, cancel to
    /// CancelAsync.
    /// </summary>
    public class ProgressInteractionWorker : IProgressInteraction
    {
        private readonly BackgroundWorker _worker;
        private volatile bool _cancel;

        public ProgressInteractionWorker(BackgroundWorker worker, int maximum) => _worker = worker;

        public int[] Parts { get; set; }
        public bool CancellationPending => _cancel;

        public void NextPart() { }

        public void SetPartDetails(int maximum) { }

        public void ReportProgress(int value) => _worker.ReportProgress(value);

        public void RequestCancel(string message, IntPtr hwnd)
        {
            _cancel = true;
            if (_worker.IsBusy && _worker.WorkerSupportsCancellation) _worker.CancelAsync();
        }
    }

    public class UIInteractionClass
    {
        public UIInteractionClass(IProgressInteraction progressInteraction, IUserQuestionsHandler userQuestionsHandler)
        {
            ProgressInteraction = progressInteraction;
            UserQuestionsHandler = userQuestionsHandler;
        }

        /// <summary>A new non-interactive instance on each read, so its messages are its own.</summary>
        public static UIInteractionClass Auto => new(new ProgressInteractionAuto(), new UserQuestionsHandlerAuto());

        public IProgressInteraction ProgressInteraction { get; }
        public IUserQuestionsHandler UserQuestionsHandler { get; }
        public ResultMessagesHandler ResultMessagesHandler { get; } = new();

        /// <summary>Throws UserCancelledException once a cancel was requested.</summary>
        public void ThrowIfCancelled()
        {
            if (ProgressInteraction.CancellationPending) throw new UserCancelledException();
        }
    }
}
