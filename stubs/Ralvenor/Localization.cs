// Stand-in for the maker's localizer (Ralvenor.Localization). It answers every lookup with the key
// itself: no localized texts ship.
using System.Reflection;

namespace Ralvenor.Localization
{
    public enum LocalizationLanguage { Rus, Eng }

    public class LocalizationLanguageInfo
    {
        public LocalizationLanguageInfo(LocalizationLanguage id) => Id = id;
        public LocalizationLanguage Id { get; }
        public string Name => Id.ToString();
    }

    /// <summary>Key names, used through nameof.</summary>
    public static class Global
    {
        public const string Error = nameof(Error);
        public const string Warning = nameof(Warning);
        public const string RenewType = nameof(RenewType);
    }

    public static class Errors
    {
        public const string HelpNotFound = nameof(HelpNotFound);
    }

    /// <summary>The assemblies holding the texts are not kept: there are no texts to look up in them.</summary>
    public class Localizer
    {
        public static Localizer Instance { get; } = new();

        public LocalizationLanguage? CurrentLang { get; private set; }

        public IEnumerable<LocalizationLanguageInfo> Languages { get; } =
            Enum.GetValues<LocalizationLanguage>().Select(l => new LocalizationLanguageInfo(l)).ToArray();

        public void AddAssemblies(params Assembly[] assemblies) { }

        public bool TryAddAssembly(string assemblyName, List<KeyValuePair<string, string>> redirects)
        {
            try
            {
                Assembly.Load(assemblyName);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void SelectLang(LocalizationLanguage lang) => CurrentLang = lang;

        public string GetValue(string assemblyName, string section, string key) => key;

        public string GetValue(Type ownerType, string key) => key;

        public string GetValue(object owner, string key) => key;
    }
}
