// Stand-in for the maker's shared setup model (RalvenorSetup.Model.Shared): product constants,
// the tools window manager, journal rows, auto-renew source settings, version pairs and the
// check-version error types.
using Ralvenor.Localization;

namespace RalvenorSetup.Model.Shared
{
    public static partial class CommonInfo
    {
        private static bool IsEng => Localizer.Instance.CurrentLang == LocalizationLanguage.Eng;

        public static string RalvenorCServiceDisplayNameByLang => IsEng ? "QUADEVAN-Service" : "QUADEVAN-Сервис";
        public static string CompanyNameShortByLang => "QUADEVAN";
        public static string CompanyNameByLang => IsEng ? "QUADEVAN company" : "Компания QUADEVAN";
        public static string SetupExeFileName => "setup.exe";

        /// <summary>Names of the maker's assemblies; the stand-ins live in two of them.</summary>
        public static class VendorAssemblyNames
        {
            public const string Ralvenor_UI_Wpf = "Ralvenor.UI.Wpf";
            public const string Ralvenor_Exceptions = "Ralvenor";
            public const string Ralvenor_ComTlsClient = "Ralvenor";
            public const string RalvenorSetup_Model_Shared = "Ralvenor";
            public const string RalvenorTools_Model = "Ralvenor";
            public const string RalvenorTools_Model_Shared = "Ralvenor";
            public const string RalvenorTools_ViewModel = "Ralvenor.UI.Wpf";
            public const string RalvenorTools_UI_Wpf = "Ralvenor.UI.Wpf";
        }
    }

    /// <summary>Owner window for the tools' dialogs.</summary>
    public interface IWindowManager
    {
        void SetApplicationHandler(IntPtr hwnd);
    }

    /// <summary>Window manager with no windows, for runs without a UI.</summary>
    public class FakeWindowManagerRalvenorTools : IWindowManager
    {
        public void SetApplicationHandler(IntPtr hwnd) { }
    }
}

namespace RalvenorSetup.Model.Shared.LogJournals
{
    public enum LogJournalStatusEnum { Info, Warning, Error }

    public class LogJournalItem
    {
        public long Id { get; set; }
        public DateTime Dated { get; set; }
        public string ProgramId { get; set; }
        public string Program { get; set; }
        public string Message { get; set; }
        public LogJournalStatusEnum Status { get; set; }
        public string Comment { get; set; }
        public string Tag { get; set; }
    }
}

namespace RalvenorSetup.Model.Shared.LogJournals.Containers
{
    using RalvenorSetup.Model.Shared.LogJournals;

    public interface ILogJournalContainerDb
    {
        event Action JournalChanged;
        void Add(LogJournalItem item);
        void Save();
        IEnumerable<LogJournalItem> Read(DateTime? from, DateTime? to);
    }
}

namespace RalvenorSetup.Model.Shared.Ini.AutoRenew
{
    /// <summary>Where renew files come from: a local folder or the maker's server.</summary>
    public interface IAutoRenewIni
    {
        bool IsRenewModeLocal { get; set; }
        string FtpServerAddr { get; set; }
        string LocalRootDir { get; set; }
        string SaveRenewFilesPath { get; set; }
    }

    public class AutoRenewIniMemory : IAutoRenewIni
    {
        public bool IsRenewModeLocal { get; set; }
        public string FtpServerAddr { get; set; } = string.Empty;
        public string LocalRootDir { get; set; } = string.Empty;
        public string SaveRenewFilesPath { get; set; } = string.Empty;

        public AutoRenewIniMemory Clone() => (AutoRenewIniMemory)MemberwiseClone();
    }
}

namespace RalvenorSetup.Model.Shared.VersionsStuff
{
    public class VersionInfo
    {
        public VersionInfo(string version) => Version = version;
        public string Version { get; }
    }

    /// <summary>One renew step, from one version to the next.</summary>
    public class RenewFileVersionPair
    {
        public RenewFileVersionPair(string from, string to)
        {
            VersionFrom = new VersionInfo(from);
            VersionTo = new VersionInfo(to);
        }

        public VersionInfo VersionFrom { get; }
        public VersionInfo VersionTo { get; }
    }
}

namespace RalvenorSetup.CheckVersion.ErrorResults
{
    public abstract class CheckVerError
    {
        public abstract string GetMessage();
    }

    public class CheckVerErrorUserCancelled : CheckVerError
    {
        public override string GetMessage() => "Cancelled by user.";
    }
}
