/*
 * Code-behind that only builds the control's XAML-defined content through InitializeComponent and
 * adds no behavior of its own.
 */
using System.Windows.Controls;
namespace CService.UI.WPF.Views
{
    /// <summary>
    /// Interaction logic for ScheduleSettingsProgramsView.xaml
    /// </summary>
    public partial class ScheduleSettingsProgramsView : UserControl
    {
        public ScheduleSettingsProgramsView()
        {
            InitializeComponent();
        }
    }
}
