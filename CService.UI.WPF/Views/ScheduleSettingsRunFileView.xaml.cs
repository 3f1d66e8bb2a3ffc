/*
 * Constructs a user control whose content comes entirely from its XAML markup; the code-behind
 * does nothing but call InitializeComponent once.
 */
using System.Windows;
using System.Windows.Controls;
namespace CService.UI.WPF.Views
{
    /// <summary>
    /// Interaction logic for ScheduleSettingsRunFileView.xaml
    /// </summary>
    public partial class ScheduleSettingsRunFileView : UserControl
    {
        #region Constructor

        public ScheduleSettingsRunFileView()
        {
            InitializeComponent();
        }

        #endregion
    }
}
