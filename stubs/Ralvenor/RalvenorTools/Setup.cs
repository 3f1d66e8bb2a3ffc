// Stand-in for the maker's update engine (RalvenorTools), which here works on plain files: where
// the tools live and the per-program sub-folder of the distribution folder.
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorTools.Model.Shared;

namespace RalvenorTools.Model.Shared.Setup
{
    public static class RalvenorSetupSelector
    {
        /// <summary>The folder of the installed tools: the program folder.</summary>
        public static string GetDirectory() => IOHelperShared.GetCurrentDirectory();
    }
}

namespace RalvenorSetup.Model.Shared
{
    public static partial class CommonInfo
    {
        /// <summary>Sub-folder of a program under a save folder: the program id.</summary>
        public static string GetProgramSubDirectory(string programId, RenewIniList renewIni) => programId;
    }
}
