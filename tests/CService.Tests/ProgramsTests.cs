/*
 * Tests DirectoryCleaner on version folders in a temporary folder, and SettingsConverterMain
 * against the test assembly's appsettings.json. The settings file is restored afterwards so other
 * tests see it unchanged.
 */
using CService.Model;
using CService.Model.Converters;
using CService.Model.RW;
using CService.Model.Shared;
using Microsoft.Extensions.Configuration;

namespace CService.Tests;

public class ProgramsTests
{
    [Fact]
    public void DirectoryCleanerKeepsNewestVersionsOfGivenPrograms()
    {
        using var folder = new TestFolder();
        // Creates one folder per version under root/id and returns the root path.
        string Make(string root, string id, params string[] versions)
        {
            foreach (var version in versions) Directory.CreateDirectory(Path.Combine(folder.Path, root, id, version));
            return Path.Combine(folder.Path, root);
        }
        var renew = Make("renew", "P1", "1.0.2", "1.0.9", "1.0.10", "1.1");
        Make("renew", "P9", "1.0", "2.0");
        var distr = Make("distr", "P1", "1.0", "2.0");

        // The renew root keeps the two newest P1 versions and the distr root keeps one. Versions
        // compare by number, so 1.0.10 ranks above 1.0.9 and 1.1 is newest. P9 is not in the list
        // given, so it is left alone.
        new DirectoryCleaner(distr, renew, 2, 1).CleanForPrograms([new ProgramItem { Id = "P1" }]);

        string[] Left(string root, string id) => Directory.GetDirectories(Path.Combine(root, id)).Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(new[] { "1.0.10", "1.1" }, Left(renew, "P1"));
        Assert.Equal(new[] { "2.0" }, Left(distr, "P1"));
        Assert.Equal(new[] { "1.0", "2.0" }, Left(renew, "P9"));
    }

    [Fact]
    public void TryConvertSafeConvertsOldSettingsOnceAndLeavesCurrentAlone()
    {
        using var folder = new TestFolder();
        var target = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The converter writes appsettings.json beside the test binaries, so its shipped text is
        // kept for the finally block.
        var shipped = File.ReadAllText(target);
        try
        {
            var list = new ScheduleListReaderDb(folder.DataSource).Read(new ScheduleListWriterDb(folder.DataSource));
            var item = TestFolder.NewItem("Old job");
            (item.JournalSettings.SmtpHost, item.JournalSettings.ReceiverMail) = ("smtp.example", "ops@example.com");
            item.DistrSettings.SaveFilesPath = "/distr";
            list.AddSafe(TestFolder.NewItem("Plain job"));
            list.AddSafe(item);

            // Settings built from an empty configuration are treated as old. The converter takes
            // the mail and distribution values from "Old job" and sets the version to "1".
            var old = new Settings(new ConfigurationBuilder().Build());
            var converted = new SettingsConverterMain(old, list).TryConvertSafe(out var isConverted);
            Assert.True(isConverted);
            Assert.Equal(("1", "smtp.example", "ops@example.com", "/distr"),
                (converted.SettingsVersion, converted.JournalSettings.SmtpHost, converted.JournalSettings.ReceiverMail, converted.DistrSettings.SaveFilesPath));

            var saved = File.ReadAllText(target);
            // Settings reloaded from the written file are current, so a second conversion changes
            // nothing and the file's text stays identical.
            var current = new Settings(new ConfigurationBuilder().AddJsonFile(target).Build());
            Assert.Equal("smtp.example", current.JournalSettings.SmtpHost);
            new SettingsConverterMain(current, list).TryConvertSafe(out isConverted);
            Assert.False(isConverted);
            Assert.Equal(saved, File.ReadAllText(target));
        }
        finally
        {
            File.WriteAllText(target, shipped);
        }
    }
}
