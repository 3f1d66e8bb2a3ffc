/*
 * Tests run ScheduleMainRunner and ScheduleListTimer directly, without the UI, on an UpdateSource
 * inside a TestFolder. They check the files changed, the journal rows, the mail sent to a local
 * SMTP listener and the run rows the timers write. Runner builds each runner with a new Run for
 * the item, a fake window manager, and suppliers of the given settings and program list.
 * ReceiveOneMail plays just enough of the server side of SMTP to capture one message.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using CService.Model;
using CService.Model.LogJournal;
using CService.Model.RW;
using CService.Model.Schedule.Runners;
using CService.Model.Schedule.Timers;
using CService.Model.ServiceMonitor;
using CService.Model.Shared;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;
using Ralvenor.ComTlsClient;
using RalvenorSetup.Model.Shared;
using RalvenorSetup.Model.Shared.Ini;
using RalvenorSetup.Model.Shared.LogJournals;
using RalvenorSetup.Model.Shared.UIInteraction;

namespace CService.Tests;

public class ScheduleRunTests
{
    [Fact]
    public async Task RenewJobRenewsSelectedInstalledProgramSkipsExcludedOneAndJournalsBoth()
    {
        using var folder = new TestFolder();
        using var source = new UpdateSource(folder.Path);
        foreach (var id in new[] { "P1", "P2" })
        {
            source.Publish(id, "1.0");
            source.Publish(id, "2.0");
        }
        var p1 = source.Install("P1", "1.0");
        var p2 = source.Install("P2", "1.0");
        var settings = source.NewSettings();
        // P2 is excluded in the global settings, so the job skips it even though it lists P2.
        settings.ExcludedPrograms = "P2";
        var programs = new ProgramList(settings, true);
        await programs.Load(UIInteractionClass.Auto, null, false, null);
        // The job lists "p1" in lower case and still renews P1.
        var item = TestFolder.NewItem("Renew", "p1", "P2");
        // The job gets its own copy of the AutoRenew source settings.
        item.SettingsPrograms.SourceInfo = settings.AutoRenew.Clone();
        var ui = UIInteractionClass.Auto;

        var journal = new LogJournalContainerDb(false);
        Runner(ui, item, journal, settings, programs).Run();

        Assert.Equal(("2.0", "P1 2.0"), (ReadSetupIni(p1).Version, File.ReadAllText(Path.Combine(p1, "main.exe"))));
        Assert.Equal("1.0", ReadSetupIni(p2).Version);
        var rows = journal.Read(null, null).Select(m => $"{m.ProgramId} {m.Status} {m.Comment}: {m.Message}").ToArray();
        Assert.Equal(new[] { "P1 Info Renew: P1: renewed from 1.0 to 2.0.", "P2 Info Skip: Excluded, skipped." }, rows);
        // The UI collects one result message per program: the renew and the skip.
        Assert.Equal(2, ui.ResultMessagesHandler.Messages.Count());
    }

    [Fact]
    public void RatesJobCopiesRatesAndRunFileJobStartsFile()
    {
        using var folder = new TestFolder();
        var settings = new UpdateSource(folder.Path).NewSettings();
        Directory.CreateDirectory(Path.Combine(folder.Path, "source", "rates", "val"));
        File.WriteAllText(Path.Combine(folder.Path, "source", "rates", "val", "usd.txt"), "1");
        var rates = TestFolder.NewItem("Rates");
        rates.ScheduleType = ScheduleItemTypeEnum.RatesRalvenor;
        (rates.SettingsRates.DoSaveVal, rates.SettingsRates.RatesValDirectory) = (true, Path.Combine(folder.Path, "val"));
        // The run-file job writes "done" to this file through the platform's shell, cmd.exe on
        // Windows and /bin/sh elsewhere.
        var output = Path.Combine(folder.Path, "out.txt");
        var runFile = TestFolder.NewItem("Run file");
        runFile.ScheduleType = ScheduleItemTypeEnum.Run;
        (runFile.SettingsRunFile.FileName, runFile.SettingsRunFile.Parameters) = OperatingSystem.IsWindows()
            ? ("cmd.exe", $"/c echo done> \"{output}\"")
            : ("/bin/sh", $"-c \"echo done > '{output}'\"");
        var journal = new LogJournalContainerDb(false);

        Runner(UIInteractionClass.Auto, rates, journal, settings).Run();
        Runner(UIInteractionClass.Auto, runFile, journal, settings).Run();

        Assert.True(File.Exists(Path.Combine(folder.Path, "val", "usd.txt")));
        // The started process runs on its own, so the test waits for its output.
        Assert.True(TestFolder.WaitFor(() => File.Exists(output) && File.ReadAllText(output).Trim() == "done"));
        Assert.Equal(new[] { "Rates: Rates val: 1 files copied to " + Path.Combine(folder.Path, "val") + ".", $"Run file: {runFile.SettingsRunFile.FileName} started." },
            journal.Read(null, null).Select(m => $"{m.Comment}: {m.Message}"));
    }

    [Fact]
    public async Task JournalMailReachesLocalSmtpListenerWithOnlyErrorsWhenErrorsOnly()
    {
        using var folder = new TestFolder();
        var settings = new UpdateSource(folder.Path).NewSettings();
        (settings.JournalSettings.ReceiverMail, settings.JournalSettings.SenderMail, settings.JournalSettings.SmtpHost) =
            ("ops@example.com", "cservice@example.com", "smtp.global.example");
        // The val source folder exists but is empty, and the crs source folder is never created.
        // Only the crs copy fails, and ErrorsOnly keeps the val row out of the mail.
        Directory.CreateDirectory(Path.Combine(folder.Path, "source", "rates", "val"));
        var item = TestFolder.NewItem("Rates");
        item.ScheduleType = ScheduleItemTypeEnum.RatesRalvenor;
        (item.SettingsRates.DoSaveVal, item.SettingsRates.DoSaveCRS) = (true, true);
        (item.SettingsRates.RatesValDirectory, item.SettingsRates.RatesCRSDirectory) = (Path.Combine(folder.Path, "val"), Path.Combine(folder.Path, "crs"));
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint for
        // SmtpPort.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        item.JournalSettings = new JournalSettings
        {
            IsActive = true,
            ErrorsOnly = true,
            SmtpHost = "127.0.0.1",
            SmtpPort = ((IPEndPoint)listener.LocalEndpoint).Port
        };
        // Receiving starts before Run, so the accept is already pending when the runner connects
        // and the listener answers each command while the mail is sent.
        var received = ReceiveOneMail(listener);

        Runner(UIInteractionClass.Auto, item, new LogJournalContainerDb(false), settings).Run();

        // Removing "=\r\n" joins quoted-printable soft line breaks, so long lines match whole.
        var mail = (await received.WaitAsync(TimeSpan.FromSeconds(10))).Replace("=\r\n", string.Empty);
        listener.Stop();
        Assert.Contains("RCPT TO:<ops@example.com>", mail);
        Assert.Contains("MAIL FROM:<cservice@example.com>", mail);
        Assert.Contains("Rates crs: ", mail);
        Assert.DoesNotContain("Rates val: ", mail);
    }

    [Fact]
    public void TimerFiresDueItemOnceAndLicenceRefusalEndsRunFailedWhileDesktopTimerYieldsToRunningService()
    {
        using var folder = new TestFolder();
        var list = new ScheduleListReaderDb(folder.DataSource).Read(new ScheduleListWriterDb(folder.DataSource));
        var item = TestFolder.NewItem("Due soon");
        item.SchedulePeriod.ScheduleTime = DateTime.Now.AddSeconds(2).TimeOfDay;
        list.AddSafe(item);
        var settings = new Settings(new Microsoft.Extensions.Configuration.ConfigurationBuilder().Build());
        var journal = new LogJournalContainerDb(false, "svc");
        // This licence client refuses the run, which gives the run row its "Not registered"
        // comment.
        var licence = new ComTlsClient("CSERVICE", "1.0", "cservice", "CService.exe", false);
        // A service timer and a desktop timer share the same list, journal, settings and licence
        // client.
        ScheduleListTimer Timer(bool isService) => new(isService, list, () => new ProgramList(settings, true), new FakeWindowManagerRalvenorTools(),
            journal, () => settings, new ServiceStatusMonitorFake(), licence);

        using (var service = Timer(true))
        using (var desktop = Timer(false))
        {
            // Both timers start while the item is due about two seconds later.
            service.Start(false);
            desktop.Start();
            Assert.True(TestFolder.WaitFor(() => (long)folder.Scalar("select count(*) from run where status = 'Failed'") == 1));
            // The extra wait gives a second firing, or a run by the desktop timer, time to appear
            // before the counts are read.
            Thread.Sleep(1500);
        }

        // Exactly one run exists and it was made by the service; the desktop timer yielded. The
        // licence refusal failed it.
        Assert.Equal("1|Y|Failed|Not registered", folder.Scalar(
            "select count(*) || '|' || max(isserviceyn) || '|' || max(status) || '|' || max(comment) from run"));
        var row = journal.Read(null, null).Single();
        // The journal row names the schedule item in its Program column and records the refusal as
        // an error.
        Assert.Equal(("Due soon", "Not registered", LogJournalStatusEnum.Error), (row.Program, row.Message, row.Status));
    }

    private static ScheduleMainRunner Runner(UIInteractionClass ui, ScheduleItem item, LogJournalContainerDb journal, Settings settings,
        ProgramList programs = null)
        => new(ui, item, new Run { ScheduleItem = item }, journal, () => programs, () => settings, new FakeWindowManagerRalvenorTools(), false, true);

    private static SetupIni ReadSetupIni(string path)
    {
        var setupIni = new SetupIni(path);
        setupIni.Read();
        return setupIni;
    }

    /// <summary>Just enough SMTP for one message; returns the commands and data received.</summary>
    private static async Task<string> ReceiveOneMail(TcpListener listener)
    {
        // Only one client is accepted. Each command line is recorded and answered 250, DATA lines
        // are recorded until the lone ".", and QUIT ends the exchange.
        using var client = await listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" };
        var received = new StringBuilder();
        // The server greeting 220 must come first, because an SMTP client waits for it before
        // sending EHLO or HELO.
        await writer.WriteLineAsync("220 localhost");
        // The loop also ends when the client closes the connection and ReadLineAsync returns null.
        while (await reader.ReadLineAsync() is { } line)
        {
            received.Append(line).Append("\r\n");
            if (line.StartsWith("DATA", StringComparison.OrdinalIgnoreCase))
            {
                await writer.WriteLineAsync("354 go on");
                while (await reader.ReadLineAsync() is { } data && data != ".") received.Append(data).Append("\r\n");
                await writer.WriteLineAsync("250 OK");
            }
            else if (line.StartsWith("QUIT", StringComparison.OrdinalIgnoreCase))
            {
                await writer.WriteLineAsync("221 bye");
                break;
            }
            else
            {
                await writer.WriteLineAsync("250 OK");
            }
        }
        return received.ToString();
    }
}
