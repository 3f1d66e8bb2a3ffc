/*
 * Code-behind for the distribution settings dialog. On load it applies company resources and hands
 * the native window handle to its DistrSettingsEditViewModel. Escape asks the view model whether
 * it may close, and a left mouse press drags the window.
 */
using Ralvenor.UI.Common.ViewModels;
using Ralvenor.UI.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace CService.UI.WPF.Windows
{
    public partial class DistrSettingsEditWindow : Window
    {
        public DistrSettingsEditWindow()
        {
            InitializeComponent();

            Style = (Style)this.FindResource(typeof(Window));

            Loaded += DistrSettingsEditWindow_Loaded;

            PreviewKeyDown += ResizableWindow_OnPreviewKeyDown;
        }

        private void ResizableWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // When Alt is involved, WPF reports Key.System and puts the real key in SystemKey, so
            // both forms of Escape are caught.
            var key = (e.Key == Key.System ? e.SystemKey : e.Key);

            if (key == Key.Escape)
            {
                if (DataContext is ViewModelExt vm)
                {
                    // RequestClose is awaited off the UI thread and only a true answer closes the
                    // window. Close is sent back with Dispatcher.Invoke because the continuation
                    // runs on a pool thread.
                    Task.Run(async () =>
                    {
                        if (await vm.RequestClose())
                        {
                            Dispatcher.Invoke(new Action(() =>
                            {
                                Close();
                            }));
                        }
                    });
                }
            }
        }

        private void DistrSettingsEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.LoadCompanyResources();

            if (DataContext is CService.ViewModels.Window.DistrSettingsEditViewModel vm)
            {
                vm.SetWindowHandle(new WindowInteropHelper(this).Handle);
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
