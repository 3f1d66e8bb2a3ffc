/*
 * Tests rules of the settings tab's properties. Turning SSL on moves port 25 to 587 and turning it
 * off moves it back, but any other port is kept. A non-blank SMTP host turns UseSmtp on and
 * whitespace turns it off. Turning close-programs on asks first and applies only on Yes, while
 * turning it off asks nothing.
 */
using RalvenorSetup.Model.Shared.MessageBox;

namespace CService.Tests;

public class SettingsTabTests
{
    [Fact]
    public void SwitchingSslMovesPort25To587AndBackButKeepsAnotherPort()
    {
        using var app = new TestApp();
        var tab = app.SettingsTab;
        tab.SmtpPort = 25;

        tab.EnableSsl = true;
        // The value is read from app.Settings to show that the tab writes through to the settings
        // object.
        Assert.Equal(587, app.Settings.JournalSettings.SmtpPort);
        tab.EnableSsl = false;
        Assert.Equal(25, tab.SmtpPort);

        tab.SmtpPort = 2525;
        tab.EnableSsl = true;
        Assert.Equal(2525, app.Settings.JournalSettings.SmtpPort);
    }

    [Fact]
    public void SmtpHostSwitchesUseSmtp()
    {
        using var app = new TestApp();

        app.SettingsTab.SmtpHost = "smtp.example";
        Assert.True(app.Settings.JournalSettings.UseSmtp);
        app.SettingsTab.SmtpHost = " ";
        Assert.False(app.SettingsTab.UseSmtp);
    }

    [Fact]
    public void TurningOnCloseProgramsAsksFirstAndTurningOffDoesNot()
    {
        using var app = new TestApp();
        var tab = app.SettingsTab;
        var applied = 0;
        tab.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(tab.DoCloseProgramFiles)) Interlocked.Increment(ref applied); };
        // The first question gets No from the queue; the second finds the queue empty and gets
        // Yes, the first button offered.
        app.Questions.Answers.Enqueue(MessageBoxButton.No);

        tab.DoCloseProgramFiles = true;
        // The property change is announced after each answer, refused or not, so waiting on the
        // count lets the question finish before ClosePrograms is checked.
        Assert.True(TestFolder.WaitFor(() => applied == 1));
        Assert.False(app.Settings.ClosePrograms);
        tab.DoCloseProgramFiles = true;
        Assert.True(TestFolder.WaitFor(() => applied == 2));
        Assert.True(app.Settings.ClosePrograms);
        // Turning the option off asks nothing, so Asked ends with exactly two entries.
        tab.DoCloseProgramFiles = false;

        Assert.False(app.Settings.ClosePrograms);
        Assert.Equal(["Warning|CloseProgramWarn|Yes,No", "Warning|CloseProgramWarn|Yes,No"], app.Questions.Asked);
    }
}
