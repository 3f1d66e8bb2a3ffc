// Stand-in for the maker's ResizableWindow (Ralvenor.UI.Wpf): a window that is resized from
// handle elements on its edges and corners and dragged by its header. The handles are wired in
// XAML to the OnSize* handlers (MouseDown) and the header to OnMouseLeftButtonDown.
using System;
using System.Windows;
using System.Windows.Input;
using Ralvenor.UI.Wpf.Themes;

namespace Ralvenor.UI.Wpf
{
    public class ResizableWindow : Window
    {
        [Flags]
        private enum Edge { None = 0, West = 1, East = 2, North = 4, South = 8 }

        private const double MinimumSize = 50;

        private Edge _edge;

        public ResizableWindow()
        {
            // The derived windows look up the Window style in their constructors, before they
            // load any resources of their own.
            CompanyResources.EnsureApplicationResources();

            // Local values, so the dialog setters of the Window style do not apply here.
            ResizeMode = ResizeMode.CanResize;
            SizeToContent = SizeToContent.Manual;
        }

        protected void OnSizeNorth(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.North);

        protected void OnSizeSouth(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.South);

        protected void OnSizeWest(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.West);

        protected void OnSizeEast(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.East);

        protected void OnSizeNorthWest(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.North | Edge.West);

        protected void OnSizeSouthEast(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.South | Edge.East);

        protected void OnSizeNorthEast(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.North | Edge.East);

        protected void OnSizeSouthWest(object sender, MouseButtonEventArgs e) => BeginResize(sender, e, Edge.South | Edge.West);

        /// <summary>Header drag: moves the window while the left button is held.</summary>
        protected void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        /// <summary>
        /// Captures the mouse on the handle; until the left button is released, each move sets the
        /// window's edges on that side to the pointer.
        /// </summary>
        private void BeginResize(object sender, MouseButtonEventArgs e, Edge edge)
        {
            if (e.ChangedButton != MouseButton.Left || WindowState != WindowState.Normal || sender is not UIElement handle)
            {
                return;
            }

            _edge = edge;
            Width = ActualWidth;
            Height = ActualHeight;
            handle.MouseMove += Handle_MouseMove;
            handle.MouseLeftButtonUp += Handle_MouseLeftButtonUp;
            handle.LostMouseCapture += Handle_LostMouseCapture;
            handle.CaptureMouse();
            e.Handled = true;
        }

        private void Handle_MouseMove(object sender, MouseEventArgs e)
        {
            if (_edge == Edge.None)
            {
                return;
            }

            // The pointer relative to the window's top-left corner, in device-independent units.
            var p = e.GetPosition(this);

            if (_edge.HasFlag(Edge.East))
            {
                Width = Math.Max(Math.Max(MinWidth, MinimumSize), p.X);
            }
            if (_edge.HasFlag(Edge.South))
            {
                Height = Math.Max(Math.Max(MinHeight, MinimumSize), p.Y);
            }
            if (_edge.HasFlag(Edge.West))
            {
                var width = Width - p.X;
                if (width >= Math.Max(MinWidth, MinimumSize))
                {
                    Left += p.X;
                    Width = width;
                }
            }
            if (_edge.HasFlag(Edge.North))
            {
                var height = Height - p.Y;
                if (height >= Math.Max(MinHeight, MinimumSize))
                {
                    Top += p.Y;
                    Height = height;
                }
            }
        }

        private void Handle_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            ((UIElement)sender).ReleaseMouseCapture();
        }

        private void Handle_LostMouseCapture(object sender, MouseEventArgs e)
        {
            var handle = (UIElement)sender;
            handle.MouseMove -= Handle_MouseMove;
            handle.MouseLeftButtonUp -= Handle_MouseLeftButtonUp;
            handle.LostMouseCapture -= Handle_LostMouseCapture;
            _edge = Edge.None;
        }
    }
}
