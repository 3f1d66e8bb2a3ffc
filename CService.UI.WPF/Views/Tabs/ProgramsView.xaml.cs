/*
 * Code-behind for a user control with two mouse handlers that open and close an image's ToolTip by
 * hand. A button press on an image opens its tooltip, and the other mouse handler closes it. Both
 * return without effect when the sender is not an Image or its ToolTip is not a ToolTip object.
 */
using CService.ViewModels.Window;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace CService.UI.WPF.Views.Tabs
{
    /// <summary>
    /// Interaction logic for ProgramsView.xaml
    /// </summary>
    public partial class ProgramsView : UserControl
    {
        #region Contructor

        public ProgramsView()
        {
            InitializeComponent();
        }

        #endregion

        #region Events Methods

        private void ImageShowTooltip(object sender, MouseButtonEventArgs e)
        {
            Image image = sender as Image;


            if (image == null)
            {
                return;
            }

            ToolTip tooltip = image.ToolTip as ToolTip;

            if (tooltip == null)
            {
                return;
            }

            // Anchors the tooltip to the image only when no target is set yet, so a target
            // assigned elsewhere is kept.
            if (tooltip.PlacementTarget == null)
            {
                tooltip.PlacementTarget = image;
            }

            tooltip.IsOpen = true;
        }

        private void HideTooltip(object sender, MouseEventArgs e)
        {
            Image image = sender as Image;

            if (image == null)
            {
                return;
            }

            ToolTip tooltip = image.ToolTip as ToolTip;

            if (tooltip == null)
            {
                return;
            }

            tooltip.IsOpen = false;

        }

        #endregion
    }
}
