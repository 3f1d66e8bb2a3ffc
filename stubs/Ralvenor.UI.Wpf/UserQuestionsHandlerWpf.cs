// Stand-in for the maker's WPF user-questions handler (Ralvenor.UI.Wpf): questions and
// information through System.Windows.MessageBox, folder and file pickers through the
// Microsoft.Win32 dialogs, all on the Application's dispatcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using Ralvenor.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.UIInteraction.Interfaces;
using Button = RalvenorSetup.Model.Shared.MessageBox.MessageBoxButton;

namespace Ralvenor.UI.Wpf
{
    public class UserQuestionsHandlerWpf : IUserQuestionsHandler
    {
        public Task<Button> AskUserNewAsync(string text, string caption, MessageBoxIcon icon, IEnumerable<Button> buttons,
            bool dontAskAgain = false, IntPtr hwnd = default, Button closeButton = Button.Cancel)
        {
            var offered = (buttons ?? Enumerable.Empty<Button>()).ToArray();

            return OnUiThread(() =>
            {
                var result = Show(hwnd, text, caption, ToWpfButtons(offered), ToWpfImage(icon));
                return result switch
                {
                    MessageBoxResult.OK => Button.Ok,
                    MessageBoxResult.Yes => Button.Yes,
                    MessageBoxResult.No => Button.No,
                    MessageBoxResult.Cancel => Button.Cancel,
                    _ => closeButton
                };
            });
        }

        public Task InformationAsync(string text, string caption, IntPtr hwnd = default)
            => OnUiThread(() => Show(hwnd, text, caption, MessageBoxButton.OK, MessageBoxImage.Information));

        public Task<KeyValuePair<bool, string>> BrowseFolderAsync(string initialPath, string description, bool showNewFolderButton)
            => OnUiThread(() =>
            {
                var dialog = new OpenFolderDialog { Title = description };
                if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
                {
                    dialog.InitialDirectory = initialPath;
                }

                return dialog.ShowDialog(ActiveWindow()) == true
                    ? new KeyValuePair<bool, string>(true, dialog.FolderName)
                    : new KeyValuePair<bool, string>(false, initialPath);
            });

        public Task<KeyValuePair<bool, string[]>> BrowseFileAsync(string filter, string defaultExt, bool checkFileExists, string initialFile, bool multiSelect, string title)
            => OnUiThread(() =>
            {
                var dialog = new OpenFileDialog
                {
                    DefaultExt = defaultExt ?? string.Empty,
                    CheckFileExists = checkFileExists,
                    Multiselect = multiSelect,
                    Title = title
                };
                if (!string.IsNullOrEmpty(filter))
                {
                    dialog.Filter = filter;
                }
                if (!string.IsNullOrWhiteSpace(initialFile))
                {
                    var directory = Path.GetDirectoryName(initialFile);
                    if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
                    {
                        dialog.InitialDirectory = directory;
                    }
                    dialog.FileName = Path.GetFileName(initialFile);
                }

                return dialog.ShowDialog(ActiveWindow()) == true
                    ? new KeyValuePair<bool, string[]>(true, dialog.FileNames)
                    : new KeyValuePair<bool, string[]>(false, new[] { initialFile });
            });

        /// <summary>Runs on the Application's dispatcher, or on the calling thread when there is none.</summary>
        private static Task<T> OnUiThread<T>(Func<T> func)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                try
                {
                    return Task.FromResult(func());
                }
                catch (Exception ex)
                {
                    return Task.FromException<T>(ex);
                }
            }

            return dispatcher.InvokeAsync(func).Task;
        }

        private static MessageBoxResult Show(IntPtr hwnd, string text, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            var owner = OwnerWindow(hwnd);
            return owner is null
                ? MessageBox.Show(text ?? string.Empty, caption ?? string.Empty, buttons, image)
                : MessageBox.Show(owner, text ?? string.Empty, caption ?? string.Empty, buttons, image);
        }

        /// <summary>The WPF window of the handle when it belongs to this thread, else the active window.</summary>
        private static Window OwnerWindow(IntPtr hwnd)
        {
            if (hwnd != IntPtr.Zero && HwndSource.FromHwnd(hwnd) is { } source && source.CheckAccess() && source.RootVisual is Window window)
            {
                return window;
            }

            return ActiveWindow();
        }

        private static Window ActiveWindow()
        {
            var app = Application.Current;
            if (app is null || !app.CheckAccess())
            {
                return null;
            }

            return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
        }

        private static MessageBoxButton ToWpfButtons(IReadOnlyCollection<Button> buttons)
        {
            var yes = buttons.Contains(Button.Yes);
            var no = buttons.Contains(Button.No);
            var cancel = buttons.Contains(Button.Cancel);

            if (yes || no)
            {
                return cancel ? MessageBoxButton.YesNoCancel : MessageBoxButton.YesNo;
            }

            return cancel ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
        }

        private static MessageBoxImage ToWpfImage(MessageBoxIcon icon) => icon switch
        {
            MessageBoxIcon.Question => MessageBoxImage.Question,
            MessageBoxIcon.Warning => MessageBoxImage.Warning,
            MessageBoxIcon.Error => MessageBoxImage.Error,
            MessageBoxIcon.Exclamation => MessageBoxImage.Exclamation,
            MessageBoxIcon.Stop => MessageBoxImage.Stop,
            MessageBoxIcon.Information => MessageBoxImage.Information,
            _ => MessageBoxImage.None
        };
    }
}
