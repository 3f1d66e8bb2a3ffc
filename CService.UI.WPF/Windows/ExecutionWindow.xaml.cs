/*
 * Code-behind for the execution dialog. Once loaded, it gives the ExecutionViewModel the native
 * handle and subscribes to its close request. A close started by the user is cancelled and turned
 * into a call to the view model's Exit on a worker thread. The real close follows when the view
 * model raises OnRequestClose. Two handlers open and close an image's ToolTip on mouse events.
 */
using CService.ViewModels.Window;
using Ralvenor.UI.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace CService.UI.WPF.Windows
{
    /// <summary>
    /// Interaction logic for ExecutionWindow.xaml
    /// </summary>
    public partial class ExecutionWindow : ResizableWindow
    {
        private bool _closeRequested = false;

        public ExecutionWindow()
        {
            InitializeComponent();

            Style = (Style)this.FindResource(typeof(Window));

            Loaded += ExecutionWindow_Loaded;
        }

        private void ExecutionWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as ExecutionViewModel;

            if (vm is not null)
            {
                vm.SetWindowHandle(new WindowInteropHelper(this).Handle);
                vm.OnRequestClose += (s, m) =>
                {
                    _closeRequested = true;
                    Dispatcher.Invoke(new Action(() =>
                    {
                        Close();
                    }));
                };
            }
        }

        private void ImageShowTooltip(object sender, MouseButtonEventArgs e)
        {
            var image = sender as Image;

            if (image is null)
            {
                return;
            }

            // Only a ToolTip object can be opened this way; with a plain text tooltip the handler
            // does nothing.
            if (image.ToolTip is not System.Windows.Controls.ToolTip toolTip)
            {
                return;
            }

            // An explicitly opened tooltip needs a target to position against, so the image
            // becomes the target; an existing target is kept.
            if (toolTip.PlacementTarget is null)
            {
                toolTip.PlacementTarget = image;
            }

            toolTip.IsOpen = true;
        }
        private void HideTooltip(object sender, MouseEventArgs e)
        {
            var image = sender as Image;

            if (image is null)
            {
                return;
            }

            if (image.ToolTip is not System.Windows.Controls.ToolTip toolTip)
            {
                return;
            }

            toolTip.IsOpen = false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!_closeRequested)
            {
                if (DataContext is ExecutionViewModel vm)
                {
                    // The window stays open until Exit leads the view model to raise
                    // OnRequestClose, which sets the flag and closes again. With no
                    // ExecutionViewModel, the close goes ahead.
                    e.Cancel = true;

                    Task.Run(() => vm.Exit(true));
                }
            }
        }
    }
}
