/*
 * Holds one queued tanning booking as an immutable record for System.Text.Json serialization.
 */
using System.Text.Json.Serialization;

namespace RalvaTec.Local.Checkout;

/// <summary>
/// Omitted PreparationMinutes becomes 5; a null ServiceReason is left out of written JSON.
/// </summary>
public sealed record QueuedTanning(Guid Id, long Number, Guid? CustomerId, string CustomerName,
    int BedNumber, string BedName, int Minutes, long PaidMinor, long CreditUsedUnits,
    string Actor, DateTimeOffset BookedAt, int PreparationMinutes = 5,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ServiceReason = null);
