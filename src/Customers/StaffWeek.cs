/*
 * Formats the Monday that starts an instant's local week as an invariant yyyy-MM-dd key.
 */
using System.Globalization;

namespace RalvaTec.Local.Customers;

public static class StaffWeek
{
    public static string Period(DateTimeOffset now, TimeZoneInfo? zone = null)
    {
        var local = TimeZoneInfo.ConvertTime(now, zone ?? TimeZoneInfo.Local);
        var day = local.Date;
        // Steps back to Monday: Sunday gives -6, Monday 0, Wednesday -2.
        var monday = day.AddDays(-((int)day.DayOfWeek + 6) % 7);
        return monday.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }
}

public sealed record WalletAllocation(Guid CustomerId,long Revision,long Minutes,long MoneyMinor);
