namespace RalvaTec.Local.Statistics;

/// <summary>A sale as it lands in the API — <see cref="Description"/> is
/// optional free text.</summary>
public sealed record SaleEntry(
    Guid Id,
    DateTimeOffset PaidAt,
    RevenueCategory Category,
    long AmountMinor,
    string Currency,
    Guid? CustomerId,
    int? BedNumber,
    string? Description);

/// <summary>Revenue of one calendar day, split Tanning/Shop.</summary>
public sealed record RevenueBucket(DateOnly Date, long TanningMinor, long ShopMinor);

/// <summary>Revenue, sales count and spend of one bed in the selected period.
/// `Number` is null for shop items not tied to a bed.</summary>
public sealed record BedRevenue(int? Number, string Name, long RevenueMinor, int Sales);

/// <summary>Spend of one customer in the selected period. Id equals CustomerId
/// of the sale to open the customer card on click.</summary>
public sealed record CustomerRevenue(
    Guid? Id,
    string Name,
    long TanningMinor,
    long ShopMinor,
    int Sales,
    DateTimeOffset LastPayment)
{
    /// <summary>
    /// Plain long addition with no overflow check, in minor units, so no rounding occurs; for
    /// example 2500 tanning plus 1200 shop gives 3700. Assumes both amounts share one currency,
    /// since the record holds no currency field.
    /// </summary>
    public long TotalMinor => TanningMinor + ShopMinor;
}
