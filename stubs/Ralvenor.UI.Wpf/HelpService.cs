// Stand-in for the maker's help service (Ralvenor.UI.Wpf): opens the help file with the shell.
using System.Diagnostics;
using System.Threading.Tasks;
using Ralvenor.UI.Common.Abstractions;

namespace Ralvenor.UI.Wpf
{
    public class HelpService : IHelpService
    {
        public Task ShowHelp(string helpFilePath)
        {
            Process.Start(new ProcessStartInfo(helpFilePath) { UseShellExecute = true })?.Dispose();
            return Task.CompletedTask;
        }
    }
}
