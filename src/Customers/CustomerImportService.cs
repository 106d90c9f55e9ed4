/*
 * Holds a customer import preview (token, billing mode, currency, parsed rows with error and
 * duplicate tallies) and the final imported and skipped counts.
 */
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Customers;

public sealed record CustomerImportPreview(
    string Token, BillingMode Mode, IReadOnlyList<CustomerImportRow> Rows, string Currency = "GBP")
{
    public int Invalid => Rows.Count(r => r.Error is not null);
    public int Duplicates => Rows.Count(r => r.Duplicate);
    /// <summary>
    /// For example, 10 rows with 2 errors and 3 duplicates leave 5 ready.
    /// </summary>
    public int Ready => Rows.Count - Invalid - Duplicates;
}

public sealed record CustomerImportResult(int Imported, int Skipped);
