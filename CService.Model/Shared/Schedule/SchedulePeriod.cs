using CService.Model.Shared.Enums;

namespace CService.Model.Shared.Schedule;

public class SchedulePeriod
{
    /// <summary>Indexed by DayOfWeek, so Sunday is 0.</summary>
    public bool[] WeekDays { get; set; } = [true, true, true, true, true, true, true];

    public SchedulePeriodType PeriodType { get; set; }
    public TimeSpan ScheduleTime { get; set; }
    public int IntervalHrs { get; set; } = 1;
    public TimeSpan IntervalStartTime { get; set; }

    public bool AllDaysSelected => WeekDays.All(d => d);
    public bool OnlyWorkdaySelected => Enumerable.Range(0, 7).All(d => WeekDays[d] == IsWorkday((DayOfWeek)d));
    public bool OnlyWeekendSelected => Enumerable.Range(0, 7).All(d => WeekDays[d] != IsWorkday((DayOfWeek)d));

    public bool IsWeekdaySelected(DayOfWeek day) => WeekDays[(int)day];

    public void SetWeekdaySelection(DayOfWeek day, bool isSelected) => WeekDays[(int)day] = isSelected;

    /// <summary>
    /// The times the period fires on the date: none on an unselected day; ScheduleTime once;
    /// OnInterval at IntervalStartTime and every IntervalHrs after it until midnight (never with no
    /// interval). Times of 24 h or more count as their time of day.
    /// </summary>
    public IEnumerable<DateTime> GetDueTimes(DateTime date)
    {
        if (!IsWeekdaySelected(date.DayOfWeek)) yield break;
        if (PeriodType == SchedulePeriodType.ScheduleTime)
        {
            yield return date.Date + TimeOfDay(ScheduleTime);
            yield break;
        }
        for (var time = TimeOfDay(IntervalStartTime); IntervalHrs > 0 && time < TimeSpan.FromDays(1); time += TimeSpan.FromHours(IntervalHrs))
            yield return date.Date + time;
    }

    private static bool IsWorkday(DayOfWeek day) => day is not (DayOfWeek.Saturday or DayOfWeek.Sunday);

    private static TimeSpan TimeOfDay(TimeSpan time) => TimeSpan.FromTicks(time.Ticks % TimeSpan.TicksPerDay);
}
