/*
 * Holds a pricing snapshot and works out, for a date, which offers apply and which per-minute rate
 * is charged.
 */
using RalvaTec.Local.Storage;
namespace RalvaTec.Local.Pricing;
public sealed record PriceOffer(Guid Id,bool Enabled,long PayMinor,long Credit,DateOnly? From,DateOnly? To,int ExpiryMonths=12);
public sealed record PricingConfiguration(long Revision,long BedRevision,BillingMode Mode,string Currency,long MinuteRate,IReadOnlyList<BedPrice> BedPrices,IReadOnlyList<DailyPrice> DailyPrices,IReadOnlyList<PriceOffer> Permanent,IReadOnlyList<PriceOffer> Period);
/// <summary>
/// A period offer with a null From or To never qualifies, because a lifted date comparison with
/// null is false.
/// </summary>
public static class PricingAvailability { public static IReadOnlyList<PriceOffer> Offers(PricingConfiguration data,DateOnly date)=>[..data.Permanent.Where(x=>x.Enabled),..data.Period.Where(x=>x.Enabled&&x.From<=date&&x.To>=date)];
 /// <summary>
 /// Minutes mode uses the daily price for that date if there is one, else MinuteRate; other modes
 /// take the first active bed matching bedNumber, else null.
 /// </summary>
 public static long? MinuteRate(PricingConfiguration data,DateOnly date,int? bedNumber=null)=>data.Mode==BillingMode.Minutes?data.DailyPrices.FirstOrDefault(x=>x.Date==date)?.Rate??data.MinuteRate:data.BedPrices.FirstOrDefault(x=>x.Number==bedNumber&&x.Active)?.Rate; }
