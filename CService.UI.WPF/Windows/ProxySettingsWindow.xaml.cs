/*
 * Code-behind for the proxy settings dialog. Company resources are applied on load, Escape closes
 * the window only if the view model's RequestClose returns true, and a left mouse press drags the
 * window. Unlike the other editors, it hands no window handle to its view model.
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
    public partial class ProxySettingsWindow : Window
    {
        public ProxySettingsWindow()
        {
            InitializeComponent();

            Style = (Style)this.FindResource(typeof(Window));

            PreviewKeyDown += ResizableWindow_OnPreviewKeyDown;


            Loaded += ((s, e) =>
            {
                this.LoadCompanyResources();
            });
        }

        private void ResizableWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape pressed with Alt arrives as Key.System with the key in SystemKey, hence this
            // mapping.
            var key = (e.Key == Key.System ? e.SystemKey : e.Key);

            if (key == Key.Escape)
            {
                if (DataContext is ViewModelExt vm)
                {
                    Task.Run(async () =>
                    {
                        if (await vm.RequestClose())
                        {
                            // The awaited continuation runs on a pool thread, so Close has to be
                            // sent back to the window's dispatcher.
                            Dispatcher.Invoke(new Action(() =>
                            {
                                Close();
                            }));
                        }
                    });
                }
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }
    }
}
