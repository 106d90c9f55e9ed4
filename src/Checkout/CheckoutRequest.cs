namespace RalvaTec.Local.Checkout;

/// <summary>
/// A payment for a quoted cart; Id makes the payment idempotent and QuoteToken ties it to the quote.
/// </summary>
public sealed record CheckoutRequest(Guid Id, Guid? CustomerId, IReadOnlyList<CartItem> Items, bool UseCredit,
    string QuoteToken, PaymentMethod Method, long ReceivedMinor, Guid? GuestId = null);
