// Stand-in for the maker's MVVM toolkit (Ralvenor.UI.Common): view-model base classes with change
// tracking and a per-view-model localizer, the relay command, the message-box and help
// abstractions, and the auto-renew source editor view model.
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Ralvenor.Localization;
using Ralvenor.Model.Shared.Enums;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.ViewModels;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.MessageBox;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace Ralvenor.UI.Common.ViewModels
{
    public class ViewModelLocalizer
    {
        private readonly object _owner;

        public ViewModelLocalizer(object owner) => _owner = owner;

        public string GetValue(string key) => Localizer.Instance.GetValue(_owner, key);

        public string GetValue(string section, string key) => Localizer.Instance.GetValue(_owner.GetType().Assembly.GetName().Name, section, key);
    }

    public class ViewModelExt : INotifyPropertyChanged
    {
        private ViewModelLocalizer _viewModelLocalizer;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised when the view model asks its window to close.</summary>
        public event EventHandler CloseRequested;

        public ViewModelLocalizer ViewModelLocalizer => _viewModelLocalizer ??= new ViewModelLocalizer(this);

        public virtual bool IsMainWindow => false;

        /// <summary>Set by RaisePropertyChanged, cleared by ResetChangeDetecton.</summary>
        public bool IsChanged { get; private set; }

        public void ResetChangeDetecton() => IsChanged = false;

        public void RefreshAll() => OnPropertyChanged(string.Empty);

        /// <summary>Whether the window may close now; the base always agrees.</summary>
        public virtual Task<bool> RequestClose() => Task.FromResult(true);

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null)
        {
            IsChanged = true;
            OnPropertyChanged(propertyName);
        }

        protected bool SetAndRaise<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        protected void RequestWindowClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public class ViewModelExt<TResult> : ViewModelExt
    {
        public TResult DialogResult { get; private set; }

        protected void Close(TResult dialogResult)
        {
            DialogResult = dialogResult;
            RequestWindowClose();
        }
    }

    /// <summary>Edits where renew files come from: the source type and its address.</summary>
    public class RenewSettingsInternetViewModel : ViewModelExt
    {
        private readonly IAutoRenewIni _renewIni;
        private readonly Func<string> _getTitle;

        public RenewSettingsInternetViewModel(IMessageBox messageBox, IAutoRenewIni renewIni, Func<string> getTitle,
            bool showSourceType, bool showSourceAddress, bool isEditable, int headerWidth = 0)
        {
            _renewIni = renewIni;
            _getTitle = getTitle;
            ShowSourceType = showSourceType;
            ShowSourceAddress = showSourceAddress;
        }

        public string Title => _getTitle();
        public bool ShowSourceType { get; }
        public bool ShowSourceAddress { get; }

        public bool IsRenewModeLocal
        {
            get => _renewIni.IsRenewModeLocal;
            set
            {
                _renewIni.IsRenewModeLocal = value;
                RaisePropertyChanged();
                OnPropertyChanged(nameof(SourceAddress));
            }
        }

        /// <summary>The local folder in local mode, the server address otherwise.</summary>
        public string SourceAddress
        {
            get => IsRenewModeLocal ? _renewIni.LocalRootDir : _renewIni.FtpServerAddr;
            set
            {
                if (IsRenewModeLocal) _renewIni.LocalRootDir = value;
                else _renewIni.FtpServerAddr = value;
                RaisePropertyChanged();
            }
        }
    }
}

namespace Ralvenor.UI.Common.Commands
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged;

        public bool CanExecute(object parameter) => _canExecute?.Invoke(parameter) ?? true;

        public void Execute(object parameter) => _execute(parameter);
    }
}

namespace Ralvenor.UI.Common.Abstractions
{
    public interface IMessageBox
    {
        Task<MessageBoxButton> ShowAsync(string text, string caption, MessageBoxIcon icon, IntPtr hwnd, params MessageBoxButton[] buttons);
        Task<MessageBoxButton> ShowAsync(ViewModelExt owner, string text, string caption, MessageBoxIcon icon, IntPtr hwnd, params MessageBoxButton[] buttons);
        Task<KeyValuePair<bool, string>> BrowseFolderAsync(string initialPath, string description, bool showNewFolderButton);
        Task<KeyValuePair<bool, string[]>> BrowseFileAsync(string filter, string defaultExt, bool checkFileExists, string initialFile, bool multiSelect, string title);
    }

    public interface IHelpService
    {
        Task ShowHelp(string helpFilePath);
    }

    /// <summary>A view model whose work starts once its window is shown.</summary>
    public interface IExecutableViewModel
    {
        void Run();
    }

    public enum ExecutableViewModeResultStatus { None, Success, Error, AbortExecution }
}

namespace Ralvenor.UI.Common
{
    /// <summary>Message boxes and pickers through the UI interaction's user-questions handler.</summary>
    public class MessageBoxService : IMessageBox
    {
        private readonly UIInteractionClass _uiInteraction;

        public MessageBoxService(UIInteractionClass uiInteraction) => _uiInteraction = uiInteraction;

        public Task<MessageBoxButton> ShowAsync(string text, string caption, MessageBoxIcon icon, IntPtr hwnd, params MessageBoxButton[] buttons)
            => _uiInteraction.UserQuestionsHandler.AskUserNewAsync(text, caption, icon, buttons, false, hwnd);

        public Task<MessageBoxButton> ShowAsync(ViewModelExt owner, string text, string caption, MessageBoxIcon icon, IntPtr hwnd, params MessageBoxButton[] buttons)
            => ShowAsync(text, caption, icon, hwnd, buttons);

        public Task<KeyValuePair<bool, string>> BrowseFolderAsync(string initialPath, string description, bool showNewFolderButton)
            => _uiInteraction.UserQuestionsHandler.BrowseFolderAsync(initialPath, description, showNewFolderButton);

        public Task<KeyValuePair<bool, string[]>> BrowseFileAsync(string filter, string defaultExt, bool checkFileExists, string initialFile, bool multiSelect, string title)
            => _uiInteraction.UserQuestionsHandler.BrowseFileAsync(filter, defaultExt, checkFileExists, initialFile, multiSelect, title);
    }
}
