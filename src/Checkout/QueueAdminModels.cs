namespace RalvaTec.Local.Checkout;

using RalvaTec.Local.Storage;

/// <summary>
/// What is returned to a guest when their queued session is cancelled: the credit and
/// staff balances given back and any refund in the payment method used.
/// </summary>
public sealed record QueueCancellation(
    System.Guid QueueId,
    string CustomerName,
    BillingMode Mode,
    string Currency,
    long CreditReturned,
    long StaffReturned,
    long RefundMinor,
    PaymentMethod Method);

/// <summary>
/// A pay-as-you-go walk-in's identity for one business day.
/// </summary>
public sealed record PaygGuest(Guid Id, DateOnly Day, long Number)
{
    /// <summary>The display name, "#n".</summary>
    public string Name
        => $"#{this.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
}

/// <summary>
/// A quote for changing a queued session: the bed and duration asked for, the cash and
/// credit the change takes, and the paid and credit balances the guest would hold once
/// it is applied.
/// </summary>
public sealed record QueueEditQuote(
    string Token,
    Guid QueueId,
    int Bed,
    int Minutes,
    bool UseCredit,
    string BedName,
    string Currency,
    BillingMode Mode,
    PaymentMethod Method,
    long CashDelta,
    long CreditDelta,
    long NewPaid,
    long NewCredit,
    long Rate);

/// <summary>
/// A request to apply a queue edit, carrying the quote it was priced with.
/// </summary>
public sealed record QueueEditRequest(Guid Id, QueueEditQuote Quote);

/// <summary>
/// One bed's most-recent hosted customer, for the intake reuse list.
/// </summary>
public sealed record RecentBedCustomer(Guid Id, string Name);
