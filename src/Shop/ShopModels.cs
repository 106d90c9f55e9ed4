using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace RalvaTec.Local.Shop;

/// <summary>A single shop product as projected for the local API. Integer minor
/// units for money (no floats). <paramref name="Revision"/> is the edit counter,
/// <paramref name="UpdatedBy"/>/<paramref name="UpdatedAt"/> are the last
/// actor and timestamp. <see cref="Brand"/> is an optional
/// grouping label shown before the product name — distinct from <see cref="Name"/>
/// so they can be displayed separately.</summary>
public sealed record ShopProduct(
    Guid Id,
    long Revision,
    string Name,
    long PriceMinor,
    string Currency,
    int Stock,
    bool Archived,
    string UpdatedBy,
    DateTimeOffset UpdatedAt,
    string Brand = "")
{
    /// <summary>
    /// Number is set only through an initializer, not the positional constructor, so it defaults to
    /// 0 unless assigned.
    /// </summary>
    public long Number { get; init; }

    /// <summary>
    /// An empty Brand yields Name alone, with no leading separator. For example, Brand "Acme" and
    /// Name "Lotion" give "Acme · Lotion". Brand is never null-checked here, so callers must pass
    /// "" rather than null.
    /// </summary>
    public string DisplayName => Brand.Length == 0 ? Name : Brand + " · " + Name;
}

/// <summary>Editable product fields (create + update).</summary>
public sealed record ProductEdit(string Name, long PriceMinor, string Currency, int InitialStock, string Brand = "");

/// <summary>A page of products plus scalar summary counts (so the cashier shows
/// "X active · Y out of stock" without a second round-trip).</summary>
public sealed record ShopPage(
    IReadOnlyList<ShopProduct> Items,
    int Total,
    int Page,
    int Active,
    int OutOfStock,
    string Currency);
