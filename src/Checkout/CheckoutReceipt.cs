namespace RalvaTec.Local.Checkout;

/// <summary>
/// The stored result of a payment; amounts are minor units.
/// </summary>
public sealed record CheckoutReceipt(Guid Id, string Currency, long DueMinor, long ReceivedMinor, long ChangeMinor,
    PaymentMethod Method, long CreditUsedUnits, long BalanceAfterUnits, DateTimeOffset PaidAt);
