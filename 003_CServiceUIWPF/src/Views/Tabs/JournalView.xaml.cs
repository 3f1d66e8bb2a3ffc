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
        /// The handler is attached to Loaded, not Initialized, so it runs each time the view enters
        /// the visual tree.
        /// </summary>
        public JournalView()
        {
            InitializeComponent();
            Loaded += JournalView_Initialized;
        }

        /// <summary>
        /// Wired to Initialized in the XAML and to Loaded above, so it fits both handler types.
        /// Nothing has to be prepared: the view model loads and refreshes the entries itself.
        /// </summary>
        private void JournalView_Initialized(object sender, EventArgs e) { }

        private void DataGridCell_MouseDoubleClick(object sender, MouseButtonEventArgs e) { }
    }
}
