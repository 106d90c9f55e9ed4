/*
 * Reads a customer's history from SQLite. The short form returns only the last three tanning
 * sessions. The full form merges sessions, sales, refunds and account events into pages of fifty.
 * Ensure adds the customer columns and indexes these queries use. Every read first checks the
 * session through WorkforceStore, and the full history also requires an owner. Every branch
 * projects the same fourteen columns, so Read can map any row into a CustomerActivity.
 */
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Customers;
public sealed class CustomerActivityStore(string connectionString, Func<LocalSession?> session)
{
    private string connectionString=connectionString; private Func<LocalSession?> session=session;
    /// <summary>
    /// ended times 1000 gives milliseconds, matching the other branches. seconds is the session
    /// length: started 100 and ended 1300 give 1200. sort_id breaks ties between rows with equal
    /// times and keeps rows from different sources distinct.
    /// </summary>
    private const string SessionsSql="SELECT 'CustomerTanningSession' AS kind,ended*1000 AS at,actor,'' AS description,bed_number AS bed,bed_name,ended-started AS seconds,NULL AS amount,'' AS currency,NULL AS mb,NULL AS ma,NULL AS cb,NULL AS ca,'session:'||id AS sort_id FROM tanning_sessions WHERE customer_id=$id";
    /// <summary>
    /// Column names come from the second field of each table_info row. Each column is added only
    /// when it is missing, so running this again leaves the schema unchanged.
    /// </summary>
    internal static void Ensure(SqliteConnection db)
    {using SqliteCommand c=db.CreateCommand();c.CommandText="PRAGMA table_info(tanning_sessions)";var names=new HashSet<string>();using(SqliteDataReader r=c.ExecuteReader())while(r.Read())names.Add(r.GetString(1));
        if(!names.Contains("customer_id")){c.CommandText="ALTER TABLE tanning_sessions ADD COLUMN customer_id TEXT REFERENCES customers(id)";c.ExecuteNonQuery();}
        if(!names.Contains("bed_name")){c.CommandText="ALTER TABLE tanning_sessions ADD COLUMN bed_name TEXT NOT NULL DEFAULT ''";c.ExecuteNonQuery();}
        c.CommandText="CREATE INDEX IF NOT EXISTS sessions_customer_time ON tanning_sessions(customer_id,ended DESC,id); CREATE INDEX IF NOT EXISTS refunds_sale ON financial_refunds(sale_id); CREATE INDEX IF NOT EXISTS sales_customer_time ON financial_sales(customer_id,paid_at DESC,id); PRAGMA user_version=13";c.ExecuteNonQuery();}
    private SqliteConnection Open(){var db=new SqliteConnection(connectionString);db.Open();return db;}
    /// <summary>
    /// A null session fails the owner test too, because IsOwner must be exactly true.
    /// </summary>
    private void Authorize(bool owner){new WorkforceStore(connectionString,session,null).CheckSession();if(owner&&session()?.IsOwner!=true)throw new ClientException("ManagementOnly");}
    /// <summary>
    /// Positions follow the shared projection. Bed, amount and the before/after values map to null
    /// when empty, and sort_id at position 13 is not read.
    /// </summary>
    private static CustomerActivity Read(SqliteDataReader r)=>new CustomerActivity(r.GetString(0),DateTimeOffset.FromUnixTimeMilliseconds(r.GetInt64(1)),r.GetString(2),r.GetString(3),r.IsDBNull(4)?null:r.GetInt32(4),r.GetString(5),
        r.GetInt64(6),r.IsDBNull(7)?null:r.GetInt64(7),r.GetString(8),r.IsDBNull(9)?null:r.GetInt64(9),r.IsDBNull(10)?null:r.GetInt64(10),r.IsDBNull(11)?null:r.GetInt64(11),
        r.IsDBNull(12)?null:r.GetInt64(12));
    /// <summary>
    /// Needs no owner rights. Rows are sorted newest first, with sort_id deciding ties, and only
    /// three are kept.
    /// </summary>
    public IReadOnlyList<CustomerActivity> LastSessions(Guid customer)
    {Authorize(false);using var db=Open();using var c=db.CreateCommand();c.CommandText=SessionsSql+" ORDER BY at DESC,sort_id DESC LIMIT 3";c.Parameters.AddWithValue("$id",customer.ToString());using var r=c.ExecuteReader();var items=new List<CustomerActivity>();while(r.Read())items.Add(Read(r));return items;}
    public CustomerActivityPage ReadFull(Guid customer,int page=1)
    {Authorize(true);using var db=Open();using var tx=db.BeginTransaction();using var c=db.CreateCommand();c.Transaction=tx;
        // The 'Shop' category maps to a shop purchase, and any other category to a tanning
        // purchase. Refunds take bed and currency from their sale and store a negated amount.
        // Account events convert occurred_at from Julian days to Unix milliseconds, where
        // 2440587.5 is the Julian day of the Unix epoch.
        var union=SessionsSql+" UNION ALL SELECT CASE category WHEN 'Shop' THEN 'CustomerShopPurchase' ELSE 'CustomerTanningPurchase' END,paid_at,actor,description,bed_number,bed_name,0,amount_minor,currency,NULL,NULL,NULL,NULL,'sale:'||id FROM financial_sales WHERE customer_id=$id\n UNION ALL SELECT 'CustomerRefund',r.refunded_at,r.actor,r.reason,s.bed_number,s.bed_name,0,-r.amount_minor,s.currency,NULL,NULL,NULL,NULL,'refund:'||r.id FROM financial_refunds r JOIN financial_sales s ON s.id=r.sale_id WHERE s.customer_id=$id\n UNION ALL SELECT action,CAST(ROUND((julianday(occurred_at)-2440587.5)*86400000) AS INTEGER),actor,reason,NULL,'',0,NULL,'',minutes_before,minutes_after,money_before,money_after,'account:'||id FROM customer_events WHERE customer_id=$id";
        c.CommandText="SELECT count(*) FROM ("+union+")";c.Parameters.AddWithValue("$id",customer.ToString());int total=Convert.ToInt32(c.ExecuteScalar());
        // The page is clamped to the range from 1 to the last page. A total of 120 gives 3 pages,
        // so a request for page 7 becomes 3 with offset 100. A total of 0 gives page 1, and the
        // clamped page is the one returned.
        page=Math.Clamp(page,1,Math.Max(1,(total+49)/50));c.CommandText="SELECT * FROM ("+union+") ORDER BY at DESC,sort_id DESC LIMIT 50 OFFSET $offset";c.Parameters.AddWithValue("$offset",(page-1)*50);using var r=c.ExecuteReader();var items=new List<CustomerActivity>();while(r.Read())items.Add(Read(r));r.Close();tx.Commit();return new(items,total,page);
    }
}
