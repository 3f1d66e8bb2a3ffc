// Stand-in for the maker's WPF window manager of the update tools (RalvenorTools.UI.Wpf): keeps
// the handle of the window that owns the tools' windows.
using System;
using RalvenorSetup.Model.Shared;

namespace RalvenorTools.UI.Wpf
{
    public class WpfWindowManager : IWindowManager
    {
        /// <summary>The owner window handle last given by SetApplicationHandler.</summary>
        public IntPtr Handle { get; private set; }

        public void SetApplicationHandler(IntPtr hwnd) => Handle = hwnd;
    }
}
