/*
 * The reporting periods for financial statistics: week, month or year.
 */
namespace RalvaTec.Local.Statistics;

public enum FinancialPeriod
{
    Week = 0,
    Month = 1,
    Year = 2,
}
