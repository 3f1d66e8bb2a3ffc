// Stand-ins for the maker's Windows host pieces: the tools wrapper (splash, about box, news,
// support request, auto-renew check), the installer's shortcut and service setup, the shell-link
// API and the event log. This machine has no Windows: each one logs what it was asked, except
// that shortcuts are small text files holding their target and the service is set up through
// WinServiceHelper.
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Enums;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace RalvenorSetup.Model.Shared.Enums
{
    [Flags]
    public enum RunMode { None = 0, Install = 1, CreateShortcut = 2 }

    [Flags]
    public enum MainFileShortcutLevel { None = 0, ShortcutMode3 = 1, ShortcutDesktop = 2 }
}

namespace RalvenorSetup.Model.Shared.RalvenorToolsWrappers
{
    public interface IRalvenorToolsWrapper
    {
        void SplashShow(string programName, int timeoutMs, bool topMost);
        void SplashProgressSync(int percent);
        void SplashStatus(string text);
        void SplashHide();
        void SetApplicationHandle(IntPtr hwnd);
        void AutoRenewEx(string programDirectory, int flags);
        void NewsShow(string rtfPath, string title, bool modal);
        void AboutBox(string programName, string version, string copyrightYears, string site, string mail, int flags);
        void SupportRequest(string programDirectory, string subject, int flags);
    }

    public class RalvenorToolsWrapper : IRalvenorToolsWrapper
    {
        private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IWindowManager _windowManager;

        public RalvenorToolsWrapper(IWindowManager windowManager) => _windowManager = windowManager;

        public void ToolsStartup() => _logger.Info("Tools startup");
        public void ToolsShutdown() => _logger.Info("Tools shutdown");
        public void AuditProgramStart() => _logger.Info("Program start");
        public void AuditProgramEnd() => _logger.Info("Program end");

        public Task SplashShowAsync(string programName, int timeoutMs)
        {
            SplashShow(programName, timeoutMs, false);
            return Task.CompletedTask;
        }

        public void SplashShow(string programName, int timeoutMs, bool topMost) => _logger.Info("Splash: {0}", programName);
        public void SplashProgressSync(int percent) => _logger.Debug("Splash progress {0}", percent);
        public void SplashStatus(string text) => _logger.Info("Splash status: {0}", text);
        public void SplashHide() => _logger.Info("Splash hidden");

        public void SetApplicationHandle(IntPtr hwnd) => _windowManager.SetApplicationHandler(hwnd);

        public void AutoRenewEx(string programDirectory, int flags) => _logger.Info("Auto-renew check for {0}", programDirectory);
        public void NewsShow(string rtfPath, string title, bool modal) => _logger.Info("News: {0}", rtfPath);
        public void AboutBox(string programName, string version, string copyrightYears, string site, string mail, int flags) => _logger.Info("About: {0} {1}", programName, copyrightYears);
        public void SupportRequest(string programDirectory, string subject, int flags) => _logger.Info("Support request from {0}", programDirectory);
    }
}

namespace RalvenorSetup.Impl
{
    public class Setup
    {
        private readonly MainFileShortcutLevel _shortcutLevel;

        public Setup(RunMode mode, MainFileShortcutLevel shortcutLevel, bool silent, bool forAllUsers, bool noRestart, UIInteractionClass ui)
            => _shortcutLevel = shortcutLevel;

        /// <summary>One shortcut per existing executable in the programs menu, and on the desktop when asked.</summary>
        public void CreateShortcuts(string sourceDir, string targetDir, bool overwrite, bool onlyExisting, string group, string[] exeFileNames)
        {
            foreach (var exe in exeFileNames)
            {
                var target = Path.Combine(targetDir, exe);
                if (onlyExisting && !File.Exists(Path.Combine(sourceDir, exe))) continue;
                var name = Path.GetFileNameWithoutExtension(exe) + ".lnk";
                Distrib.Model.Common.Win.ShApi.CreateShortCut(target, string.Empty, name, Path.Combine(IOHelperShared.GetCommonProgramsDirectory(), group, name), string.Empty);
                if (_shortcutLevel.HasFlag(MainFileShortcutLevel.ShortcutDesktop))
                    Distrib.Model.Common.Win.ShApi.CreateShortCut(target, string.Empty, name, Path.Combine(IOHelperShared.GetDesktopDirectory(), name), string.Empty);
            }
        }
    }
}

namespace RalvenorSetup.Installers
{
    public class ServiceInstaller
    {
        private readonly string _directory, _serviceName, _displayName, _startupFileName, _startupParams;

        public ServiceInstaller(string directory, string serviceName, string displayName, string startupFileName, string startupParams, string keyFiles)
        {
            (_directory, _serviceName, _displayName, _startupFileName, _startupParams) = (directory, serviceName, displayName, startupFileName, startupParams);
        }

        /// <summary>Installs the service when needed and starts it.</summary>
        public void StartService(bool wait)
            => WinServiceHelper.InstallAndStart(_serviceName, _displayName, $"{CmdHelper.IncludeQuotes(Path.Combine(_directory, _startupFileName), true)} {_startupParams}".Trim());
    }
}

namespace Distrib.Model.Common.Win
{
    /// <summary>Shell links as text files: the first line is the target, the second the arguments.</summary>
    public static class ShApi
    {
        public static string ResolveShortcut(string lnkPath) => File.ReadLines(lnkPath).FirstOrDefault() ?? string.Empty;

        public static void CreateShortCut(string targetPath, string arguments, string description, string lnkPath, string iconPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(lnkPath))!);
            File.WriteAllLines(lnkPath, new[] { targetPath, arguments ?? string.Empty });
        }
    }
}

namespace System.Diagnostics
{
    /// <summary>
    /// In .NET, System.Diagnostics.EventLogEntryType also has SuccessAudit (8) and FailureAudit
    /// (16). This stub defines only Error, Warning and Information, with the same values as .NET.
    /// </summary>
    public enum EventLogEntryType { Error = 1, Warning = 2, Information = 4 }

    /// <summary>Event-log stand-in: the entry goes to the log.</summary>
    public static class EventLog
    {
        /// <summary>
        /// In .NET, EventLog.WriteEntry writes to the Windows event log and stores the eventID and
        /// category with the entry. This stub ignores both and sends "source: message" to an NLog
        /// logger named EventLog. Error becomes Error, Warning becomes Warn, and any other type
        /// becomes Info.
        /// </summary>
        public static void WriteEntry(string source, string message, EventLogEntryType type, int eventID, short category)
            => NLog.LogManager.GetLogger("EventLog").Log(type == EventLogEntryType.Error ? NLog.LogLevel.Error : type == EventLogEntryType.Warning ? NLog.LogLevel.Warn : NLog.LogLevel.Info,
                "{0}: {1}", source, message);
    }
}
