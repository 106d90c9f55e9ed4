using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Customers;

// A preview row: the raw value plus how it would resolve. Error is set when
// it can't be used; Duplicate is set when that recipient already exists and
// would be skipped.
public sealed record CustomerImportRow(
    string Raw, string? Email, string? Mobile, string? Name, bool Duplicate, string? Error);

public sealed record CustomerImportPreview(
    string Token, BillingMode Mode, IReadOnlyList<CustomerImportRow> Rows, string Currency = "GBP")
{
    /// <summary>
    /// Recounts the rows on every read.
    /// </summary>
    public int Invalid => Rows.Count(r => r.Error is not null);
    public int Duplicates => Rows.Count(r => r.Duplicate);
    /// <summary>
    /// Assumes no row is both invalid and duplicate, or it would be subtracted twice; e.g. 10 rows,
    /// 2 invalid, 3 duplicates gives 5 ready.
    /// </summary>
    public int Ready => Rows.Count - Invalid - Duplicates;
}

public sealed record CustomerImportResult(int Imported, int Skipped);
