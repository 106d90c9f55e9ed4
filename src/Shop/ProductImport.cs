/*
 * Records for a product import: a preview whose counts sort rows by error and duplicate flags, and
 * the totals of a finished import.
 */
namespace RalvaTec.Local.Shop;

public sealed record ProductImportPreview(string Token, string Currency, IReadOnlyList<ProductImportRow> Rows)
{
    public int Ready => Rows.Count(r => r.Error is null && !r.Duplicate);
    /// <summary>
    /// Updates is a subset of Ready, counting the ready rows that carry an ExistingId.
    /// </summary>
    public int Updates => Rows.Count(r => r.Error is null && !r.Duplicate && r.ExistingId is not null);
    public int Duplicates => Rows.Count(r => r.Duplicate);
    /// <summary>
    /// A row that has an error and is also a duplicate counts in both Duplicates and Invalid.
    /// </summary>
    public int Invalid => Rows.Count(r => r.Error is not null);
}

public sealed record ProductImportResult(int Imported, int Skipped, int Updated = 0);
