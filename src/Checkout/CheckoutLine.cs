/*
 * Pairs one cart item with the name, prices, credits and stock shown at checkout.
 */
namespace RalvaTec.Local.Checkout;

/// <summary>
/// Price and amount fields are in minor currency units; unstated used-credit counts default to
/// zero.
/// </summary>
public sealed record CheckoutLine(CartItem Item, string Name, long UnitPriceMinor, long AmountMinor, long CreditUnits, int Stock, long Revision, long CreditUsedUnits = 0L, long StaffUsedUnits = 0L, int ExpiryMonths = 12);
