using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace RalvaTec.Local.Shop;

/// <summary>One owner-audit log entry (stock/product change). Integer money.</summary>
public sealed record StockEvent(
    string Action,
    string Actor,
    DateTimeOffset At,
    string? Reason,
    int BeforeStock,
    int AfterStock,
    string BeforeName,
    string AfterName,
    long BeforePrice,
    long AfterPrice,
    string BeforeCurrency,
    string AfterCurrency,
    string BeforeBrand = "",
    string AfterBrand = "");
