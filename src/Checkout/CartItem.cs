using System.Text.Json.Serialization;
namespace RalvaTec.Local.Checkout;

/// <summary>One user-visible checkout selection.</summary>
public sealed record CartItem(
    CartItemKind Kind,
    Guid Id,
    int Quantity = 1,
    int? BedNumber = null,
    int Minutes = 0,
    int PreparationMinutes = 5,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ServiceReason = null);
