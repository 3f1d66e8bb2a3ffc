// Stand-in for the maker's WpfDialogHelper (Ralvenor.UI.Wpf): shows a window modally for a view
// model, owned by the window of the owner view model, closes it when the view model asks and
// starts an executable view model once the window is loaded.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Ralvenor.UI.Common.Abstractions;
using Ralvenor.UI.Common.ViewModels;

namespace Ralvenor.UI.Wpf
{
    public class WpfDialogHelper<TViewModel> where TViewModel : ViewModelExt
    {
        private readonly TViewModel _viewModel;
        private readonly Window _window;
        private bool _closed;

        public WpfDialogHelper(TViewModel viewModel, Window window, ViewModelExt owner = null)
        {
            _viewModel = viewModel;
            _window = window;

            window.DataContext = viewModel;

            var ownerWindow = owner is null ? null : OpenDialogWindows.Find(owner, window);
            if (ownerWindow is not null)
            {
                window.Owner = ownerWindow;
            }

            viewModel.CloseRequested += ViewModel_CloseRequested;
            window.Closed += Window_Closed;

            if (viewModel is IExecutableViewModel executable)
            {
                RoutedEventHandler onLoaded = null;
                onLoaded = (s, e) =>
                {
                    window.Loaded -= onLoaded;
                    executable.Run();
                };
                window.Loaded += onLoaded;
            }
        }

        /// <summary>Shows the window modally and returns the view model once it has closed.</summary>
        public TViewModel ShowDialog()
        {
            OpenDialogWindows.Add(_window);
            try
            {
                _window.ShowDialog();
            }
            finally
            {
                OpenDialogWindows.Remove(_window);
            }

            return _viewModel;
        }

        private void ViewModel_CloseRequested(object sender, EventArgs e)
        {
            _window.Dispatcher.Invoke(() =>
            {
                if (!_closed)
                {
                    _window.Close();
                }
            });
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            _closed = true;
            _viewModel.CloseRequested -= ViewModel_CloseRequested;
            _window.Closed -= Window_Closed;
        }
    }

    /// <summary>The windows currently shown through WpfDialogHelper, to find a dialog's owner.</summary>
    internal static class OpenDialogWindows
    {
        private static readonly List<Window> Windows = new();

        public static void Add(Window window)
        {
            lock (Windows) Windows.Add(window);
        }

        public static void Remove(Window window)
        {
            lock (Windows) Windows.Remove(window);
        }

        /// <summary>
        /// The open window on the dialog's thread whose DataContext is the owner view model, or
        /// null. A window on another thread cannot be an owner.
        /// </summary>
        public static Window Find(ViewModelExt owner, Window dialog)
        {
            Window[] windows;
            lock (Windows) windows = Windows.ToArray();

            return windows.LastOrDefault(w => w != dialog
                                              && w.Dispatcher == dialog.Dispatcher
                                              && w.IsLoaded
                                              && ReferenceEquals(w.DataContext, owner));
        }
    }
}
