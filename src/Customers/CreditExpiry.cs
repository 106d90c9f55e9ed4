using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Customers;

/// <summary>
/// Credit bought with an offer is kept as a lot that expires after the offer's months; balance held
/// without a lot never expires. Bookings record what they took from each lot so a cancel or edit can
/// give it back, less what has expired meanwhile.
/// </summary>
internal static class CreditExpiry
{
    internal static void Ensure(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = """
CREATE TABLE IF NOT EXISTS credit_lots(id INTEGER PRIMARY KEY,customer_id TEXT NOT NULL REFERENCES customers(id),mode TEXT NOT NULL,
    units INTEGER NOT NULL CHECK(units>0),remaining INTEGER NOT NULL CHECK(remaining>=0),purchased_at TEXT NOT NULL,expires_at INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS credit_lot_uses(queue_id TEXT NOT NULL,lot_id INTEGER NOT NULL REFERENCES credit_lots(id),
    units INTEGER NOT NULL CHECK(units>=0),PRIMARY KEY(queue_id,lot_id));
""";
        c.ExecuteNonQuery();
    }

    /// <summary>Runs Maintain on its own connection and commits, so the expiry stays even when the caller's transaction does not.</summary>
    public static void Prepare(string connectionString, DateTimeOffset now, Guid? customer)
    {
        using var db = new SqliteConnection(connectionString); db.Open();
        using var tx = db.BeginTransaction(); Maintain(db, tx, now, customer); tx.Commit();
    }

    /// <summary>
    /// Takes what is left of each expired lot off the balance (never below zero), with one CreditExpired event per lot.
    /// </summary>
    public static void Maintain(SqliteConnection db, SqliteTransaction tx, DateTimeOffset now, Guid? customer)
    {
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT id,customer_id,mode,remaining FROM credit_lots WHERE remaining>0 AND expires_at<=$now AND ($customer IS NULL OR customer_id=$customer)";
        c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
        c.Parameters.AddWithValue("$customer", (object?)customer?.ToString() ?? DBNull.Value);
        var lots = new List<(long Id, string Customer, string Mode, long Remaining)>();
        using (var r = c.ExecuteReader()) while (r.Read()) lots.Add((r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetInt64(3)));
        foreach (var lot in lots)
        {
            c.Parameters.Clear();
            // The event reads the balances before the update, so it holds both the before and after values.
            c.CommandText = """
UPDATE credit_lots SET remaining=0 WHERE id=$lot;
INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after)
SELECT id,'CreditExpired',$actor,$now,$lot,minute_balance,max(0,minute_balance-$minutes),money_balance_minor,max(0,money_balance_minor-$money),staff_remaining,staff_remaining FROM customers WHERE id=$customer;
UPDATE customers SET minute_balance=max(0,minute_balance-$minutes),money_balance_minor=max(0,money_balance_minor-$money),revision=revision+1,updated_by=$actor,updated_at=$now WHERE id=$customer;
""";
            c.Parameters.AddWithValue("$lot", lot.Id); c.Parameters.AddWithValue("$customer", lot.Customer);
            c.Parameters.AddWithValue("$actor", "Credit expiry"); c.Parameters.AddWithValue("$now", now.ToString("O"));
            c.Parameters.AddWithValue("$minutes", lot.Mode == nameof(BillingMode.Minutes) ? lot.Remaining : 0);
            c.Parameters.AddWithValue("$money", lot.Mode == nameof(BillingMode.MoneyBalance) ? lot.Remaining : 0);
            c.ExecuteNonQuery();
        }
    }

    public static void Purchase(SqliteConnection db, SqliteTransaction tx, Guid customer, BillingMode mode, long units, DateTimeOffset now, int expiryMonths)
    {
        if (units <= 0) return;
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "INSERT INTO credit_lots(customer_id,mode,units,remaining,purchased_at,expires_at) VALUES($customer,$mode,$units,$units,$now,$expires)";
        c.Parameters.AddWithValue("$customer", customer.ToString()); c.Parameters.AddWithValue("$mode", mode.ToString());
        c.Parameters.AddWithValue("$units", units); c.Parameters.AddWithValue("$now", now.ToString("O"));
        c.Parameters.AddWithValue("$expires", now.AddMonths(expiryMonths).ToUnixTimeMilliseconds()); c.ExecuteNonQuery();
    }

    /// <summary>Takes units from the earliest expiring lots first; what the lots cannot cover came from balance without a lot.</summary>
    public static void Consume(SqliteConnection db, SqliteTransaction tx, Guid customer, BillingMode mode, long units, Guid queueId)
    {
        if (units <= 0) return;
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT id,remaining FROM credit_lots WHERE customer_id=$customer AND mode=$mode AND remaining>0 ORDER BY expires_at,id";
        c.Parameters.AddWithValue("$customer", customer.ToString()); c.Parameters.AddWithValue("$mode", mode.ToString());
        var lots = new List<(long Id, long Remaining)>();
        using (var r = c.ExecuteReader()) while (r.Read()) lots.Add((r.GetInt64(0), r.GetInt64(1)));
        foreach (var lot in lots)
        {
            if (units <= 0) break;
            var part = Math.Min(units, lot.Remaining); units -= part;
            Move(c, Take, queueId, lot.Id, part);
        }
    }

    /// <summary>What Restore would give back, without writing: the units less what this booking took from expired lots.</summary>
    public static long Refundable(SqliteConnection db, SqliteTransaction tx, Guid queueId, long units, DateTimeOffset now) =>
        units - Math.Min(units, Uses(db, tx, queueId, now).Where(u => u.Expired).Sum(u => u.Units));

    /// <summary>
    /// Gives back up to <paramref name="units"/> of what the booking took. Units from lots expired by now are lost; the rest
    /// go back to its unexpired lots, latest expiry first, and what is left was lot-less balance. Returns the units given back.
    /// </summary>
    public static long Restore(SqliteConnection db, SqliteTransaction tx, Guid customer, BillingMode mode, Guid queueId, long units, DateTimeOffset now)
    {
        var uses = Uses(db, tx, queueId, now);
        var lost = Math.Min(units, uses.Where(u => u.Expired).Sum(u => u.Units));
        using var c = db.CreateCommand(); c.Transaction = tx;
        long left = lost, rest = units - lost;
        foreach (var use in uses.Where(u => u.Expired))
        {
            var part = Math.Min(left, use.Units); left -= part;
            if (part > 0) Move(c, Drop, queueId, use.Lot, part);
        }
        foreach (var use in uses.Where(u => !u.Expired).Reverse())
        {
            var part = Math.Min(rest, use.Units); rest -= part;
            if (part > 0) Move(c, Give, queueId, use.Lot, part);
        }
        return units - lost;
    }

    /// <summary>The booking's takes per lot, earliest expiry first.</summary>
    private static List<(long Lot, long Units, bool Expired)> Uses(SqliteConnection db, SqliteTransaction tx, Guid queueId, DateTimeOffset now)
    {
        using var c = db.CreateCommand(); c.Transaction = tx;
        c.CommandText = "SELECT u.lot_id,u.units,l.expires_at<=$now FROM credit_lot_uses u JOIN credit_lots l ON l.id=u.lot_id WHERE u.queue_id=$queue ORDER BY l.expires_at,l.id";
        c.Parameters.AddWithValue("$queue", queueId.ToString()); c.Parameters.AddWithValue("$now", now.ToUnixTimeMilliseconds());
        var uses = new List<(long, long, bool)>();
        using var r = c.ExecuteReader(); while (r.Read()) uses.Add((r.GetInt64(0), r.GetInt64(1), r.GetBoolean(2)));
        return uses;
    }

    // Take moves units from a lot to the booking; Give moves them back; Drop only forgets them, for lots that expired.
    private const string Take = "INSERT INTO credit_lot_uses(queue_id,lot_id,units) VALUES($queue,$lot,$units) ON CONFLICT(queue_id,lot_id) DO UPDATE SET units=units+$units; UPDATE credit_lots SET remaining=remaining-$units WHERE id=$lot",
        Drop = "UPDATE credit_lot_uses SET units=units-$units WHERE queue_id=$queue AND lot_id=$lot", Give = Drop + "; UPDATE credit_lots SET remaining=remaining+$units WHERE id=$lot";

    private static void Move(SqliteCommand c, string sql, Guid queueId, long lot, long units)
    {
        c.Parameters.Clear(); c.CommandText = sql;
        c.Parameters.AddWithValue("$queue", queueId.ToString()); c.Parameters.AddWithValue("$lot", lot); c.Parameters.AddWithValue("$units", units);
        c.ExecuteNonQuery();
    }
}
