using CService.Model.Shared;
using Microsoft.Extensions.Configuration;
using RalvenorSetup.Model.Shared.Helpers;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorSetup.Model.Shared.Ini.Base;

namespace CService.Tests;

/// <summary>
/// An update source folder (versions.ini and &lt;id&gt;/&lt;version&gt;/ files), install folders under the
/// same root and renew.ini in the program folder (the test bin folder), which Dispose deletes.
/// </summary>
public sealed class UpdateSource : IDisposable
{
    private readonly IniFile _versionsIni;
    private readonly IniFile _renewIni = new(RenewIniPath);

    public UpdateSource(string root)
    {
        Root = root;
        _versionsIni = new IniFile(Path.Combine(Source, "versions.ini"));
    }

    public static string RenewIniPath => Path.Combine(IOHelperShared.GetCurrentDirectory(), "renew.ini");

    public string Root { get; }
    public string Source => Path.Combine(Root, "source");

    /// <summary>Settings whose update source is this folder.</summary>
    public Settings NewSettings()
    {
        var settings = new Settings(new ConfigurationBuilder().Build());
        settings.AutoRenew.IsRenewModeLocal = true;
        settings.AutoRenew.LocalRootDir = Source;
        return settings;
    }

    /// <summary>Puts the version's files in the source; the last version published is the latest.</summary>
    public void Publish(string id, string version)
    {
        WriteFiles(Path.Combine(Source, id, version), id, version);
        _versionsIni.SetValue(id, "NameRu", "Программа " + id);
        _versionsIni.SetValue(id, "NameEn", "Program " + id);
        _versionsIni.SetValue(id, "Version", version);
        _versionsIni.Write();
    }

    /// <summary>Installs the version's files with setup.ini and lists the folder in renew.ini under id as given.</summary>
    public string Install(string id, string version)
    {
        var path = Path.Combine(Root, "install", id);
        WriteFiles(path, id, version);
        var setupIni = new SetupIni(path) { ProgramId = id, Version = version, MainFile = "main.exe" };
        setupIni.Write();
        _renewIni.SetValue(id, "Path", path);
        _renewIni.Write();
        return path;
    }

    public void Dispose() => File.Delete(RenewIniPath);

    private static void WriteFiles(string folder, string id, string version)
    {
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "main.exe"), $"{id} {version}");
        File.WriteAllText(Path.Combine(folder, "data", "lib.dll"), $"{id} {version} lib");
    }
}
