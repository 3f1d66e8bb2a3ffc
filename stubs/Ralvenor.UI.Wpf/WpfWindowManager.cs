// Stand-in for the maker's WPF window manager of the update tools (RalvenorTools.UI.Wpf): the
// stand-in tools open no windows of their own, so the owner handle is not needed.
using System;
using RalvenorSetup.Model.Shared;

namespace RalvenorTools.UI.Wpf
{
    public class WpfWindowManager : IWindowManager
    {
        public void SetApplicationHandler(IntPtr hwnd) { }
    }
}
