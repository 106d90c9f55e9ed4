/*
 * The billing modes: charging against a minute balance or a money balance.
 */
namespace RalvaTec.Local.Storage;

public enum BillingMode
{
    Minutes = 0,
    MoneyBalance = 1,
}
