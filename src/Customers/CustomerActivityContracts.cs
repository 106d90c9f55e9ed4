/*
 * Immutable records for customer history: one activity entry, a page of entries with the total
 * count and page number, and one checked row of a customer import.
 */
namespace RalvaTec.Local.Customers;
public sealed record CustomerActivity(
    string Kind,
    DateTimeOffset At,
    string Actor,
    string Description,
    int? Bed,
    string BedName,
    long Seconds,
    long? AmountMinor,
    string Currency,
    long? MinutesBefore = null,
    long? MinutesAfter = null,
    long? MoneyBefore = null,
    long? MoneyAfter = null);
public sealed record CustomerActivityPage(IReadOnlyList<CustomerActivity> Items,int Total,int Page);
public sealed record CustomerImportRow(
    int Row,
    string Name,
    CustomerEdit? Customer,
    string? Error,
    string? Field,
    bool Duplicate = false);
