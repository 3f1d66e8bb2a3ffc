using System.Text.Json;
using CService.Model.RW;
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;

namespace CService.Tests;

public class ScheduleItemTests
{
    [Fact]
    public void SchedulePeriodPresets()
    {
        var period = new SchedulePeriod();
        Assert.True(period.AllDaysSelected);
        Assert.False(period.OnlyWorkdaySelected || period.OnlyWeekendSelected);

        period.SetWeekdaySelection(DayOfWeek.Saturday, false);
        period.SetWeekdaySelection(DayOfWeek.Sunday, false);
        Assert.True(period.OnlyWorkdaySelected);
        Assert.False(period.AllDaysSelected || period.OnlyWeekendSelected);

        period.WeekDays = [true, false, false, false, false, false, true];
        Assert.True(period.OnlyWeekendSelected && period.IsWeekdaySelected(DayOfWeek.Sunday));
        Assert.False(period.AllDaysSelected || period.OnlyWorkdaySelected);

        period.SetWeekdaySelection(DayOfWeek.Monday, true);
        Assert.False(period.AllDaysSelected || period.OnlyWorkdaySelected || period.OnlyWeekendSelected);
    }

    [Fact]
    public void SchedulePeriodDueTimes()
    {
        var monday = new DateTime(2024, 1, 1);
        var period = new SchedulePeriod { ScheduleTime = new TimeSpan(25, 30, 0) };
        Assert.Equal(new[] { monday.AddHours(1.5) }, period.GetDueTimes(monday));
        period.SetWeekdaySelection(DayOfWeek.Monday, false);
        Assert.Empty(period.GetDueTimes(monday));

        period.SetWeekdaySelection(DayOfWeek.Monday, true);
        period.PeriodType = SchedulePeriodType.OnInterval;
        period.IntervalHrs = 4;
        period.IntervalStartTime = new TimeSpan(26, 0, 0);
        Assert.Equal(new[] { 2, 6, 10, 14, 18, 22 }.Select(h => monday.AddHours(h)), period.GetDueTimes(monday));

        period.IntervalHrs = 3;
        period.IntervalStartTime = new TimeSpan(19, 0, 0);
        Assert.Equal(new[] { monday.AddHours(19), monday.AddHours(22) }, period.GetDueTimes(monday));
    }

    [Fact]
    public void ClonedItemEditedAndCancelledLeavesOriginalAndFillFromCopiesEverySettingBack()
    {
        using var folder = new TestFolder();
        var item = TestFolder.NewItem("Job", "P1");
        new ScheduleListReaderDb(folder.DataSource).Read(new ScheduleListWriterDb(folder.DataSource)).AddSafe(item);
        var before = JsonSerializer.Serialize(item);

        var clone = item.Clone();
        EditEverySetting(clone);
        Assert.Equal(before, JsonSerializer.Serialize(item));

        item.FillFrom(clone);
        Assert.Equal(JsonSerializer.Serialize(clone), JsonSerializer.Serialize(item));
        Assert.NotEqual(before, JsonSerializer.Serialize(item));
        Assert.Equal(clone.Id, item.Id);
        Assert.NotEqual(0, item.Id);
    }

    private static void EditEverySetting(ScheduleItem item)
    {
        (item.Name, item.IsActive, item.ScheduleType) = ("Edited", false, ScheduleItemTypeEnum.AutoRenewAll);
        var period = item.SchedulePeriod;
        period.WeekDays[1] = false;
        (period.PeriodType, period.ScheduleTime, period.IntervalHrs, period.IntervalStartTime) =
            (SchedulePeriodType.OnInterval, TimeSpan.FromHours(7), 3, TimeSpan.FromHours(8));
        var programs = item.SettingsPrograms;
        programs.ProgramIds[0] = "P2";
        (programs.DoSaveRenew, programs.SaveRenewFolder, programs.DoRenew, programs.DoSaveDistr, programs.BeforeRenewClosePrograms, programs.BeforeRenewCheckRepair) =
            (true, "/renew", false, true, true, true);
        (programs.SourceInfo.IsRenewModeLocal, programs.SourceInfo.LocalRootDir, programs.SourceInfo.FtpServerAddr, programs.SourceInfo.SaveRenewFilesPath) =
            (true, "/source", "ftp.example", "/save");
        var rates = item.SettingsRates;
        (rates.RatesValSource, rates.DoSaveVal, rates.DoSaveCRS, rates.RatesValDirectory, rates.RatesCRSDirectory) =
            (RatesValSourceEnum.Local, true, true, "/val", "/crs");
        (item.SettingsRunFile.FileName, item.SettingsRunFile.Parameters) = ("run.sh", "-x");
        var distr = item.DistrSettings;
        (distr.IsIndividual, distr.DoDownload, distr.DoFullDistr, distr.DoFullZip, distr.DoSfx, distr.SaveFilesPath) =
            (true, true, true, true, true, "/distr");
        var journal = item.JournalSettings;
        (journal.IsActive, journal.ErrorsOnly, journal.ReceiverMail, journal.SenderMail, journal.UseSmtp) = (true, true, "to@x", "from@x", true);
        (journal.SmtpHost, journal.SmtpPort, journal.EnableSsl, journal.SmtpUser, journal.SmtpPassword) = ("smtp", 587, true, "user", "pwd");
    }
}
