using RalvaTec.Local.Storage;
namespace RalvaTec.Local.Checkout;

/// <summary>
/// A priced cart; Token is the SHA-256 of the quote serialised with an empty token.
/// </summary>
public sealed record CheckoutQuote(string Token, string Currency, BillingMode Mode, DateOnly Today, Guid? CustomerId,
    long CustomerRevision, long BalanceBeforeUnits, long TopupUnits, long BalanceAfterUnits, long StaffAfterUnits,
    bool UnlimitedStaff, long CreditUsedUnits, long DueMinor, IReadOnlyList<CheckoutLine> Lines, Guid? GuestId);
