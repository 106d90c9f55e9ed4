using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Backup;

public static class BackupSchedule
{
    /// <summary>
    /// Walks back from today, up to 370 days, to the most recent open day whose closing time plus
    /// the offset has already passed. Returns null if there is none.
    /// </summary>
    public static DateTime? LatestDue(DateTime now, OpeningWeek week, HolidayHours holidays, int minutesAfterClosing)
    {
        for (var offset = 0; offset < 370; offset++)
        {
            var day = DateOnly.FromDateTime(now).AddDays(-offset);
            var opening = OpeningCalendar.Resolve(day, week, holidays);
            // Closes is counted in minutes from midnight; for example, 1200 plus 30 gives 20:30.
            // The sum may roll past midnight into the next day.
            var due = day.ToDateTime(TimeOnly.MinValue).AddMinutes(opening.Closes + minutesAfterClosing);
            if (!opening.Closed && due <= now) return due;
        }
        return null;
    }

    /// <summary>
    /// Mirror of LatestDue, searching forward for the first due time strictly after now; it starts
    /// at yesterday, whose due time may roll past midnight into today.
    /// </summary>
    public static DateTime? NextDue(DateTime now, OpeningWeek week, HolidayHours holidays, int minutesAfterClosing)
    {
        for (var offset = -1; offset < 370; offset++)
        {
            var day = DateOnly.FromDateTime(now).AddDays(offset);
            var opening = OpeningCalendar.Resolve(day, week, holidays);
            var due = day.ToDateTime(TimeOnly.MinValue).AddMinutes(opening.Closes + minutesAfterClosing);
            if (!opening.Closed && due > now) return due;
        }
        return null;
    }
}
