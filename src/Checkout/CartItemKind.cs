/*
 * The kinds of line item a checkout cart can hold: product, offer or tanning.
 */
namespace RalvaTec.Local.Checkout;

public enum CartItemKind
{
    Product = 0,
    Offer = 1,
    Tanning = 2,
}
