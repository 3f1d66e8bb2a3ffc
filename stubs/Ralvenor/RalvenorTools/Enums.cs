// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: the
// renew and install options, and the OS route (bitness) the starters are given.
namespace RalvenorTools.Model.Shared.Enums
{
    [Flags]
    public enum RenewOptionsEnum
    {
        None = 0,
        Backup = 1,
        UseOnlyLocalFiles = 2,
        DownloadOnly = 4,
        DisablePrompt = 8,
    }

    public enum InstallOptionsEnum { DownloadOnly, Force }
}

namespace RalvenorSetup.Model.Shared.Enums
{
    /// <summary>Which build of a program (32- or 64-bit) the tools work with.</summary>
    public enum OSRouteMode { Auto, X86, X64 }

    public static class OSRouteModeExtension
    {
        /// <summary>The route of the current process.</summary>
        public static OSRouteMode Current => Environment.Is64BitProcess ? OSRouteMode.X64 : OSRouteMode.X86;
    }
}
