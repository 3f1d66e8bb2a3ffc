/*
 * Builds a user control from its markup through InitializeComponent; the code-behind holds no
 * logic beyond that call.
 */
using System.Windows.Controls;
namespace CService.UI.WPF.Views
{
    /// <summary>
    /// Interaction logic for ScheduleSettingsRatesView.xaml
    /// </summary>
    public partial class ScheduleSettingsRatesView : UserControl
    {
        public ScheduleSettingsRatesView()
        {
            InitializeComponent();
        }
    }
}
