/*
 * Resizable window that applies the application's implicit Window style and, once loaded, hands
 * its native window handle to a SelectProgramsViewModel data context.
 */
using CService.ViewModels.Window;
using Ralvenor.UI.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
namespace CService.UI.WPF.Windows
{
    /// <summary>
    /// Interaction logic for SelectProgramsWindow.xaml
    /// </summary>
    public partial class SelectProgramsWindow : ResizableWindow
    {
        public SelectProgramsWindow()
        {
            InitializeComponent();
            // Implicit styles are keyed by exact type, so a derived window has to look up the
            // Window style explicitly.
            Style = (Style)FindResource(typeof(Window));

            Loaded += SelectProgramsWindow_Loaded;
        }

        /// <summary>
        /// Any other DataContext type is skipped, and the handle is not passed on.
        /// </summary>
        private void SelectProgramsWindow_Loaded(object sender, RoutedEventArgs e)
        {
            SelectProgramsViewModel vm = DataContext as SelectProgramsViewModel;

            if (vm != null)
            {
                vm.SetWindowHandle(new WindowInteropHelper(this).Handle);
            }
        }
    }
}
