using CService.Model;
using CService.Model.Converters;
using CService.Model.Rates;
using CService.Model.RW;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule.ScheduleItemSettings;
using Microsoft.Extensions.Configuration;
using RalvenorSetup.Model.Shared.Ini.AutoRenew;
using RalvenorSetup.Model.Shared.UIInteraction;
using RalvenorSetup.Model.Shared.UIInteraction.ForAuto;
using RalvenorSetup.Model.Shared.UIInteraction.MessagesHandler;

namespace CService.Tests;

public class ProgramsTests
{
    [Fact]
    public async Task ProgramListListsAvailableAndInstalledProgramsWithVersionsAndExclusions()
    {
        using var folder = new TestFolder();
        using var source = new UpdateSource(folder.Path);
        source.Publish("P1", "1.0");
        source.Publish("P1", "2.0");
        source.Publish("P2", "1.5");
        source.Install("p1", "1.0");
        source.Install("P3", "3.0");
        var settings = source.NewSettings();
        settings.ExcludedPrograms = "x,p2";
        var progress = new ProgressInteractionAuto();
        var lastProgress = -1;
        progress.OnApplyReportProgress += p => lastProgress = p;

        var list = new ProgramList(settings, false);
        await list.Load(UIInteractionClass.Auto, null, false, progress);

        string Row(ProgramItem m) => $"{m.Id} {m.Name} {m.InstalledVersion}/{m.LatestAvailableVersion} installed={m.IsInstalled} excluded={m.IsExcluded}";
        Assert.Equal(new[]
        {
            "P1 Программа P1 1.0/2.0 installed=True excluded=False",
            "P2 Программа P2 /1.5 installed=False excluded=True",
            "P3  3.0/ installed=True excluded=False"
        }, list.Select(Row));
        Assert.Equal(100, lastProgress);

        // Local only: the source's programs are still listed, but nothing else is taken from it.
        await list.Load(UIInteractionClass.Auto, null, true, null);
        Assert.Equal(new[] { "P1", "P2", "P3" }, list.Select(m => m.Id));
        Assert.All(list, m => Assert.True(m.ProgramLoadedFromLocalOnly && m.LatestAvailableVersion == string.Empty));
    }

    [Fact]
    public void RatesLoaderMainCopiesValAndCrsFilesOnlyWhereAsked()
    {
        using var folder = new TestFolder();
        var sourceRoot = Path.Combine(folder.Path, "source");
        foreach (var kind in new[] { "val", "crs" })
        {
            Directory.CreateDirectory(Path.Combine(sourceRoot, "rates", kind));
            File.WriteAllText(Path.Combine(sourceRoot, "rates", kind, kind + ".txt"), kind);
        }
        var rates = new ScheduleItemSettingsRates
        {
            DoSaveVal = true,
            RatesValDirectory = Path.Combine(folder.Path, "val"),
            RatesCRSDirectory = Path.Combine(folder.Path, "crs")
        };
        var autoRenew = new AutoRenewIniMemory { IsRenewModeLocal = true, LocalRootDir = sourceRoot, FtpServerAddr = "ftp.example" };

        var ui = UIInteractionClass.Auto;
        new RatesLoaderMain(rates, autoRenew, ui).Load();
        Assert.True(File.Exists(Path.Combine(folder.Path, "val", "val.txt")));
        Assert.False(Directory.Exists(Path.Combine(folder.Path, "crs")));
        Assert.DoesNotContain(ui.ResultMessagesHandler.Messages, m => m.ResultMessageType == ResultMessageType.Error);

        // The maker's server is not reachable; source Local still reads the local folder.
        (autoRenew.IsRenewModeLocal, rates.DoSaveVal, rates.DoSaveCRS) = (false, false, true);
        ui = UIInteractionClass.Auto;
        new RatesLoaderMain(rates, autoRenew, ui).Load();
        Assert.Equal(ResultMessageType.Error, ui.ResultMessagesHandler.Messages.Single().ResultMessageType);
        rates.RatesValSource = RatesValSourceEnum.Local;
        new RatesLoaderMain(rates, autoRenew, UIInteractionClass.Auto).Load();
        Assert.True(File.Exists(Path.Combine(folder.Path, "crs", "crs.txt")));
    }

    [Fact]
    public void DirectoryCleanerKeepsNewestVersionsOfGivenPrograms()
    {
        using var folder = new TestFolder();
        string Make(string root, string id, params string[] versions)
        {
            foreach (var version in versions) Directory.CreateDirectory(Path.Combine(folder.Path, root, id, version));
            return Path.Combine(folder.Path, root);
        }
        var renew = Make("renew", "P1", "1.0.2", "1.0.9", "1.0.10", "1.1");
        Make("renew", "P9", "1.0", "2.0");
        var distr = Make("distr", "P1", "1.0", "2.0");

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
        var shipped = File.ReadAllText(target);
        try
        {
            var list = new ScheduleListReaderDb(folder.DataSource).Read(new ScheduleListWriterDb(folder.DataSource));
            var item = TestFolder.NewItem("Old job");
            (item.JournalSettings.SmtpHost, item.JournalSettings.ReceiverMail) = ("smtp.example", "ops@example.com");
            item.DistrSettings.SaveFilesPath = "/distr";
            list.AddSafe(TestFolder.NewItem("Plain job"));
            list.AddSafe(item);

            var old = new Settings(new ConfigurationBuilder().Build());
            var converted = new SettingsConverterMain(old, list).TryConvertSafe(out var isConverted);
            Assert.True(isConverted);
            Assert.Equal(("1", "smtp.example", "ops@example.com", "/distr"),
                (converted.SettingsVersion, converted.JournalSettings.SmtpHost, converted.JournalSettings.ReceiverMail, converted.DistrSettings.SaveFilesPath));

            var saved = File.ReadAllText(target);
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
