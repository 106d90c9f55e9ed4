/*
 * Builds a one-day owner snapshot from the local SQLite store and keeps an outbox of owner alerts.
 * RemoteSnapshotReader.Read finds the local calendar day, then reads the active customer count,
 * net revenue per currency and checkout counts in one transaction. It merges these into one row
 * per currency. OwnerAlertStore queues alerts under unique event keys, including lamp-limit
 * alerts, hands out the oldest unsent ones in small batches and marks them sent on
 * acknowledgement.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RalvaTec.Local.Licensing;
namespace RalvaTec.Local.Licensing;
public sealed record PublicLicenseKey(string KeyId, string PublicKey);
public sealed class RemoteSnapshotReader
{
 public static RalvaTec.Contracts.Remote.OwnerSalonSnapshot Read(string connectionString, IReadOnlyList<RalvaTec.Contracts.Remote.RemoteBed> beds, bool connected, int queueCount, DateTimeOffset now, TimeZoneInfo zone)
 {
  // The window is now's calendar day in zone, as UTC bounds; e.g. with zone UTC+2 and now at 23:30
  // UTC, local time is 01:30 the next day, so the window runs 22:00 UTC to 22:00 UTC.
  var local=TimeZoneInfo.ConvertTime(now,zone);var day=DateOnly.FromDateTime(local.DateTime);var start=new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(day.ToDateTime(TimeOnly.MinValue),zone));var end=new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(day.AddDays(1).ToDateTime(TimeOnly.MinValue),zone));
  // One transaction keeps all three queries reading the same database state; it is committed at
  // the end.
  using var db=new SqliteConnection(connectionString);db.Open();using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;
  c.CommandText="SELECT count(*) FROM customers WHERE is_inactive=0 AND is_service=0";var active=Convert.ToInt32(c.ExecuteScalar());
  // Refunds count as negative amounts dated by refund time but grouped under the original sale's
  // currency and category; Tanning with a bed number counts as tanning, Tanning without one as
  // passes.
  c.CommandText="SELECT currency,SUM(amount),SUM(CASE WHEN category='Tanning' AND bed_number IS NOT NULL THEN amount ELSE 0 END),SUM(CASE WHEN category='Shop' THEN amount ELSE 0 END),SUM(CASE WHEN category='Tanning' AND bed_number IS NULL THEN amount ELSE 0 END) FROM (SELECT currency,category,bed_number,amount_minor AS amount FROM financial_sales WHERE paid_at>=$start AND paid_at<$end UNION ALL SELECT s.currency,s.category,s.bed_number,-r.amount_minor AS amount FROM financial_refunds r JOIN financial_sales s ON s.id=r.sale_id WHERE r.refunded_at>=$start AND r.refunded_at<$end) GROUP BY currency ORDER BY currency";
  c.Parameters.AddWithValue("$start",start.ToUnixTimeMilliseconds());c.Parameters.AddWithValue("$end",end.ToUnixTimeMilliseconds());
  var revenue=new List<RalvaTec.Contracts.Remote.RemoteRevenue>();
  using(var r=c.ExecuteReader())while(r.Read())revenue.Add(new(r.GetString(0),r.GetInt64(1)){TanningMinor=r.GetInt64(2),ShopMinor=r.GetInt64(3),PassesMinor=r.GetInt64(4)});
  // Counts are grouped by the currency stored in the receipt JSON; customers are distinct by
  // customer id, falling back to the checkout id when there is none.
  c.CommandText="""
SELECT json_extract(c.receipt,'$.Currency'),
    COUNT(DISTINCT CASE WHEN i.kind='Tanning' THEN COALESCE(c.customer_id,c.id) END),
    SUM(CASE WHEN i.kind='Product' THEN i.quantity ELSE 0 END),
    SUM(CASE WHEN i.kind='Offer' THEN i.quantity ELSE 0 END),
    COUNT(DISTINCT COALESCE(c.customer_id,c.id))
FROM checkout_receipts c JOIN checkout_items i ON i.checkout_id=c.id
WHERE julianday(c.paid_at)>=julianday($from) AND julianday(c.paid_at)<julianday($to)
GROUP BY json_extract(c.receipt,'$.Currency')
""";c.Parameters.Clear();c.Parameters.AddWithValue("$from",start.ToString("O"));c.Parameters.AddWithValue("$to",end.ToString("O"));
  var counts=new Dictionary<string,(long Tanning,long Shop,long Passes,long Customers)>();using(var r=c.ExecuteReader())while(r.Read())counts[r.GetString(0)]=(r.GetInt64(1),r.GetInt64(2),r.GetInt64(3),r.GetInt64(4));
  // Currencies with checkouts but no sales or refunds in the window still get a row, with zero
  // amounts.
  foreach(var missing in counts.Keys.Except(revenue.Select(r=>r.Currency)).ToList())revenue.Add(new(missing,0){TanningMinor=0,ShopMinor=0,PassesMinor=0});
  // The pattern always matches, so currencies without checkouts get the default tuple, meaning
  // zero counts; rows end sorted by currency.
  revenue=revenue.Select(r=>counts.GetValueOrDefault(r.Currency) is var v? r with{TanningCustomers=v.Tanning,ShopQuantity=v.Shop,PassesQuantity=v.Passes,Customers=v.Customers}:r).OrderBy(r=>r.Currency).ToList();
  tx.Commit();return new(now,day.ToString("yyyy-MM-dd"),connected,queueCount,active,beds,revenue);
 }
}
public sealed record PendingOwnerAlert(Guid Id,string Sender,string Body,string Kind="message");
public sealed class OwnerAlertStore
{
 private string connectionString; public OwnerAlertStore(string connectionString)=>this.connectionString=connectionString;
 internal static void Ensure(SqliteConnection db)
 {
  // The partial index covers only unsent rows, which are the rows Pending reads.
  using var c=db.CreateCommand();c.CommandText="""
CREATE TABLE IF NOT EXISTS owner_alert_outbox(event_key TEXT PRIMARY KEY,id TEXT NOT NULL UNIQUE,sender TEXT NOT NULL,body TEXT NOT NULL,created_at TEXT NOT NULL,sent_at TEXT);
CREATE INDEX IF NOT EXISTS owner_alert_pending ON owner_alert_outbox(created_at) WHERE sent_at IS NULL;
""";c.ExecuteNonQuery();
 }
 /// <summary>
 /// A repeated event key is ignored, so queuing the same event twice keeps the first row and its
 /// id.
 /// </summary>
 internal static void Enqueue(SqliteConnection db,SqliteTransaction tx,string key,string sender,string body)
 {using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT OR IGNORE INTO owner_alert_outbox(event_key,id,sender,body,created_at) VALUES($key,$id,$sender,$body,$at)";c.Parameters.AddWithValue("$key",key);c.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());c.Parameters.AddWithValue("$sender",sender);c.Parameters.AddWithValue("$body",body);c.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));c.ExecuteNonQuery();}
 public void CaptureLampLimits()
 {using var db=new SqliteConnection(connectionString);db.Open();using var tx=db.BeginTransaction();CaptureLampLimits(db,tx);tx.Commit();}
 internal static void CaptureLampLimits(SqliteConnection db,SqliteTransaction tx)
 {
  using var c=db.CreateCommand();c.Transaction=tx;
  // Selects beds with a controller whose positive limit is reached; the last MaintenanceReset
  // event id (0 if none) goes into the key, so each bed keeps one alert until its next reset.
  c.CommandText="SELECT b.number,b.name,m.service_seconds,m.limit_seconds,\n    COALESCE((SELECT MAX(e.id) FROM maintenance_events e WHERE e.bed_number=b.number AND e.action='MaintenanceReset'),0)\n"+
   "FROM beds b JOIN bed_maintenance m ON m.bed_number=b.number\nWHERE b.controller_id IS NOT NULL AND m.limit_seconds>0 AND m.service_seconds>=m.limit_seconds";
  var alerts=new List<(string Key,string Text)>();
  // Seconds become hours with two decimals, e.g. 540000 s shows as 150.00 h.
  using(var r=c.ExecuteReader())while(r.Read())alerts.Add(($"lamps:{r.GetInt32(0)}:{r.GetInt64(4)}",$"Lamp replacement required.\nBed: {r.GetString(1)} (#{r.GetInt32(0)})\nLamp runtime: {(r.GetInt64(2)/3600m).ToString("0.00",CultureInfo.InvariantCulture)} h\nReplacement limit: {(r.GetInt64(3)/3600m).ToString("0.00",CultureInfo.InvariantCulture)} h"));
  foreach(var alert in alerts)Enqueue(db,tx,alert.Key,"System",alert.Text);
 }
 /// <summary>
 /// Returns at most ten of the oldest unsent alerts; Kind comes from the key prefix, lamps: or
 /// service:, and any other key is treated as message.
 /// </summary>
 public IReadOnlyList<PendingOwnerAlert> Pending(){using var db=new SqliteConnection(connectionString);db.Open();using var c=db.CreateCommand();c.CommandText="SELECT id,sender,body,event_key FROM owner_alert_outbox WHERE sent_at IS NULL ORDER BY created_at,id LIMIT 10";var alerts=new List<PendingOwnerAlert>();using var r=c.ExecuteReader();while(r.Read())alerts.Add(new(Guid.Parse(r.GetString(0)),r.GetString(1),r.GetString(2),r.GetString(3).StartsWith("lamps:",StringComparison.Ordinal)?"lamps":r.GetString(3).StartsWith("service:",StringComparison.Ordinal)?"service":"message"));return alerts;}
 /// <summary>
 /// Only an unsent row is updated, so a second acknowledgement keeps the first sent time and an
 /// unknown id changes nothing.
 /// </summary>
 public void Acknowledge(Guid id){using var db=new SqliteConnection(connectionString);db.Open();using var c=db.CreateCommand();c.CommandText="UPDATE owner_alert_outbox SET sent_at=$at WHERE id=$id AND sent_at IS NULL";c.Parameters.AddWithValue("$id",id.ToString());c.Parameters.AddWithValue("$at",DateTimeOffset.UtcNow.ToString("O"));c.ExecuteNonQuery();}
}
