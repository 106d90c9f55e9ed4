/*
 * The two ways a checkout can be paid: cash or card.
 */
namespace RalvaTec.Local.Checkout;

public enum PaymentMethod
{
    Cash = 0,
    Card = 1,
}
