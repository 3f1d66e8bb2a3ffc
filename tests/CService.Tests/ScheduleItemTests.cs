/*
 * Checks SchedulePeriod.GetDueTimes for a single Monday, for a daily time, an unselected weekday,
 * and interval periods, including start times given past 24 hours.
 */
using CService.Model.Shared.Enums;
using CService.Model.Shared.Schedule;

namespace CService.Tests;

public class ScheduleItemTests
{
    [Fact]
    public void SchedulePeriodDueTimes()
    {
        var monday = new DateTime(2024, 1, 1);
        // A ScheduleTime of 25:30 wraps to 01:30 on the given day.
        var period = new SchedulePeriod { ScheduleTime = new TimeSpan(25, 30, 0) };
        Assert.Equal(new[] { monday.AddHours(1.5) }, period.GetDueTimes(monday));
        period.SetWeekdaySelection(DayOfWeek.Monday, false);
        // 2024-01-01 is a Monday, so clearing Monday leaves no due times.
        Assert.Empty(period.GetDueTimes(monday));

        period.SetWeekdaySelection(DayOfWeek.Monday, true);
        period.PeriodType = SchedulePeriodType.OnInterval;
        period.IntervalHrs = 4;
        // A start of 26:00 wraps to 02:00; every 4 hours gives 2, 6, 10, 14, 18 and 22, and 26
        // falls past midnight.
        period.IntervalStartTime = new TimeSpan(26, 0, 0);
        Assert.Equal(new[] { 2, 6, 10, 14, 18, 22 }.Select(h => monday.AddHours(h)), period.GetDueTimes(monday));

        period.IntervalHrs = 3;
        period.IntervalStartTime = new TimeSpan(19, 0, 0);
        // From 19:00 every 3 hours gives 19 and 22; 25 would be the next day.
        Assert.Equal(new[] { monday.AddHours(19), monday.AddHours(22) }, period.GetDueTimes(monday));
    }
}
