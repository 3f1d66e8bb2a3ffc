// Stand-in for the maker's view of RenewSettingsInternetViewModel (Ralvenor.UI.Wpf): everything is
// bound in the XAML.
using System.Windows.Controls;

namespace Ralvenor.UI.Wpf.Views
{
    public partial class RenewSettingsInternetView : UserControl
    {
        public RenewSettingsInternetView()
        {
            InitializeComponent();
        }
    }
}
