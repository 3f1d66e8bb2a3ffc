/*
 * Code-behind that only builds the control's XAML content through InitializeComponent, with no
 * logic of its own.
 */
using CService.ViewModels.Window;
using System.Windows.Controls;
namespace CService.UI.WPF.Views.Tabs
{
    /// <summary>
    /// Interaction logic for ServiceView.xaml
    /// </summary>
    public partial class ServiceView : UserControl
    {
        public ServiceView()
        {
            InitializeComponent();
        }
    }
}
