/*
 * Tests check the main view model: the window header after the licence check, the exit
 * confirmation that saves settings, and saving when the Settings tab is left. Settings are read
 * back from TestApp.SettingsFile, so each assert sees what reached the disk.
 */
using CService.ViewModels;
using CService.ViewModels.Enums;
using RalvenorSetup.Model.Shared.MessageBox;

namespace CService.Tests;

public class MainWindowTests
{
    [Fact]
    public void HeaderCarriesNoLicenceMarkAfterTheLicenceCheck()
    {
        using var app = new TestApp();
        var raised = new List<string>();
        app.Main.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // Setting the window handle runs the licence check; here the licence is refused, so the
        // header ends with the no-licence key.
        app.Main.SetWindowHandle(1);

        Assert.Contains(nameof(MainViewModel.WindowHeader), raised);
        Assert.EndsWith(" WindowHeaderNoLic", app.Main.WindowHeader);
        Assert.False(app.Main.IsStartServiceVisible);
    }

    [Fact]
    public async Task ExitSavesSettingsOnYesOnly()
    {
        using var app = new TestApp();
        var closeRequests = 0;
        app.Main.OnRequestClose += (_, _) => closeRequests++;
        app.Settings.SfxPath = "/opt/sfx.bin";
        // Only the first question gets No from the queue, and that exit returns false without
        // saving. The second exit is confirmed and saves.
        app.Questions.Answers.Enqueue(MessageBoxButton.No);

        Assert.False(await app.Main.Exit(true));
        Assert.DoesNotContain("/opt/sfx.bin", TestApp.SettingsFile);
        Assert.True(await app.Main.Exit(true));

        Assert.Contains("\"SfxPath\": \"/opt/sfx.bin\"", TestApp.SettingsFile);
        // A close is requested only for the confirmed exit.
        Assert.Equal(1, closeRequests);
        Assert.Equal(["Confirm|ExitMessage|Yes,No", "Confirm|ExitMessage|Yes,No"], app.Questions.Asked);
    }

    [Fact]
    public void LeavingSettingsTabSavesChangedSettingsOnly()
    {
        using var app = new TestApp();
        app.Main.SelectedTab = TabIndex.Settings;
        app.SettingsTab.SmtpHost = "smtp.example";
        Assert.DoesNotContain("smtp.example", TestApp.SettingsFile);

        app.Main.SelectedTab = TabIndex.Journal;
        Assert.Contains("\"SmtpHost\": \"smtp.example\"", TestApp.SettingsFile);
        Assert.Equal((false, true), (app.SettingsTab.IsSelected, app.Journal.IsSelected));

        // The file is overwritten with "{}", then Settings is entered and left without edits; the
        // file stays "{}", so nothing is saved when nothing changed.
        File.WriteAllText(TestApp.SettingsPath, "{}");
        app.Main.SelectedTab = TabIndex.Settings;
        app.Main.SelectedTab = TabIndex.Programs;
        Assert.Equal("{}", TestApp.SettingsFile);
    }
}
