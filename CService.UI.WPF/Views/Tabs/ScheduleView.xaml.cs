/*
 * Code-behind for a schedule grid: double-clicking a row takes the row's ScheduleItemViewModel
 * from its DataContext and calls its Edit method.
 */
using CService.ViewModels.Entity;
using CService.ViewModels.Window;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
namespace CService.UI.WPF.Views.Tabs
{
    /// <summary>
    /// Interaction logic for ScheduleView.xaml
    /// </summary>
    public partial class ScheduleView : UserControl
    {
        public ScheduleView()
        {
            InitializeComponent();
        }

        private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Precondition: the handler is attached to DataGridRow instances whose DataContext is
            // a ScheduleItemViewModel.
            ScheduleItemViewModel viewModel = (sender as DataGridRow).DataContext as ScheduleItemViewModel;
            viewModel.Edit();
        }
    }
}
