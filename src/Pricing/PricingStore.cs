/*
 * Loads and saves the salon's pricing configuration, which is kept as one JSON payload in a
 * single-row table, with every save recorded in an audit table. Reads join that payload with the
 * live billing mode from salon settings and the live bed list, so bed names and active flags
 * always come from the beds table rather than from the payload. Saves re-read the current state
 * inside the same transaction, reject stale input by comparing revisions and mode, validate every
 * limit, then bump the revision and log the before and after payloads together.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;
namespace RalvaTec.Local.Pricing;
public sealed class PricingStore(string connectionString){string _connectionString=connectionString;SqliteConnection Open(){var connection=new SqliteConnection(_connectionString);connection.Open();return connection;}
/// <summary>
/// Runs on the caller's transaction so SaveCore can reuse it. A missing billing mode throws
/// BillingModeRequired. A bed counts as active when it has a controller, and a bed with no stored
/// price gets rate 0.
/// </summary>
internal static PricingConfiguration Read(SqliteConnection db,SqliteTransaction? tx){using(var cmd=db.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="SELECT billing_mode FROM salon_settings WHERE singleton=1";var mode=Enum.Parse<BillingMode>(cmd.ExecuteScalar() as string??throw new ClientException("BillingModeRequired"));cmd.CommandText="SELECT revision,payload FROM pricing_configuration WHERE singleton=1";long revision;PricingConfiguration? stored;using(var reader=cmd.ExecuteReader()){reader.Read();revision=reader.GetInt64(0);stored=reader.IsDBNull(1)?null:JsonSerializer.Deserialize<PricingConfiguration>(reader.GetString(1));}cmd.CommandText="SELECT revision FROM bed_configuration WHERE singleton=1";var bedRevision=(long)cmd.ExecuteScalar()!;cmd.CommandText="SELECT number,name,controller_id IS NOT NULL FROM beds ORDER BY number";var beds=new List<BedPrice>();using(var reader=cmd.ExecuteReader())while(reader.Read()){beds.Add(new BedPrice(reader.GetInt32(0),reader.GetString(1),reader.GetBoolean(2),stored?.BedPrices.FirstOrDefault(x=>x.Number==reader.GetInt32(0))?.Rate??0));}
// With no stored payload, defaults apply: GBP, minute rate 0, no daily prices, and one default
// offer for each list built with a new Guid.
return new(revision,bedRevision,mode,stored?.Currency??"GBP",stored?.MinuteRate??0,beds,stored?.DailyPrices??[],stored?.Permanent??[new(Guid.NewGuid(),false,0,0,null,null,12)],stored?.Period??[new(Guid.NewGuid(),false,0,0,null,null,12)]);}}
/// <summary>
/// The transaction gives the four reads a consistent snapshot.
/// </summary>
public PricingConfiguration Read(){using var db=Open();using var tx=db.BeginTransaction();var config=Read(db,tx);tx.Commit();return config;}
public void Save(PricingConfiguration input,string actor){using var db=Open();using var tx=db.BeginTransaction();SaveCore(db,tx,input,actor);tx.Commit();}
/// <summary>
/// This is optimistic concurrency: the caller must echo the pricing revision, bed revision and mode
/// it last read, or the save fails with PricingChanged.
/// </summary>
internal static void SaveCore(SqliteConnection db,SqliteTransaction tx,PricingConfiguration input,string actor){if(string.IsNullOrWhiteSpace(actor)||actor.Length>150)throw new ClientException("PricingInvalid");var current=Read(db,tx);if(current.Revision!=input.Revision||current.BedRevision!=input.BedRevision||current.Mode!=input.Mode)throw new ClientException("PricingChanged");
// The currency is normalised before the check, so " gbp " is accepted and stored as "GBP".
// Money-balance mode forbids daily prices, and bed prices must cover numbers 1 to 16 exactly once.
var currency=input.Currency.Trim().ToUpperInvariant();if(currency.Length!=3||currency.Any(c=>c is<'A' or>'Z')||input.MinuteRate is<0 or>10_000_000_000L||input.Mode==BillingMode.Minutes&&input.MinuteRate==0||input.Permanent.Count is<1 or>100||input.Period.Count is<1 or>100||input.DailyPrices.Count>100||input.DailyPrices.Select(x=>x.Date).Distinct().Count()!=input.DailyPrices.Count||input.DailyPrices.Any(x=>x.Rate is<=0 or>10_000_000_000L)||input.Mode==BillingMode.MoneyBalance&&input.DailyPrices.Count!=0||input.BedPrices.Count!=16||!input.BedPrices.Select(x=>x.Number).Order().SequenceEqual(Enumerable.Range(1,16)))throw new ClientException("PricingInvalid");
// Offer ids must be unique across both lists together. A null From or To makes the From>To
// comparison false, so only enabled period offers must have both dates.
var offers=input.Permanent.Concat(input.Period).ToList();if(offers.Any(x=>x.Id==Guid.Empty||x.PayMinor is<0 or>100_000_000||x.ExpiryMonths is<1or>120||x.Credit<0||x.Credit>(input.Mode==BillingMode.Minutes?1_000_000:100_000_000)||(x.Enabled&&(x.PayMinor==0||x.Credit==0)))||offers.Select(x=>x.Id).Distinct().Count()!=offers.Count||input.Permanent.Any(x=>x.From is not null||x.To is not null)||input.Period.Any(x=>x.From>x.To||x.Enabled&&(x.From is null||x.To is null)))throw new ClientException("PricingInvalid");
// Every bed that is currently active must have a nonzero rate in money-balance mode, and this
// check uses the database's active flags. After the first save, the currency cannot change while
// any customer holds a money balance or any staff member has a monthly limit. The stored bed list
// is rebuilt from the current beds, so any names or flags in the input are discarded.
var rates=input.BedPrices.ToDictionary(x=>x.Number,x=>x.Rate);if(rates.Values.Any(x=>x is<0 or>10_000_000_000L)||input.Mode==BillingMode.MoneyBalance&&current.BedPrices.Any(x=>x.Active&&rates[x.Number]==0))throw new ClientException("PricingInvalid");using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT payload FROM pricing_configuration WHERE singleton=1";var before=c.ExecuteScalar() as string;if(before is not null&&input.Mode==BillingMode.MoneyBalance&&currency!=current.Currency){c.CommandText="SELECT count(*) FROM customers WHERE money_balance_minor>0 OR (is_staff=1 AND staff_monthly_limit>0)";if((long)c.ExecuteScalar()!>0)throw new ClientException("PricingCurrencyLocked");}var payload=JsonSerializer.Serialize(input with{Currency=currency,BedPrices=current.BedPrices.Select(x=>x with{Rate=rates[x.Number]}).ToList()});
// Both statements run as one command inside the transaction. The first save logs a null
// before_payload.
c.CommandText="UPDATE pricing_configuration SET revision=revision+1,payload=$payload WHERE singleton=1; INSERT INTO pricing_events(actor,occurred_at,before_payload,after_payload) VALUES($actor,$now,$before,$payload)";c.Parameters.AddWithValue("$payload",payload);c.Parameters.AddWithValue("$actor",actor);c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));c.Parameters.AddWithValue("$before",(object?)before??DBNull.Value);c.ExecuteNonQuery();}
/// <summary>
/// Converts a decimal amount into whole units and rejects null, negative, above 1,000,000, or more
/// precise than the scale. For example, 12.34 at scale 100 gives 1234, while 12.345 gives 1234.5,
/// which fails the truncation check.
/// </summary>
public static long ExactUnits(decimal? value,int scale)=>value is null or<0 or>1_000_000||value.Value*scale!=decimal.Truncate(value.Value*scale)?throw new ClientException("PricingInvalid"):(long)(value.Value*scale);}
