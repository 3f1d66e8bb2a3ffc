// Stand-in for the maker's helper library (RalvenorSetup.Model.Shared.Helpers): paths and files,
// processes, version numbers, mail and the language choice do the real work; the Windows-only
// helpers (services, registry autostart) keep their state in small files in the program folder,
// since this machine has no Windows.
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Text.Json;
using Ralvenor.Localization;

namespace RalvenorSetup.Model.Shared.Helpers
{
    public static class IOHelperShared
    {
        public static string GetCurrentDirectory() => AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);

        public static string GetDesktopDirectory() => Folder(Environment.SpecialFolder.DesktopDirectory, "Desktop");

        public static string GetCommonProgramsDirectory() => Folder(Environment.SpecialFolder.CommonPrograms, "Programs");

        public static string GetSetupTempDirectory() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RalvenorSetup")).FullName;

        public static string GetCurrentProcessFileName() => Environment.ProcessPath;

        public static bool IsNetworkPath(string path) => path != null && (path.StartsWith(@"\\") || path.StartsWith("//"));

        public static void DeleteFile(string path)
        {
            if (File.Exists(path)) File.Delete(path);
        }

        public static void CopyFile(string source, string destination)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
            File.Copy(source, destination, true);
        }

        public static bool IsValidPath(this string path)
            => !string.IsNullOrWhiteSpace(path) && path.IndexOfAny(Path.GetInvalidPathChars()) < 0 && Path.IsPathRooted(path);

        private static string Folder(Environment.SpecialFolder folder, string fallback)
        {
            var path = Environment.GetFolderPath(folder);
            return string.IsNullOrEmpty(path) ? Path.Combine(GetCurrentDirectory(), fallback) : path;
        }
    }

    public static class VersionMaskHelper
    {
        /// <summary>"2.5.13" gives 2.005013: each part counts a thousandth of the one before.</summary>
        public static double VersionToDouble(string version)
        {
            double result = 0, scale = 1;
            foreach (var part in (version ?? string.Empty).Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                result += (double.TryParse(part, out var n) ? n : 0) * scale;
                scale /= 1000;
            }
            return result;
        }
    }

    public static class CmdHelper
    {
        public static string IncludeQuotes(string path, bool include) => include && !path.StartsWith('"') ? $"\"{path}\"" : path;

        /// <summary>Starts a file, folder or address through the shell; a failure is only logged.</summary>
        public static void RunCmd(string fileName, string arguments = "", bool waitForExit = false, bool hidden = false, bool useShell = true)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(fileName.Trim('"'), arguments ?? string.Empty)
                {
                    UseShellExecute = useShell,
                    CreateNoWindow = hidden,
                });
                if (waitForExit) process?.WaitForExit();
            }
            catch (Exception e)
            {
                NLog.LogManager.GetCurrentClassLogger().Error(e, "RunCmd {0}", fileName);
            }
        }
    }

    public class SmtpConnectionSettings
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool EnableSsl { get; set; }
    }

    public static class EmailHelper
    {
        /// <summary>Sends through System.Net.Mail; a port of -1 (not set) means 25.</summary>
        public static void SendMail(SmtpConnectionSettings smtp, string receiver, string sender, string subject, string body, string[] attachments, bool isHtml)
        {
            using var client = new SmtpClient(smtp.Host, smtp.Port < 0 ? 25 : smtp.Port) { EnableSsl = smtp.EnableSsl };
            if (!string.IsNullOrEmpty(smtp.UserName)) client.Credentials = new NetworkCredential(smtp.UserName, smtp.Password);
            using var message = new MailMessage(sender, receiver, subject, body) { IsBodyHtml = isHtml };
            foreach (var file in attachments ?? Array.Empty<string>()) message.Attachments.Add(new Attachment(file));
            client.Send(message);
        }
    }

    /// <summary>Keeps the chosen language in lang.txt in the program folder.</summary>
    public static class LanguageSelectorHelper
    {
        private static string FileName => Path.Combine(IOHelperShared.GetCurrentDirectory(), "lang.txt");

        public static void SelectLanguage(bool askUser = true)
        {
            var lang = File.Exists(FileName) && Enum.TryParse<LocalizationLanguage>(File.ReadAllText(FileName).Trim(), out var saved) ? saved : LocalizationLanguage.Rus;
            Localizer.Instance.SelectLang(lang);
        }

        public static void SaveSelectedLanguage(LocalizationLanguage lang) => File.WriteAllText(FileName, lang.ToString());
    }

    /// <summary>Windows services stand-in: each service's state lives in services.json in the program folder.</summary>
    public static class WinServiceHelper
    {
        public class ServiceState
        {
            public string DisplayName { get; set; }
            public string CommandLine { get; set; }
            public bool Running { get; set; }
        }

        private static readonly JsonFileStore<ServiceState> Services = new("services.json");

        public static void InstallAndStart(string serviceName, string displayName, string commandLine)
            => Services.Update(s => s[serviceName] = new ServiceState { DisplayName = displayName, CommandLine = commandLine, Running = true });

        public static void StopService(string serviceName) => Services.Update(s =>
        {
            if (s.TryGetValue(serviceName, out var state)) state.Running = false;
        });

        /// <summary>The service's state, or null when it is not installed.</summary>
        public static ServiceState GetService(string serviceName) => Services.Read().GetValueOrDefault(serviceName);
    }

    /// <summary>Registry autostart stand-in: the user's and the machine's entries live in autostart.json in the program folder.</summary>
    public static class RegistryHelper
    {
        private const string User = "HKCU", Machine = "HKLM";
        private static readonly JsonFileStore<string> Entries = new("autostart.json");

        public static bool CheckStartup(string name) => Entries.Read().ContainsKey($"{User}\\{name}");

        public static bool CheckStartupLM(string name) => Entries.Read().ContainsKey($"{Machine}\\{name}");

        public static bool AddStartup(string name, string commandLine)
        {
            Entries.Update(e => e[$"{User}\\{name}"] = commandLine);
            return true;
        }

        public static void RemoveStartup(string name) => Entries.Update(e => e.Remove($"{User}\\{name}"));

        public static void RemoveStartupLM(string name) => Entries.Update(e => e.Remove($"{Machine}\\{name}"));
    }

    /// <summary>A dictionary kept as JSON in a file of the program folder, read and changed under one lock.</summary>
    internal sealed class JsonFileStore<T>(string fileName)
    {
        private readonly object _sync = new();

        private string FileName => Path.Combine(IOHelperShared.GetCurrentDirectory(), fileName);

        public Dictionary<string, T> Read()
        {
            lock (_sync) return File.Exists(FileName) ? JsonSerializer.Deserialize<Dictionary<string, T>>(File.ReadAllText(FileName)) : new();
        }

        public void Update(Action<Dictionary<string, T>> change)
        {
            lock (_sync)
            {
                var entries = Read();
                change(entries);
                File.WriteAllText(FileName, JsonSerializer.Serialize(entries));
            }
        }
    }

    public static class RolesHelper
    {
        /// <summary>True for root or a Windows administrator.</summary>
        public static bool IsUserAdmin() => OperatingSystem.IsWindows()
            ? new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)
            : Environment.UserName == "root";
    }
}
