/*
 * Edits the bed, length or credit use of a booking that is still Waiting and has no live USB
 * command. QuoteEditIn prices the change against the saved settlement and the customer's current
 * balance and hashes its inputs into a token. EditQueue recomputes the quote in its own
 * transaction and requires it to equal the caller's. It then refunds or charges the cash
 * difference, moves credit, and rewrites the booking. Edit request ids are stored with their
 * payload so a retry returns the first result, and RefundQueueCash, shared with cancellation,
 * spreads refunds over every sale tied to a booking.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Customers;
using RalvaTec.Local.Pricing;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Checkout;

public sealed partial class CheckoutStore
{
    /// <summary>
    /// Prepares credit for the booking's customer on a separate connection, before the caller's
    /// transaction opens. A guest's NULL customer_id comes back as DBNull, not a string, so guests
    /// and unknown ids prepare nothing.
    /// </summary>
    private void PrepareQueueCredit(Guid queue)
    {
        using var db = Open();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT customer_id FROM tanning_queue WHERE id=$q";
        read.Parameters.AddWithValue("$q", queue.ToString());
        if (read.ExecuteScalar() is string customer) CreditExpiry.Prepare(connectionString, time.GetUtcNow(), Guid.Parse(customer));
    }

    /// <summary>
    /// Preview only: the transaction is disposed without Commit.
    /// </summary>
    public QueueEditQuote QuoteQueueEdit(Guid queue, int bed, int minutes, bool useCredit)
    {
        PrepareQueueCredit(queue);
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        return QuoteEditIn(db, tx, queue, bed, minutes, useCredit).Quote;
    }

    /// <summary>
    /// Returns the quote and the EditState behind it. NewPaid and NewCredit are totals after the
    /// edit; CashDelta and CreditDelta are the differences from what the booking already holds.
    /// </summary>
    private (QueueEditQuote Quote, EditState State) QuoteEditIn(SqliteConnection db, SqliteTransaction tx, Guid queue,
        int bed, int minutes, bool useCredit)
    {
        if (bed is < 1 or > 16 || minutes is < 1 or > 60) throw new ClientException("CheckoutInvalid");
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.Parameters.AddWithValue("$id", queue.ToString());
        // Needs a Waiting booking with a settlement row and no USB command other than a Rejected
        // one; otherwise QueueEditUnavailable.
        read.CommandText = """
SELECT q.number,q.customer_id,q.customer_name,q.bed_number,q.bed_name,q.minutes,q.paid_minor,q.credit_used,q.actor,q.booked_at,
    s.mode,s.currency,s.paid_credit,s.staff_credit,s.unlimited,s.sale_id,r.receipt
FROM tanning_queue q JOIN queue_settlements s ON s.queue_id=q.id JOIN checkout_receipts r ON r.id=q.checkout_id
WHERE q.id=$id AND q.status='Waiting' AND NOT EXISTS(SELECT 1 FROM usb_session_commands WHERE queue_id=q.id AND state<>'Rejected')
""";
        EditState state;
        using (var row = read.ExecuteReader())
        {
            if (!row.Read()) throw new ClientException("QueueEditUnavailable");
            state = new(new QueuedTanning(queue, row.GetInt64(0), row.IsDBNull(1) ? null : Guid.Parse(row.GetString(1)),
                    row.GetString(2), row.GetInt32(3), row.GetString(4), row.GetInt32(5), row.GetInt64(6), row.GetInt64(7),
                    row.GetString(8), DateTimeOffset.Parse(row.GetString(9)), 5, null),
                Enum.Parse<BillingMode>(row.GetString(10)), row.GetString(11), row.GetInt64(12), row.GetInt64(13),
                row.GetBoolean(14), row.IsDBNull(15) ? null : row.GetString(15),
                JsonSerializer.Deserialize<CheckoutReceipt>(row.GetString(16))!.Method, null);
        }
        state = state with { Account = AccountIn(db, tx, state.Entry.CustomerId) };
        read.CommandText = "SELECT name FROM beds WHERE number=$bed AND channel IS NOT NULL AND controller_id IN(SELECT id FROM assigned_controllers WHERE removed=0)";
        read.Parameters.AddWithValue("$bed", bed);
        var name = read.ExecuteScalar() as string ?? throw new ClientException("CheckoutBedChanged");
        read.CommandText = "SELECT payload FROM pricing_configuration WHERE singleton=1";
        var payload = read.ExecuteScalar() as string;
        var pricing = payload is null ? null : JsonSerializer.Deserialize<PricingConfiguration>(payload);
        // The pricing currency must still be the one the booking was settled in.
        if (pricing is null || pricing.Currency != state.Currency) throw new ClientException("FinanceCurrencyChanged");
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone).Date);
        // Unlike checkout, service accounts get no zero rate here; a bed without a positive rate
        // today refuses the edit.
        var rate = PricingAvailability.MinuteRate(pricing, today, bed);
        if (rate is not > 0) throw new ClientException("CheckoutPriceRequired");
        // Allowance bookings stay free, with no cash and no credit. Otherwise credit can reach the
        // current balance plus the credit this booking already holds, which the edit would
        // release.
        var allowance = state.Unlimited || state.Staff > 0;
        var balance = state.Account is null ? 0 : state.Mode == BillingMode.Minutes ? state.Account.Minutes : state.Account.Money;
        var required = state.Mode == BillingMode.Minutes ? minutes : Cost(rate.Value, minutes);
        var credit = !allowance && useCredit && state.Account is not null ? Math.Min(required, checked(balance + state.Credit)) : 0;
        // Example in money mode: old credit 300, new cost 450 and balance 100 give credit min(450,
        // 400)=400, paid 50, CashDelta 50 and CreditDelta 100. In minutes mode, paid is the cost
        // of the minutes that credit leaves uncovered.
        var paid = allowance ? 0 : state.Mode == BillingMode.Minutes ? Cost(rate.Value, minutes - credit) : required - credit;
        if (paid > 100_000_000) throw new ClientException("CheckoutInvalid");
        // The balance after the edit must stay within checkout's caps.
        if (checked(balance + state.Credit - credit) > (state.Mode == BillingMode.Minutes ? 1_000_000 : 100_000_000))
            throw new ClientException("CheckoutBalanceLimit");
        var quote = new QueueEditQuote("", queue, bed, minutes, useCredit, name, state.Currency, state.Mode, state.Method,
            paid - state.Entry.PaidMinor, credit - state.Credit, paid, credit, rate.Value);
        // When credit shrinks, CreditDelta becomes the negative of CreditExpiry.Refundable's
        // figure for the released amount, not the raw difference.
        if (credit < state.Credit)
            quote = quote with { CreditDelta = -CreditExpiry.Refundable(db, tx, queue, state.Credit - credit, time.GetUtcNow()) };
        // The token hashes the state, the quote with an empty token and today's date, so any
        // change to the booking, settlement, account, rate or date before EditQueue runs alters
        // it.
        var token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { State = state, Quote = quote, Today = today })));
        return (quote with { Token = token }, state);
    }

    /// <summary>
    /// Applies a quoted edit. The request id together with its payload (input plus actor) makes it
    /// idempotent: the same payload returns the stored quote, and a different payload under that id
    /// is refused.
    /// </summary>
    public QueueEditQuote EditQueue(QueueEditRequest input)
    {
        if (input.Id == Guid.Empty) throw new ClientException("CheckoutInvalid");
        PrepareQueueCredit(input.Quote.QueueId);
        using var db = Open(); using var tx = db.BeginTransaction(); var actor = Actor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        var payload = JsonSerializer.Serialize(new { Input = input, Actor = actor });
        write.CommandText = "SELECT payload,result FROM queue_edits WHERE id=$request";
        write.Parameters.AddWithValue("$request", input.Id.ToString());
        using (var row = write.ExecuteReader())
            if (row.Read())
            {
                if (row.GetString(0) != payload) throw new ClientException("CheckoutInvalid");
                return JsonSerializer.Deserialize<QueueEditQuote>(row.GetString(1))!;
            }
        var (quote, state) = QuoteEditIn(db, tx, input.Quote.QueueId, input.Quote.Bed, input.Quote.Minutes, input.Quote.UseCredit);
        // Record equality, token included, rejects a quote that no longer matches with
        // CheckoutChanged.
        if (quote != input.Quote) throw new ClientException("CheckoutChanged");
        var now = time.GetUtcNow(); var queue = quote.QueueId.ToString();
        write.Parameters.AddWithValue("$q", queue); write.Parameters.AddWithValue("$actor", actor);
        write.Parameters.AddWithValue("$now", now.ToString("O"));
        // Linking the original sale lets RefundQueueCash treat it like any top-up; INSERT OR
        // IGNORE makes this a no-op once it is linked.
        if (state.Sale is not null)
        {
            write.CommandText = "INSERT OR IGNORE INTO queue_edit_sales(queue_id,sale_id) VALUES($q,$sale)";
            write.Parameters.AddWithValue("$sale", state.Sale); write.ExecuteNonQuery();
        }
        if (quote.CashDelta < 0) RefundQueueCash(db, tx, queue, state.Sale, -quote.CashDelta, actor, now, "Queue edit: " + input.Id);
        // A dearer edit records a Tanning sale for only the difference and links it to the
        // booking. It becomes the settlement's sale only when none was recorded before.
        if (quote.CashDelta > 0)
        {
            var line = new CheckoutLine(new CartItem(CartItemKind.Tanning, quote.QueueId, 1, quote.Bed, quote.Minutes, 5, null),
                quote.BedName, quote.Rate, quote.CashDelta, 0, 0, 0, 0, 0, 12);
            var sale = RecordPayment(db, tx, line, actor, now, quote.Currency, state.Entry.CustomerId, state.Entry.CustomerName);
            write.CommandText = "INSERT INTO queue_edit_sales(queue_id,sale_id) VALUES($q,$newSale); UPDATE queue_settlements SET sale_id=COALESCE(sale_id,$newSale) WHERE queue_id=$q";
            write.Parameters.AddWithValue("$newSale", sale.ToString()); write.ExecuteNonQuery();
        }
        if (state.Entry.CustomerId is { } customer)
        {
            // Credit lots move by the change in credit held: more is consumed, and less is
            // restored at the current time.
            var delta = quote.NewCredit - state.Credit;
            if (delta > 0) CreditExpiry.Consume(db, tx, customer, state.Mode, delta, quote.QueueId);
            if (delta < 0) CreditExpiry.Restore(db, tx, customer, state.Mode, quote.QueueId, -delta, now);
        }
        var account = state.Account;
        // The balance of the booking's mode moves by CreditDelta, so a CreditDelta of 100 lowers
        // money_balance_minor by 100; the event shows staff_remaining unchanged.
        if (account is not null && quote.CreditDelta != 0)
        {
            write.Parameters.AddWithValue("$customer", state.Entry.CustomerId!.Value.ToString());
            write.Parameters.AddWithValue("$minutesBalance", account.Minutes - (state.Mode == BillingMode.Minutes ? quote.CreditDelta : 0));
            write.Parameters.AddWithValue("$money", account.Money - (state.Mode == BillingMode.MoneyBalance ? quote.CreditDelta : 0));
            write.CommandText = "UPDATE customers SET minute_balance=$minutesBalance,money_balance_minor=$money,revision=revision+1,updated_by=$actor,updated_at=$now WHERE id=$customer";
            write.ExecuteNonQuery();
            write.Parameters.AddWithValue("$mb", account.Minutes); write.Parameters.AddWithValue("$cb", account.Money);
            write.Parameters.AddWithValue("$staff", account.Remaining);
            write.CommandText = "INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after) VALUES($customer,'QueueBookingEdited',$actor,$now,$q,$mb,$minutesBalance,$cb,$money,$staff,$staff)";
            write.ExecuteNonQuery();
        }
        // credit_used keeps the full session value for allowance bookings (minutes or cost, by
        // mode) and the new credit otherwise; paid_credit always takes the new credit.
        var used = state.Unlimited || state.Staff > 0
            ? state.Mode == BillingMode.Minutes ? quote.Minutes : Cost(quote.Rate, quote.Minutes) : quote.NewCredit;
        write.Parameters.AddWithValue("$bed", quote.Bed); write.Parameters.AddWithValue("$name", quote.BedName);
        write.Parameters.AddWithValue("$minutes", quote.Minutes); write.Parameters.AddWithValue("$paid", quote.NewPaid);
        write.Parameters.AddWithValue("$used", used); write.Parameters.AddWithValue("$credit", quote.NewCredit);
        write.CommandText = "UPDATE tanning_queue SET bed_number=$bed,bed_name=$name,minutes=$minutes,paid_minor=$paid,credit_used=$used WHERE id=$q AND status='Waiting'; UPDATE queue_settlements SET paid_credit=$credit WHERE queue_id=$q";
        write.ExecuteNonQuery();
        // The edit is stored last, with its result, so a retry returns it.
        write.CommandText = "INSERT INTO queue_edits(id,queue_id,payload,result,actor,edited_at) VALUES($request,$q,$payload,$result,$actor,$now)";
        write.Parameters.AddWithValue("$payload", payload);
        write.Parameters.AddWithValue("$result", JsonSerializer.Serialize(quote));
        write.ExecuteNonQuery();
        tx.Commit(); return quote;
    }

    // Refunds cash against the original sale and any edit top-ups, oldest first.
    private static void RefundQueueCash(SqliteConnection db, SqliteTransaction tx, string queue, string? originalSale,
        long amount, string actor, DateTimeOffset now, string reason)
    {
        // A sale's remaining amount is its amount minus refunds already recorded against it. The
        // total is checked before any insert, so a refund that is too large writes nothing.
        // Example: sales with 500 and 300 remaining and a refund of 600 give refunds of 500 and
        // 100.
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.Parameters.AddWithValue("$q", queue);
        write.Parameters.AddWithValue("$sale", (object?)originalSale ?? DBNull.Value);
        write.CommandText = "SELECT id,amount_minor-COALESCE((SELECT SUM(amount_minor) FROM financial_refunds WHERE sale_id=s.id),0) FROM financial_sales s WHERE id=$sale OR id IN(SELECT sale_id FROM queue_edit_sales WHERE queue_id=$q) ORDER BY recorded_at,id";
        var sales = new List<(string Id, long Remaining)>();
        using (var row = write.ExecuteReader()) while (row.Read()) sales.Add((row.GetString(0), row.GetInt64(1)));
        if (sales.Sum(s => s.Remaining) < amount) throw new ClientException("FinanceRefundExceeded");
        foreach (var sale in sales)
        {
            var part = Math.Min(amount, sale.Remaining);
            // Fully refunded sales, and all sales after the amount is used up, are skipped.
            if (part <= 0) continue;
            write.Parameters.Clear();
            write.Parameters.AddWithValue("$id", Guid.NewGuid().ToString()); write.Parameters.AddWithValue("$sale", sale.Id);
            write.Parameters.AddWithValue("$amount", part); write.Parameters.AddWithValue("$at", now.ToUnixTimeMilliseconds());
            write.Parameters.AddWithValue("$now", now.ToString("O")); write.Parameters.AddWithValue("$actor", actor);
            write.Parameters.AddWithValue("$reason", reason);
            write.CommandText = "INSERT INTO financial_refunds(id,sale_id,refunded_at,amount_minor,reason,actor,recorded_at) VALUES($id,$sale,$at,$amount,$reason,$actor,$now)";
            write.ExecuteNonQuery();
            amount -= part;
        }
    }
}
