/*
 * Immutable records hold a date-ranged revenue report with its breakdown lists, plus the
 * currencies and beds that can be offered as filters for it.
 */
using System.Collections.Generic;

namespace RalvaTec.Local.Statistics;

public sealed record FinancialReport(
    System.DateOnly From,
    System.DateOnly To,
    string Currency,
    long SalesMinor,
    long RefundsMinor,
    long TanningMinor,
    long ShopMinor,
    int Sales,
    int Refunds,
    IReadOnlyList<RevenueBucket> Buckets,
    IReadOnlyList<BedRevenue> Beds,
    IReadOnlyList<CustomerRevenue> Customers)
{
    /// <summary>
    /// Net adds only the tanning and shop totals; SalesMinor and RefundsMinor play no part in it,
    /// so 700 tanning plus 300 shop gives 1000.
    /// </summary>
    public long NetMinor => TanningMinor + ShopMinor;
}

public sealed record RevenueBedChoice(int Number, string Name);

public sealed record FinancialFilters(
    string DefaultCurrency,
    IReadOnlyList<string> Currencies,
    IReadOnlyList<RevenueBedChoice> Beds);
