using CService.ViewModels.Entity;
using CService.ViewModels.Window;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace CService.UI.WPF.Views.Tabs
{
    /// <summary>
    /// Interaction logic for JournalView.xaml
    /// </summary>
    public partial class JournalView : UserControl
    {
        /// <summary>
        /// The handler is attached to Loaded, so it runs each time the view enters
        /// the visual tree.
        /// </summary>
        public JournalView()
        {
            InitializeComponent();
            Loaded += JournalView_Loaded;
        }

        /// <summary>
        /// Nothing has to be prepared on load: the view model reads and refreshes the entries itself.
        /// </summary>
        private void JournalView_Loaded(object sender, RoutedEventArgs e) { }

        private void DataGridCell_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }
    }
}
