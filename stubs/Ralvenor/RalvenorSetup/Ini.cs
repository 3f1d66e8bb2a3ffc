// Stand-in for the maker's ini-file model (RalvenorSetup.Model.Shared.Ini): plain "[section]" /
// "key=value" files read and written as text.
using System.Text;

namespace RalvenorSetup.Model.Shared.Ini.Base
{
    public class IniFile
    {
        private readonly Encoding _encoding;
        private readonly Dictionary<string, Dictionary<string, string>> _sections = new(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path, Encoding encoding = null)
        {
            FilePath = path;
            _encoding = encoding ?? Encoding.UTF8;
        }

        public string FilePath { get; }

        public IEnumerable<string> Sections => _sections.Keys;

        public bool Exists() => !string.IsNullOrEmpty(FilePath) && File.Exists(FilePath);

        public void Read()
        {
            _sections.Clear();
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(FilePath, _encoding))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(';')) continue;
                if (line.StartsWith('[') && line.EndsWith(']'))
                {
                    current = Section(line[1..^1].Trim());
                    continue;
                }
                var eq = line.IndexOf('=');
                if (current != null && eq > 0) current[line[..eq].Trim()] = line[(eq + 1)..].Trim();
            }
        }

        public void Write()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath))!);
            var sb = new StringBuilder();
            foreach (var (name, keys) in _sections)
            {
                sb.Append('[').Append(name).AppendLine("]");
                foreach (var (key, value) in keys) sb.Append(key).Append('=').AppendLine(value);
            }
            File.WriteAllText(FilePath, sb.ToString(), _encoding);
        }

        public string GetValue(string section, string key)
            => _sections.TryGetValue(section, out var keys) && keys.TryGetValue(key, out var value) ? value : string.Empty;

        public void SetValue(string section, string key, string value) => Section(section)[key] = value ?? string.Empty;

        private Dictionary<string, string> Section(string name)
        {
            if (!_sections.TryGetValue(name, out var keys)) _sections[name] = keys = new(StringComparer.OrdinalIgnoreCase);
            return keys;
        }
    }
}

namespace RalvenorSetup.Model.Shared.Ini
{
    using RalvenorSetup.Model.Shared.Ini.Base;

    /// <summary>setup.ini of an installed program (section [Setup]); an empty directory gives an in-memory one.</summary>
    public class SetupIni : IniFile
    {
        private const string SectionName = "Setup";

        public SetupIni(string directory) : base(string.IsNullOrEmpty(directory) ? string.Empty : Path.Combine(directory, "setup.ini")) { }

        public string ProgramId { get => GetValue(SectionName, nameof(ProgramId)); set => SetValue(SectionName, nameof(ProgramId), value); }
        public string Version { get => GetValue(SectionName, nameof(Version)); set => SetValue(SectionName, nameof(Version), value); }
        public string Tmpl { get => GetValue(SectionName, nameof(Tmpl)); set => SetValue(SectionName, nameof(Tmpl), value); }
        public string ProgramName { get => GetValue(SectionName, nameof(ProgramName)); set => SetValue(SectionName, nameof(ProgramName), value); }
        public string ProgramNameEng { get => GetValue(SectionName, nameof(ProgramNameEng)); set => SetValue(SectionName, nameof(ProgramNameEng), value); }
        public string MainFile { get => GetValue(SectionName, nameof(MainFile)); set => SetValue(SectionName, nameof(MainFile), value); }
        public string MainFile64 => GetValue(SectionName, nameof(MainFile64));
        public string MainFileByPlatform => Environment.Is64BitProcess && !string.IsNullOrEmpty(MainFile64) ? MainFile64 : MainFile;
        public string ServiceName => GetValue(SectionName, nameof(ServiceName));
        public string ServiceDisplayName => GetValue(SectionName, nameof(ServiceDisplayName));
        public string ServiceStartupFileNamebyPlatform => GetValue(SectionName, "ServiceStartupFileName");
        public string ServiceStartupParams => GetValue(SectionName, nameof(ServiceStartupParams));
        public string ServiceKeyFiles => GetValue(SectionName, nameof(ServiceKeyFiles));
    }

    /// <summary>The installer's choices (InstCfg.ini), one section per product.</summary>
    public class InstCfgIni : IniFile
    {
        private readonly string _section;

        public InstCfgIni(string path, System.Text.Encoding encoding, string section) : base(path, encoding) => _section = section;

        public string ShortcutDesktop => GetValue(_section, nameof(ShortcutDesktop));
    }
}
