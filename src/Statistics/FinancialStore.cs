/*
 * Records sales and refunds in two SQLite tables and builds period revenue reports from them.
 * Every public instance method first checks the session through a WorkforceStore built on the same
 * connection string and session delegate; refunds, filters and reports also require an owner
 * session. RecordSale and RecordRefund each run in one transaction. They look up the id first, so
 * a resent identical entry returns false instead of duplicating, and then validate against the
 * configured currency, customers, beds or earlier refunds before inserting. Read merges sales and
 * negated refunds into one payment list, then folds it into date buckets, per-bed totals and
 * per-customer totals.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Statistics;

public sealed class FinancialStore
{
    private readonly string connectionString;
    /// <summary>
    /// Invoked on every check rather than captured once, so each call sees the current session; a
    /// null result means no session.
    /// </summary>
    private readonly Func<LocalSession?> session;

    public FinancialStore(string connectionString, Func<LocalSession?> session)
    {
        this.connectionString = connectionString;
        this.session = session;
    }

    /// <summary>
    /// Idempotent schema setup: tables and indexes are created only if absent, while user_version
    /// is set to 10 on every run. The CHECK constraints repeat the category and positive-amount
    /// rules that RecordSale and RecordRefund validate in code.
    /// </summary>
    internal static void Ensure(SqliteConnection db)
    {
        using var create = db.CreateCommand();
        create.CommandText = """
CREATE TABLE IF NOT EXISTS financial_sales(id TEXT PRIMARY KEY,paid_at INTEGER NOT NULL,category TEXT NOT NULL CHECK(category IN('Tanning','Shop')),
    amount_minor INTEGER NOT NULL CHECK(amount_minor>0),currency TEXT NOT NULL,customer_id TEXT REFERENCES customers(id),customer_name TEXT NOT NULL,
    bed_number INTEGER REFERENCES beds(number),bed_name TEXT NOT NULL,description TEXT NOT NULL,actor TEXT NOT NULL,recorded_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS financial_sales_period ON financial_sales(currency,paid_at,bed_number);
CREATE TABLE IF NOT EXISTS financial_refunds(id TEXT PRIMARY KEY,sale_id TEXT NOT NULL REFERENCES financial_sales(id),refunded_at INTEGER NOT NULL,
    amount_minor INTEGER NOT NULL CHECK(amount_minor>0),reason TEXT NOT NULL,actor TEXT NOT NULL,recorded_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS financial_refunds_period ON financial_refunds(refunded_at,sale_id);
PRAGMA user_version=10;
""";
        create.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        // Foreign keys are switched on for every connection, because SQLite leaves them off by
        // default; this makes customer_id, bed_number and sale_id references enforced on insert.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { ForeignKeys = true }.ToString());
        db.Open();
        return db;
    }

    private string Actor(bool owner)
    {
        new WorkforceStore(connectionString, session).CheckSession();
        // A null session or a non-owner session both fail this test, so owner-only operations
        // throw ManagementOnly in either case.
        if (owner && session()?.IsOwner != true)
            throw new ClientException("ManagementOnly");
        return session()!.Actor;
    }

    private static string Currency(string value)
    {
        // Normalises before checking, so " gbp " becomes "GBP", while "GB" or "GBP1" throw
        // FinanceInvalid; only exactly three ASCII letters pass.
        value = value.Trim().ToUpperInvariant();
        if (value.Length != 3 || value.Any(c => c is < 'A' or > 'Z'))
            throw new ClientException("FinanceInvalid");
        return value;
    }

    /// <summary>
    /// Reads the configured currency from the JSON payload of the singleton pricing row and falls
    /// back to GBP when no string payload is found. The optional transaction lets the read join the
    /// caller's transaction.
    /// </summary>
    private static string CurrentCurrency(SqliteConnection db, SqliteTransaction? tx = null)
    {
        using var select = db.CreateCommand();
        select.Transaction = tx;
        select.CommandText = "SELECT payload FROM pricing_configuration WHERE singleton=1";
        if (select.ExecuteScalar() is not string json)
            return "GBP";
        using var document = JsonDocument.Parse(json);
        // The stored value goes through the same normalisation, and a payload without a Currency
        // property throws from GetProperty.
        return Currency(document.RootElement.GetProperty("Currency").GetString()!);
    }

    /// <summary>
    /// Returns true when a row was inserted and false when a sale with this id and identical fields
    /// already exists; a reused id with any differing field throws.
    /// </summary>
    public bool RecordSale(SaleEntry input)
    {
        var actor = Actor(false);
        var currency = Currency(input.Currency);
        var description = input.Description.Trim();
        var at = input.PaidAt.ToUnixTimeMilliseconds();
        // Amounts must lie within 1 to 100,000,000 minor units, and trimmed descriptions within 1
        // to 250 characters. The payment time may be at most one minute ahead of now, and a bed
        // must be 1 to 16 or absent. Shop sales may not name a bed, while tanning sales may omit
        // one.
        if (input.Id == Guid.Empty
            || !Enum.IsDefined(input.Category)
            || input.AmountMinor is < 1 or > 100_000_000
            || description is { Length: < 1 or > 250 }
            || input.PaidAt > DateTimeOffset.UtcNow.AddMinutes(1)
            || input.BedNumber is < 1 or > 16 ||
            input.Category == RevenueCategory.Shop && input.BedNumber is not null)
            throw new ClientException("FinanceInvalid");

        using var db = Open();
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT paid_at,category,amount_minor,currency,customer_id,bed_number,description FROM financial_sales WHERE id=$id";
        command.Parameters.AddWithValue("$id", input.Id.ToString());
        using (var read = command.ExecuteReader())
        {
            if (read.Read())
            {
                // The replay check compares the caller's inputs only; stored customer name, bed
                // name and actor are not part of it.
                if (read.GetInt64(0) == at && read.GetString(1) == input.Category.ToString() && read.GetInt64(2) == input.AmountMinor
                    && read.GetString(3) == currency
                    && (read.IsDBNull(4) ? null : read.GetString(4)) == input.CustomerId?.ToString()
                    && (read.IsDBNull(5) ? null : read.GetInt32(5)) == input.BedNumber && read.GetString(6) == description)
                    return false;
                throw new ClientException("FinanceInvalid");
            }
        }

        // Checked inside the same transaction, so a sale entered under an old currency setting is
        // rejected with FinanceCurrencyChanged.
        if (currency != CurrentCurrency(db, tx))
            throw new ClientException("FinanceCurrencyChanged");
        // Customer and bed names are copied into the row at sale time, and reports read them from
        // there; without a customer or bed they stay empty strings.
        var customer = "";
        var bedName = "";
        if (input.CustomerId is { } customerId)
        {
            // The customer must exist and be active. The earlier $id parameter stays bound, and
            // the query ignores it.
            command.CommandText = "SELECT first_name || ' ' || last_name FROM customers WHERE id=$customer AND is_inactive=0";
            command.Parameters.AddWithValue("$customer", customerId.ToString());
            customer = command.ExecuteScalar() as string ?? throw new ClientException("FinanceInvalid");
        }
        if (input.BedNumber is { } bedNumber)
        {
            // Only beds that have a controller assigned can take a sale.
            command.CommandText = "SELECT name FROM beds WHERE number=$bed AND controller_id IS NOT NULL";
            command.Parameters.AddWithValue("$bed", bedNumber);
            bedName = command.ExecuteScalar() as string ?? throw new ClientException("FinanceInvalid");
        }
        // Cleared because $id, $customer and $bed are already bound from the lookups, and the
        // insert binds its own full set.
        command.Parameters.Clear();
        command.CommandText = """
INSERT INTO financial_sales(id,paid_at,category,amount_minor,currency,customer_id,customer_name,bed_number,bed_name,description,actor,recorded_at)
VALUES($id,$paid,$category,$amount,$currency,$customer,$name,$bed,$bedname,$description,$actor,$now)
""";
        command.Parameters.AddWithValue("$id", input.Id.ToString());
        command.Parameters.AddWithValue("$paid", at);
        command.Parameters.AddWithValue("$category", input.Category.ToString());
        command.Parameters.AddWithValue("$amount", input.AmountMinor);
        command.Parameters.AddWithValue("$currency", currency);
        command.Parameters.AddWithValue("$customer", (object?)input.CustomerId?.ToString() ?? DBNull.Value);
        command.Parameters.AddWithValue("$name", customer);
        command.Parameters.AddWithValue("$bed", (object?)input.BedNumber ?? DBNull.Value);
        command.Parameters.AddWithValue("$bedname", bedName);
        command.Parameters.AddWithValue("$description", description);
        command.Parameters.AddWithValue("$actor", actor);
        // recorded_at holds the wall-clock time of entry as ISO 8601 text, separate from the
        // caller-supplied paid_at.
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Owner-only and replay-safe in the same way as RecordSale. A refund may not predate its sale,
    /// and the refunds for one sale may not add up to more than the sale amount.
    /// </summary>
    public bool RecordRefund(Guid id, Guid saleId, DateTimeOffset refundedAt, long amountMinor, string reason)
    {
        var actor = Actor(true);
        reason = reason.Trim();
        var at = refundedAt.ToUnixTimeMilliseconds();
        if (id == Guid.Empty || amountMinor is < 1 or > 100_000_000
            || reason is { Length: < 1 or > 500 } || refundedAt > DateTimeOffset.UtcNow.AddMinutes(1))
            throw new ClientException("FinanceInvalid");

        using var db = Open();
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT sale_id,refunded_at,amount_minor,reason FROM financial_refunds WHERE id=$id";
        command.Parameters.AddWithValue("$id", id.ToString());
        using (var read = command.ExecuteReader())
        {
            if (read.Read())
            {
                if (read.GetString(0) == saleId.ToString() && read.GetInt64(1) == at
                    && read.GetInt64(2) == amountMinor && read.GetString(3) == reason)
                    return false;
                throw new ClientException("FinanceInvalid");
            }
        }
        // Parameters are not cleared in this method, so $id from the replay lookup and $sale bound
        // here are reused by the final insert.
        command.CommandText = "SELECT amount_minor,paid_at FROM financial_sales WHERE id=$sale";
        command.Parameters.AddWithValue("$sale", saleId.ToString());
        var originalMinor = 0L;
        using (var read = command.ExecuteReader())
        {
            // An unknown sale or a refund time earlier than the sale's paid_at both throw
            // FinanceInvalid.
            if (!read.Read() || read.GetInt64(1) > at)
                throw new ClientException("FinanceInvalid");
            originalMinor = read.GetInt64(0);
        }
        command.CommandText = "SELECT COALESCE(SUM(amount_minor),0) FROM financial_refunds WHERE sale_id=$sale";
        // Example: with a sale of 1000 and 600 already refunded, a new 500 gives 1100 and throws,
        // while 400 reaches exactly 1000 and passes.
        if ((long)command.ExecuteScalar()! + amountMinor > originalMinor)
            throw new ClientException("FinanceRefundExceeded");
        command.CommandText = """
INSERT INTO financial_refunds(id,sale_id,refunded_at,amount_minor,reason,actor,recorded_at)
VALUES($id,$sale,$at,$amount,$reason,$actor,$now)
""";
        command.Parameters.AddWithValue("$at", at);
        command.Parameters.AddWithValue("$amount", amountMinor);
        command.Parameters.AddWithValue("$reason", reason);
        command.Parameters.AddWithValue("$actor", actor);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        tx.Commit();
        return true;
    }

    /// <summary>
    /// Returns the configured currency, every currency ever recorded plus the configured one, and
    /// all beds ordered by number, including beds without a controller.
    /// </summary>
    public FinancialFilters Filters()
    {
        Actor(true);
        using var db = Open();
        using var tx = db.BeginTransaction();
        var configured = CurrentCurrency(db, tx);
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT DISTINCT currency FROM financial_sales ORDER BY currency";
        // The SortedSet keeps the currency list de-duplicated and alphabetical even when the
        // configured currency has no sales yet.
        var currencies = new SortedSet<string> { configured };
        using (var read = command.ExecuteReader())
            while (read.Read()) currencies.Add(read.GetString(0));
        command.CommandText = "SELECT number,name FROM beds ORDER BY number";
        var beds = new List<RevenueBedChoice>();
        using (var read = command.ExecuteReader())
            while (read.Read()) beds.Add(new(read.GetInt32(0), read.GetString(1)));
        tx.Commit();
        return new(configured, currencies.ToArray(), beds);
    }

    /// <summary>
    /// Week periods run Monday to Sunday, because DayOfWeek counts Sunday as 0. A Sunday steps back
    /// (0+6)%7=6 days, and a Wednesday steps back (3+6)%7=3 days. Month periods span the first to
    /// the last day of the month, and Year periods span January 1 to December 31.
    /// </summary>
    public static (DateOnly Start, DateOnly End) PeriodRange(FinancialPeriod period, DateOnly anchor)
    {
        if (!Enum.IsDefined(period) || anchor.Year is < 1900 or > 2199)
            throw new ClientException("StatisticsRangeInvalid");
        var start = period == FinancialPeriod.Week ? anchor.AddDays(-(((int)anchor.DayOfWeek + 6) % 7))
            : period == FinancialPeriod.Month ? new DateOnly(anchor.Year, anchor.Month, 1) : new DateOnly(anchor.Year, 1, 1);
        var end = period == FinancialPeriod.Week ? start.AddDays(6)
            : period == FinancialPeriod.Month ? start.AddMonths(1).AddDays(-1) : start.AddYears(1).AddDays(-1);
        return (start, end);
    }

    /// <summary>
    /// The bed filter reads as follows: null means all sales, 0 means tanning sales with no bed,
    /// and 1 to 16 means that bed only.
    /// </summary>
    public FinancialReport Read(FinancialPeriod period, DateOnly anchor, string currency, int? bed = null)
    {
        Actor(true);
        currency = Currency(currency);
        var (start, end) = PeriodRange(period, anchor);
        if (bed is < 0 or > 16)
            throw new ClientException("FinanceInvalid");
        // Bounds run half-open, from local midnight on the start day to local midnight after the
        // end day, using the machine's time zone, in Unix milliseconds to match paid_at and
        // refunded_at.
        var low = new DateTimeOffset(start.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)).ToUnixTimeMilliseconds();
        var high = new DateTimeOffset(end.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)).ToUnixTimeMilliseconds();

        using var db = Open();
        using var tx = db.BeginTransaction();
        using var command = db.CreateCommand();
        command.Transaction = tx;
        // The same filter is appended to both halves of the union and tests the parent sale, so
        // refunds follow their sale's bed and category. Refunds are selected by refund time, so a
        // refund can fall in a different period than its sale.
        var bedFilter = bed == 0 ? " AND s.category='Tanning' AND s.bed_number IS NULL" : bed is not null ? " AND s.bed_number=$bed" : "";
        command.CommandText = """
SELECT s.paid_at,s.category,s.amount_minor,s.customer_id,s.customer_name,s.bed_number,s.bed_name
FROM financial_sales s WHERE s.currency=$currency AND s.paid_at>=$start AND s.paid_at<$end
""" + bedFilter + """
 UNION ALL
SELECT r.refunded_at,s.category,-r.amount_minor,s.customer_id,s.customer_name,s.bed_number,s.bed_name
FROM financial_refunds r JOIN financial_sales s ON s.id=r.sale_id
WHERE s.currency=$currency AND r.refunded_at>=$start AND r.refunded_at<$end
""" + bedFilter;
        command.Parameters.AddWithValue("$currency", currency);
        command.Parameters.AddWithValue("$start", low);
        command.Parameters.AddWithValue("$end", high);
        // Bound only for a positive bed, because the filter for 0 uses no parameter.
        if (bed is > 0)
            command.Parameters.AddWithValue("$bed", bed.Value);
        var payments = new List<Payment>();
        using (var read = command.ExecuteReader())
            while (read.Read())
                payments.Add(new(
                    read.GetInt64(0), Enum.Parse<RevenueCategory>(read.GetString(1)), read.GetInt64(2),
                    read.IsDBNull(3) ? null : Guid.Parse(read.GetString(3)), read.GetString(4),
                    read.IsDBNull(5) ? null : read.GetInt32(5), read.GetString(6)));
        tx.Commit();

        var buckets = new List<RevenueBucket>();
        // Each payment is keyed by its local calendar date, or by the first of its month for Year
        // periods, so keys line up with the loop cursor.
        var grouped = payments.GroupBy(x =>
        {
            var local = DateOnly.FromDateTime(DateTimeOffset.FromUnixTimeMilliseconds(x.At).LocalDateTime);
            return period == FinancialPeriod.Year ? new DateOnly(local.Year, local.Month, 1) : local;
        }).ToDictionary(x => x.Key, x => x.ToArray());
        // Emits a bucket for every step, even an empty one: a 30-day month yields 30 daily buckets
        // and a year yields 12 monthly ones.
        for (var cursor = start; cursor <= end; cursor = period == FinancialPeriod.Year ? cursor.AddMonths(1) : cursor.AddDays(1))
        {
            var items = grouped.GetValueOrDefault(cursor) ?? [];
            buckets.Add(new(cursor,
                items.Where(x => x.Category == RevenueCategory.Tanning).Sum(x => x.Amount),
                items.Where(x => x.Category == RevenueCategory.Shop).Sum(x => x.Amount)));
        }
        // Tanning payments are grouped by bed, with no-bed rows forming their own group. The name
        // comes from the group's latest payment, the sum is net of refunds, and the count covers
        // sales only.
        var beds = payments.Where(x => x.Category == RevenueCategory.Tanning)
            .GroupBy(x => x.Bed).Select(x => new BedRevenue(x.Key, x.OrderByDescending(y => y.At).First().BedName,
                x.Sum(y => y.Amount), x.Count(y => y.Amount > 0)))
            .OrderByDescending(x => x.RevenueMinor).ToArray();
        // Rows without a customer form one group. The last-activity time is the latest payment
        // including refunds, and tanning and shop totals are net.
        var customers = payments.GroupBy(x => x.Customer).Select(x => new CustomerRevenue(x.Key, x.OrderByDescending(y => y.At).First().Name,
            x.Where(y => y.Category == RevenueCategory.Tanning).Sum(y => y.Amount),
            x.Where(y => y.Category == RevenueCategory.Shop).Sum(y => y.Amount), x.Count(y => y.Amount > 0),
            DateTimeOffset.FromUnixTimeMilliseconds(x.Max(y => y.At))))
            .OrderByDescending(x => x.TotalMinor).ToArray();

        // Gross is the sum of sales only, and refunds are reported as a positive total. Category
        // totals are net, and the two counts split sales from refunds.
        return new(start, end, currency, payments.Where(x => x.Amount > 0).Sum(x => x.Amount),
            -payments.Where(x => x.Amount < 0).Sum(x => x.Amount), payments.Where(x => x.Category == RevenueCategory.Tanning).Sum(x => x.Amount),
            payments.Where(x => x.Category == RevenueCategory.Shop).Sum(x => x.Amount), payments.Count(x => x.Amount > 0),
            payments.Count(x => x.Amount < 0), buckets, beds, customers);
    }

    /// <summary>
    /// One merged row from the union query; Amount is negative for refunds.
    /// </summary>
    private sealed record Payment(long At, RevenueCategory Category, long Amount, Guid? Customer, string Name, int? Bed, string BedName);
}
