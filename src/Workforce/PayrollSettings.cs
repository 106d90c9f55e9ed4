/*
 * Finds the pay period that contains a date, weekly or monthly depending on Mode, and holds
 * per-employee minute totals reported over such a period.
 */
namespace RalvaTec.Local.Workforce;

public sealed record PayrollSettings(
    long Revision,
    string Mode,
    int WeekDay,
    int MonthDay)
{
    public (DateOnly From, DateOnly To) Period(DateOnly date)
    {
        // Clamps MonthDay to the month's length, so 31 becomes February's last day.
        DateOnly Boundary(DateOnly month) => new(
            month.Year,
            month.Month,
            Math.Min(MonthDay, DateTime.DaysInMonth(month.Year, month.Month)));

        if (Mode == "Weekly")
        {
            // With WeekDay 0, a Wednesday steps back two days to Monday, giving Monday to Sunday.
            var from = date.AddDays(-(((int)date.DayOfWeek + 6 - WeekDay) % 7));

            return (from, from.AddDays(6));
        }

        var first = new DateOnly(date.Year, date.Month, 1);
        // A date before this month's boundary falls in the period that began last month: with
        // MonthDay 15, March 10 gives February 15 to March 14.
        var start = date < Boundary(first) ? first.AddMonths(-1) : first;

        return (Boundary(start), Boundary(start.AddMonths(1)).AddDays(-1));
    }
}

public sealed record EmployeeHoursRow(
    Guid EmployeeId,
    string Name,
    int PlannedMinutes,
    int ActualMinutes,
    int RoundedMinutes,
    int InProgress,
    int OvertimeMinutes = 0);

public sealed record EmployeeHoursReport(
    DateOnly Start,
    DateOnly End,
    IReadOnlyList<EmployeeHoursRow> Rows);
