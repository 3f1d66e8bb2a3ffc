/*
 * Code-behind for the schedule editor. On load it applies company resources and passes the native
 * handle to its ScheduleEditViewModel. Escape runs the view model's RequestClose on a worker
 * thread and closes the window only when it answers true. A left mouse press drags the window.
 */
using CService.ViewModels.Window;
using Ralvenor.UI.Common.ViewModels;
using Ralvenor.UI.Wpf;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;

namespace CService.UI.WPF.Windows
{
    public partial class ScheduleEditWindow : Window
    {
        public ScheduleEditWindow()
        {
            InitializeComponent();

            Style = (Style)this.FindResource(typeof(Window));

            Loaded += ScheduleEditWindow_Loaded;

            PreviewKeyDown += ResizableWindow_OnPreviewKeyDown;
        }

        private void ResizableWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape pressed with Alt comes as Key.System with the actual key in SystemKey.
            var key = (e.Key == Key.System ? e.SystemKey : e.Key);

            if (key == Key.Escape)
            {
                if (DataContext is ViewModelExt vm)
                {
                    Task.Run(async () =>
                    {
                        // Only a true answer closes the window; Close is invoked on the dispatcher
                        // because this code runs on a pool thread.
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

        private void ScheduleEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.LoadCompanyResources();

            // The handle is available only after loading; a data context of another type gets
            // none.
            if (DataContext is ScheduleEditViewModel vm)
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
