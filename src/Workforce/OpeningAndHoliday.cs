/*
 * Resolves a date's opening hours. Resolve checks whether the date is one of the holidays whose
 * date HolidayDate computes for that year. It uses that holiday's configured hours unless the
 * holiday defers to the weekly schedule, and otherwise uses the matching weekly day.
 */
namespace RalvaTec.Local.Workforce;

/// <summary>
/// Per-holiday override; when UseWeeklyHours is true, Resolve ignores Closed, Opens and Closes and
/// uses the weekly row.
/// </summary>
public sealed record HolidayOpening(
    SalonHoliday Holiday,
    bool UseWeeklyHours,
    bool Closed,
    int Opens,
    int Closes,
    int ShiftCount = 2,
    int? SecondShiftStarts = null);

public sealed record HolidayHours(long Revision, IReadOnlyList<HolidayOpening> Days);

public sealed record EffectiveOpening(
    DateOnly Date,
    SalonHoliday? Holiday,
    bool Closed,
    int Opens,
    int Closes);

public static class OpeningCalendar
{
    public static DateOnly HolidayDate(SalonHoliday holiday, int year)
    {
        if (year is < 1 or > 9999) throw new ArgumentOutOfRangeException(nameof(year));
        return holiday switch
        {
            SalonHoliday.GoodFriday => EasterSunday(year).AddDays(-2),
            SalonHoliday.EasterSaturday => EasterSunday(year).AddDays(-1),
            SalonHoliday.EasterSunday => EasterSunday(year),
            SalonHoliday.EasterMonday => EasterSunday(year).AddDays(1),
            SalonHoliday.ChristmasEve => new DateOnly(year, 12, 24),
            SalonHoliday.ChristmasDay => new DateOnly(year, 12, 25),
            SalonHoliday.BoxingDay => new DateOnly(year, 12, 26),
            SalonHoliday.NewYearsEve => new DateOnly(year, 12, 31),
            SalonHoliday.NewYearsDay => new DateOnly(year, 1, 1),
            _ => throw new ArgumentOutOfRangeException(nameof(holiday))
        };
    }

    /// <summary>
    /// Integer-only Gregorian Easter calculation; e.g. 2024 gives h=4, l=5, m=0, so 123/31 = month
    /// 3 and 123%31+1 = day 31, i.e. March 31.
    /// </summary>
    private static DateOnly EasterSunday(int year)
    {
        var a = year % 19;
        var b = year / 100;
        var c = year % 100;
        var d = b / 4;
        var e = b % 4;
        var f = (b + 8) / 25;
        var g = (b - f + 1) / 3;
        var h = (19 * a + b - d - g + 15) % 30;
        var i = c / 4;
        var k = c % 4;
        var l = (32 + 2 * e + 2 * i - h - k) % 7;
        var m = (a + 11 * h + 22 * l) / 451;
        var month = (h + l - 7 * m + 114) / 31;
        var day = ((h + l - 7 * m + 114) % 31) + 1;
        return new DateOnly(year, month, day);
    }

    public static EffectiveOpening Resolve(DateOnly date, OpeningWeek week, HolidayHours holidays)
    {
        SalonHoliday? holiday = null;
        // The first holiday whose date this year equals the date wins; HolidayDate throws for a
        // value with no switch arm, which aborts Resolve.
        foreach (var candidate in Enum.GetValues<SalonHoliday>())
            if (HolidayDate(candidate, date.Year) == date) { holiday = candidate; break; }

        // With no holiday matched, holiday is null and no row's Holiday equals it, so this yields
        // null.
        var holidayOpening = holidays.Days.FirstOrDefault(x => x.Holiday == holiday);
        if (holidayOpening is not null && !holidayOpening.UseWeeklyHours)
            return new(date, holiday, holidayOpening.Closed, holidayOpening.Opens, holidayOpening.Closes);

        // Maps DayOfWeek (Sunday 0) to Monday-based indices: Monday becomes 0, Sunday 6; Single
        // then throws unless exactly one weekly row has it.
        var weekday = ((int)date.DayOfWeek + 6) % 7;
        var day = week.Days.Single(x => x.Day == weekday);
        return new(date, holiday, day.Closed, day.Opens, day.Closes);
    }
}
