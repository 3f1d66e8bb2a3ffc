// Stand-in for the maker's help service (Ralvenor.UI.Wpf): opens the help file with the shell.
using System.Threading.Tasks;
using Ralvenor.UI.Common.Abstractions;
using RalvenorSetup.Model.Shared.Helpers;

namespace Ralvenor.UI.Wpf
{
    public class HelpService : IHelpService
    {
        public Task ShowHelp(string helpFilePath)
        {
            CmdHelper.RunCmd(helpFilePath);
            return Task.CompletedTask;
        }
    }
}
