/*
 * Immutable per-bed and per-date rate values used inside the stored pricing configuration.
 */
namespace RalvaTec.Local.Pricing;
public sealed record BedPrice(int Number,string Name,bool Active,long Rate);
public sealed record DailyPrice(DateOnly Date,long Rate);
