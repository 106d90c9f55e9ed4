/*
 * Pairs a customer record with a billing mode as one immutable value.
 */
using RalvaTec.Local.Customers;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed record EmployeeCredit(
    CustomerRecord Customer,
    BillingMode Mode);
