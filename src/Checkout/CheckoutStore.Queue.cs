/*
 * Carries a tanning booking from the queue to its end: starting it on its bed, listing waiting and
 * started bookings, finishing emulator-backed sessions, numbering pay-as-you-go guests per day,
 * and cancelling with refunds. Each public method opens its own connection and transaction and
 * checks the caller through Actor or ControllerActor first. Status changes are guarded in SQL by
 * the expected prior status, so a concurrent change leaves the UPDATE matching no row.
 * Cancellation reads the settlement saved at checkout, returns credit through CreditExpiry and
 * cash through RefundQueueCash, and stores its receipt so a repeat returns the same result.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts;
using RalvaTec.Local.Customers;
using RalvaTec.Local.Pricing;
using RalvaTec.Local.Storage;
using System.Data.Common;

namespace RalvaTec.Local.Checkout;

public sealed partial class CheckoutStore
{
    /// <summary>
    /// Starts a waiting booking only when it is next on its bed: no other booking on that bed is
    /// Started, none waiting there has a lower number, and the bed still has a channel on a
    /// controller that is not removed. Any failed condition changes no row and raises
    /// CheckoutBedChanged. Example: bookings 7 and 9 wait on bed 3; confirming 9 fails while 7 is
    /// still Waiting.
    /// </summary>
    public void ConfirmQueue(Guid id, bool simulateBedOne = false, bool externalEmulator = false)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = """
UPDATE tanning_queue SET status='Started' WHERE id=$id AND status='Waiting'
AND NOT EXISTS(SELECT 1 FROM tanning_queue active WHERE active.bed_number=tanning_queue.bed_number AND active.status='Started')
AND NOT EXISTS(SELECT 1 FROM tanning_queue earlier WHERE earlier.bed_number=tanning_queue.bed_number AND earlier.status='Waiting' AND earlier.number<tanning_queue.number)
AND EXISTS(SELECT 1 FROM beds WHERE beds.number=tanning_queue.bed_number AND beds.channel IS NOT NULL AND beds.controller_id IN(SELECT id FROM assigned_controllers WHERE removed=0))
""";
        write.Parameters.AddWithValue("$id", id.ToString());
        if (write.ExecuteNonQuery() != 1) throw new ClientException("CheckoutBedChanged");
        // The emulator row lets ReadEmulatorBookings and CompleteEmulatorBooking find this
        // booking; the $id bound above is reused by the new statement.
        if (externalEmulator)
        {
            write.CommandText = "INSERT INTO emulator_sessions(queue_id) VALUES($id)";
            write.ExecuteNonQuery();
        }
        // Skipped when an external emulator is used; the SELECT's bed_number=1 filter makes the
        // insert a no-op for any other bed, and prepared_at is where the simulated stages start.
        if (simulateBedOne && !externalEmulator)
        {
            write.CommandText = "INSERT INTO bed_one_simulation(queue_id,prepared_at) SELECT id,$now FROM tanning_queue WHERE id=$id AND bed_number=1";
            write.Parameters.AddWithValue("$now", time.GetUtcNow().ToString("O"));
            write.ExecuteNonQuery();
        }
        tx.Commit();
    }
    public IReadOnlyList<QueuedTanning> ReadQueue()
    {
        return ReadBookings("Waiting");
    }
    public IReadOnlyList<QueuedTanning> ReadStartedBookings() => ReadBookings("Started");
    /// <summary>
    /// Lists bookings of one status in queue-number order, and the controller store can call it
    /// without a user session. Preparation falls back to 5 minutes when there is no
    /// queue_preparation row, and a missing service reason or guest customer id maps to null.
    /// </summary>
    private IReadOnlyList<QueuedTanning> ReadBookings(string status)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); ControllerActor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT q.id,q.number,q.customer_id,q.customer_name,q.bed_number,q.bed_name,q.minutes,q.paid_minor,q.credit_used,q.actor,q.booked_at,COALESCE(p.minutes,5),s.reason FROM tanning_queue q LEFT JOIN queue_preparation p ON p.queue_id=q.id LEFT JOIN queue_service_usage s ON s.queue_id=q.id WHERE q.status=$status ORDER BY q.number";
        read.Parameters.AddWithValue("$status", status);
        var entries = new List<QueuedTanning>();
        using var row = read.ExecuteReader();
        while (row.Read())
            entries.Add(new(Guid.Parse(row.GetString(0)), row.GetInt64(1),
                row.IsDBNull(2) ? null : Guid.Parse(row.GetString(2)), row.GetString(3),
                row.GetInt32(4), row.GetString(5), row.GetInt32(6), row.GetInt64(7), row.GetInt64(8), row.GetString(9),
                DateTimeOffset.Parse(row.GetString(10), CultureInfo.InvariantCulture), row.GetInt32(11), row.IsDBNull(12) ? null : row.GetString(12)));
        return entries;
    }
    /// <summary>
    /// The emulator ids are read and committed first, then ReadStartedBookings reads on a second
    /// connection, so the result is the started list as of that second read, filtered to
    /// emulator-backed bookings.
    /// </summary>
    public IReadOnlyList<QueuedTanning> ReadEmulatorBookings()
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT queue_id FROM emulator_sessions";
        var ids = new HashSet<Guid>();
        using (var row = read.ExecuteReader()) while (row.Read()) ids.Add(Guid.Parse(row.GetString(0)));
        tx.Commit(); // do not hold the checkout writer while reading the shared queue projection
        return ReadStartedBookings().Where(e => ids.Contains(e.Id)).ToArray();
    }
    /// <summary>
    /// A booking that is not Started or has no emulator row is left unchanged, with no error
    /// raised.
    /// </summary>
    public void CompleteEmulatorBooking(Guid id)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE tanning_queue SET status='Completed' WHERE id=$id AND status='Started' AND EXISTS(SELECT 1 FROM emulator_sessions e WHERE e.queue_id=tanning_queue.id)";
        write.Parameters.AddWithValue("$id", id.ToString()); write.ExecuteNonQuery(); tx.Commit();
    }
    // Rebuilds tanning_queue with a nullable customer reference, keeping numbers
    // and the sequence. PRAGMA foreign_keys is connection state and cannot be changed
    // inside the migration transaction, so restore exactly on both paths.
    private static void EnsurePayg(SqliteConnection db)
    {
        // table_info returns one row per column, with the name in column 1 and the notnull flag in
        // column 3; the rebuild runs only while customer_id is still NOT NULL, so later starts
        // skip it.
        using var probe = db.CreateCommand();
        probe.CommandText = "PRAGMA table_info(tanning_queue)";
        var migrate = false;
        using (var row = probe.ExecuteReader()) while (row.Read())
            if (row.GetString(1) == "customer_id" && row.GetInt32(3) == 1) migrate = true;
        if (migrate)
        {
            // The current setting is saved so the finally block restores exactly that value rather
            // than forcing enforcement on.
            probe.CommandText = "PRAGMA foreign_keys"; var restore = (long)probe.ExecuteScalar()!;
            // With enforcement off, dropping tanning_queue does not act on the rows that reference
            // it; foreign_key_check then verifies everything once, after the copy.
            probe.CommandText = "PRAGMA foreign_keys=OFF"; probe.ExecuteNonQuery();
            try
            {
                using var tx = db.BeginTransaction(); probe.Transaction = tx;
                // The AUTOINCREMENT high-water mark is read before the drop, 0 if no number was
                // ever issued, and bound as $sequence.
                probe.CommandText = "SELECT coalesce((SELECT seq FROM sqlite_sequence WHERE name='tanning_queue'),0)";
                var sequence = (long)probe.ExecuteScalar()!; probe.Parameters.AddWithValue("$sequence", sequence);
                // The new table differs only in allowing a NULL customer_id; SELECT * copies the
                // columns in order, so numbers and ids keep their values, and both indexes are
                // recreated by name. The last two statements insert the sequence row if it is
                // missing or raise it to at least the saved value, so no new booking takes a
                // number that was already issued.
                probe.CommandText = """
CREATE TABLE tanning_queue_payg(number INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,
checkout_id TEXT NOT NULL REFERENCES checkout_receipts(id),customer_id TEXT REFERENCES customers(id),
customer_name TEXT NOT NULL,bed_number INTEGER NOT NULL REFERENCES beds(number),bed_name TEXT NOT NULL,
minutes INTEGER NOT NULL CHECK(minutes BETWEEN 1 AND 60),paid_minor INTEGER NOT NULL,credit_used INTEGER NOT NULL,
status TEXT NOT NULL DEFAULT 'Waiting' CHECK(status IN('Waiting','Started','Completed','Cancelled')),actor TEXT NOT NULL,booked_at TEXT NOT NULL);
INSERT INTO tanning_queue_payg SELECT * FROM tanning_queue;
DROP TABLE tanning_queue;
ALTER TABLE tanning_queue_payg RENAME TO tanning_queue;
CREATE INDEX tanning_queue_bed ON tanning_queue(status,bed_number,number);
CREATE INDEX tanning_queue_customer_pending ON tanning_queue(customer_id,status);
INSERT INTO sqlite_sequence(name,seq) SELECT 'tanning_queue',$sequence WHERE NOT EXISTS(SELECT 1 FROM sqlite_sequence WHERE name='tanning_queue');
UPDATE sqlite_sequence SET seq=MAX(seq,$sequence) WHERE name='tanning_queue';
""";
                probe.ExecuteNonQuery();
                probe.CommandText = "PRAGMA foreign_key_check";
                // A violation throws before Commit; disposing the transaction rolls the rebuild
                // back and leaves the old table in place.
                using (var violations = probe.ExecuteReader()) if (violations.Read()) throw new ClientException("StorageError");
                tx.Commit(); probe.Transaction = null;
            }
            finally
            {
                probe.Transaction = null;
                probe.CommandText = restore == 1 ? "PRAGMA foreign_keys=ON" : "PRAGMA foreign_keys=OFF";
                probe.ExecuteNonQuery();
            }
        }
        // Runs on every call. The counter table holds the next guest number per local day;
        // payg_guests keeps each number, unique per day, until a checkout claims it through
        // checkout_id, and that column's uniqueness limits a receipt to one guest.
        probe.CommandText = "CREATE TABLE IF NOT EXISTS payg_daily_counters(day TEXT PRIMARY KEY,next_number INTEGER NOT NULL);\n" +
            "CREATE TABLE IF NOT EXISTS payg_guests(id TEXT PRIMARY KEY,day TEXT NOT NULL,number INTEGER NOT NULL,\n" +
            "    checkout_id TEXT UNIQUE REFERENCES checkout_receipts(id),UNIQUE(day,number));";
        probe.ExecuteNonQuery();
    }
    /// <summary>
    /// Reserves the next guest number for the local day. For a day's first guest the upsert inserts
    /// next_number 2 and returns 1; later calls increment and return the previous value, so a
    /// counter at 3 becomes 4 and returns 3. The new guest row stays unclaimed until Pay links it.
    /// </summary>
    public PaygGuest ReservePaygGuest()
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var write = db.CreateCommand(); write.Transaction = tx;
        var day = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(time.GetUtcNow(), time.LocalTimeZone).Date);
        write.Parameters.AddWithValue("$day",day.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture));
        write.CommandText = "INSERT INTO payg_daily_counters(day,next_number) VALUES($day,2) ON CONFLICT(day) DO UPDATE SET next_number=next_number+1 RETURNING next_number-1";
        var number=(long)write.ExecuteScalar()!;
        var id=Guid.NewGuid(); write.Parameters.AddWithValue("$id",id.ToString());
        write.Parameters.AddWithValue("$number",number);
        write.CommandText="INSERT INTO payg_guests(id,day,number) VALUES($id,$day,$number)";write.ExecuteNonQuery();
        tx.Commit();return new(id,day,number);
    }
    /// <summary>
    /// Null when the id is unknown or already claimed by a checkout; QuoteIn turns that into
    /// CheckoutCustomerChanged.
    /// </summary>
    private static PaygGuest? ReadGuest(SqliteConnection db,SqliteTransaction tx,Guid id)
    {
        using var read=db.CreateCommand();read.Transaction=tx;
        read.CommandText="SELECT day,number FROM payg_guests WHERE id=$id AND checkout_id IS NULL";read.Parameters.AddWithValue("$id",id.ToString());
        using var row=read.ExecuteReader();return row.Read()?new(id,
            DateOnly.ParseExact(row.GetString(0),"yyyy-MM-dd",CultureInfo.InvariantCulture),row.GetInt64(1)):null;
    }

    public QueueCancellation CancelQueue(Guid id) => CancelQueueCore(id, false);
    /// <summary>
    /// Owner-only, and also cancels a Started booking without any bed confirmation.
    /// </summary>
    public QueueCancellation CancelOfflineQueue(Guid id) => CancelQueueCore(id, true);
    // Controller completion of a preparation cancellation the bed has confirmed.
    public QueueCancellation CompleteConfirmedUsbCancellation(Guid id) => CancelQueueCore(id, false, controllerOperations);
    /// <summary>
    /// Cancels one booking and returns credit, staff allowance and cash in one transaction. The
    /// steps run in order: replay, load the booking and receipt, check status, read the settlement,
    /// refuse cases needing review, restore credit, then write status, balances, refunds and
    /// receipt. A throw anywhere rolls everything back, refund rows included.
    /// </summary>
    private QueueCancellation CancelQueueCore(Guid id, bool offline, bool controllerCompletion = false)
    {
        using var db = Open(); using var tx = db.BeginTransaction();
        if (controllerCompletion)
        {
            // Re-check the confirmed preparation cancellation before any actor lookup.
            using var proof = db.CreateCommand(); proof.Transaction = tx;
            proof.CommandText = "SELECT count(*) FROM usb_preparation_cancellations WHERE queue_id=$id AND state='Confirmed'";
            proof.Parameters.AddWithValue("$id", id.ToString());
            if ((long)proof.ExecuteScalar()! != 1) throw new ClientException("QueueCancellationUnavailable");
        }
        var actor = controllerCompletion ? ControllerActor(db, tx) : Actor(db, tx);
        if (offline && currentSession()?.IsOwner != true) throw new ClientException("ManagementOnly");
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.Parameters.AddWithValue("$id", id.ToString());
        // A stored receipt makes cancelling idempotent: a repeat returns it without any checks or
        // refunds.
        read.CommandText = "SELECT receipt FROM queue_cancellations WHERE queue_id=$id";
        var previous = read.ExecuteScalar() as string;
        if (previous is not null) return JsonSerializer.Deserialize<QueueCancellation>(previous)!;
        read.CommandText = "SELECT q.customer_id,q.customer_name,q.paid_minor,q.credit_used,q.checkout_id,q.bed_number,r.receipt,q.status FROM tanning_queue q JOIN checkout_receipts r ON r.id=q.checkout_id WHERE q.id=$id";
        Guid? customer; string customerName; long paid, creditUsed; string checkout; int bed; CheckoutReceipt original; string queueStatus;
        using (var row = read.ExecuteReader())
        {
            if (!row.Read()) throw new ClientException("QueueCancellationUnavailable");
            customer = row.IsDBNull(0) ? null : Guid.Parse(row.GetString(0)); customerName = row.GetString(1);
            paid = row.GetInt64(2); creditUsed = row.GetInt64(3); checkout = row.GetString(4);
            bed = row.GetInt32(5); original = JsonSerializer.Deserialize<CheckoutReceipt>(row.GetString(6))!; queueStatus = row.GetString(7);
        }
        var confirming = false;
        // A Started booking qualifies only for an offline owner cancellation or a confirmed bed
        // cancellation; Completed and Cancelled bookings never qualify.
        if (queueStatus == "Started")
        {
            read.CommandText = "SELECT count(*) FROM usb_preparation_cancellations WHERE queue_id=$id AND state='Confirmed'";
            confirming = offline || (long)read.ExecuteScalar()! == 1;
        }
        if (queueStatus != "Waiting" && !confirming) throw new ClientException("QueueCancellationUnavailable");
        // The current mode is only a fallback. A settlement row replaces it with the mode used at
        // booking; without one, all of credit_used counts as paid credit and no staff use is
        // assumed.
        read.CommandText = "SELECT billing_mode FROM salon_settings WHERE singleton=1";
        var mode = Enum.Parse<BillingMode>((string)read.ExecuteScalar()!);
        var credited = creditUsed; long staffCredit = 0; string? recordedSale = null; string queuePeriod = ""; var unlimitedStaff = false; var settled = false;
        read.CommandText = "SELECT mode,paid_credit,staff_credit,staff_period,unlimited,sale_id FROM queue_settlements WHERE queue_id=$id";
        using (var row = read.ExecuteReader()) if (row.Read())
        {
            settled = true;
            mode = Enum.Parse<BillingMode>(row.GetString(0)); credited = row.GetInt64(1); staffCredit = row.GetInt64(2);
            queuePeriod = row.GetString(3); unlimitedStaff = row.GetBoolean(4); recordedSale = row.IsDBNull(5) ? null : row.GetString(5);
        }
        // Guests bind NULL and skip the read, so they keep zero balances and staff false.
        read.Parameters.AddWithValue("$customer", (object?)customer?.ToString() ?? DBNull.Value);
        read.CommandText = "SELECT minute_balance,money_balance_minor,staff_remaining,staff_period,is_staff,staff_monthly_limit FROM customers WHERE id=$customer";
        long minutes = 0, money = 0, remaining = 0, limit = 0; string period = ""; var staff = false;
        using (var row = read.ExecuteReader()) if (customer is not null)
        {
            if (!row.Read()) throw new ClientException("CustomerChanged");
            minutes = row.GetInt64(0); money = row.GetInt64(1); remaining = row.GetInt64(2); period = row.GetString(3); staff = row.GetBoolean(4); limit = row.GetInt64(5);
        }
        // A guest has no account to return credit to, so such a booking goes to review.
        if (customer is null && (credited > 0 || staffCredit > 0)) throw new ClientException("QueueRefundReview");
        // Without a settlement the paid and staff parts of the credit are unknown, so staff
        // customers, or a checkout that changed staff_remaining, go to review.
        if (!settled && creditUsed > 0)
        {
            read.CommandText = "SELECT COUNT(*) FROM customer_events WHERE customer_id=$customer AND reason=$checkout AND action='CustomerCheckoutSettled' AND staff_before<>staff_after";
            read.Parameters.AddWithValue("$checkout", checkout); if (staff || (long)read.ExecuteScalar()! > 0) throw new ClientException("QueueRefundReview");
        }
        // With no recorded sale id, the cash sale is matched by customer (IS also matches NULL for
        // guests), bed, amount and a recorded_at equal to the receipt's PaidAt; anything other
        // than exactly one match goes to review.
        if (paid > 0 && recordedSale is null)
        {
            read.CommandText = "SELECT id FROM financial_sales WHERE customer_id IS $customer AND bed_number=$bed AND amount_minor=$cash AND recorded_at=$paid AND category='Tanning'";
            read.Parameters.AddWithValue("$bed", bed); read.Parameters.AddWithValue("$cash", paid); read.Parameters.AddWithValue("$paid", original.PaidAt.ToString("O"));
            var sales = new List<string>(); using var row = read.ExecuteReader(); while (row.Read()) sales.Add(row.GetString(0));
            if (sales.Count != 1) throw new ClientException("QueueRefundReview");
            recordedSale = sales[0];
        }
        var now = time.GetUtcNow();
        if (customer is not null)
        {
            // Expiring credit is restored against the current clock, not the
            // receipt's PaidAt.
            CreditExpiry.Maintain(db, tx, now, customer);
            // Balances are reread after Maintain, and the amount Restore returns replaces the
            // settled credit for the balance update and the receipt.
            var fresh = AccountIn(db, tx, customer)!;
            minutes = fresh.Minutes; money = fresh.Money;
            credited = CreditExpiry.Restore(db, tx, customer.Value, mode, id, credited, now);
        }
        // Allowance comes back only when the booking's period, the customer's stored period and
        // now all match, and never more than the uses spent. Example: staffCredit 1, limit 4,
        // remaining 2 returns 1 and sets remaining to 3; remaining 4 returns 0.
        var currentPeriod = StaffWeek.Period(now, time.LocalTimeZone);
        var staffReturned = !unlimitedStaff && staff && queuePeriod == currentPeriod && period == currentPeriod
            ? Math.Min(staffCredit, Math.Max(0, limit - remaining)) : 0;
        // Credit returns only to the balance of the booking's mode, with checked overflow and
        // checkout's caps of 1,000,000 minutes or 100,000,000 minor units.
        var minuteBalance = checked(minutes + (mode == BillingMode.Minutes ? credited : 0));
        var moneyBalance = checked(money + (mode == BillingMode.MoneyBalance ? credited : 0));
        if (minuteBalance > 1_000_000 || moneyBalance > 100_000_000)
            throw new ClientException("CheckoutBalanceLimit");
        var receipt = new QueueCancellation(id, customerName, mode, original.Currency, credited, staffReturned, paid, original.Method);
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.Parameters.AddWithValue("$status", queueStatus);
        // Guarded by the status read above; if it changed meanwhile, no row matches, the call
        // fails, and the transaction rolls back, credit restore included.
        write.CommandText = "UPDATE tanning_queue SET status='Cancelled' WHERE id=$id AND status=$status";
        write.Parameters.AddWithValue("$id", id.ToString());
        write.Parameters.AddWithValue("$customer", (object?)customer?.ToString() ?? DBNull.Value);
        if (write.ExecuteNonQuery() != 1) throw new ClientException("QueueCancellationUnavailable");
        // The balance update and QueueCreditReturned event are written only when something comes
        // back; staff_remaining grows by the returned allowance.
        if (credited > 0 || staffReturned > 0)
        {
            write.CommandText = "UPDATE customers SET minute_balance=$minutes,money_balance_minor=$money,staff_remaining=$staff,revision=revision+1,updated_by=$actor,updated_at=$now WHERE id=$customer";
            write.Parameters.AddWithValue("$minutes", minuteBalance); write.Parameters.AddWithValue("$money", moneyBalance);
            write.Parameters.AddWithValue("$staff", remaining + staffReturned);
            write.Parameters.AddWithValue("$actor", actor); write.Parameters.AddWithValue("$now", now.ToString("O")); write.ExecuteNonQuery();
            write.CommandText = "INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after) VALUES($customer,'QueueCreditReturned',$actor,$now,$reason,$mb,$minutes,$cb,$money,$sb,$staff)";
            write.Parameters.AddWithValue("$reason", id.ToString()); write.Parameters.AddWithValue("$mb", minutes); write.Parameters.AddWithValue("$cb", money);
            write.Parameters.AddWithValue("$sb", remaining); write.ExecuteNonQuery();
        }
        write.Parameters.Clear(); write.Parameters.AddWithValue("$id", id.ToString()); write.Parameters.AddWithValue("$actor", actor);
        write.Parameters.AddWithValue("$now", now.ToString("O"));
        // All cash paid is refunded, spread over the original sale and any edit top-ups.
        if (paid > 0) RefundQueueCash(db, tx, id.ToString(), recordedSale, paid, actor, now, "Queue cancellation: " + id);
        write.CommandText = "INSERT INTO queue_cancellations(queue_id,receipt,actor,cancelled_at) VALUES($id,$receipt,$actor,$now)";
        write.Parameters.AddWithValue("$receipt", JsonSerializer.Serialize(receipt)); write.ExecuteNonQuery();
        // A confirmed cancellation retires the USB reservation in the same
        // transaction; an owner's offline cancellation is labelled distinctly.
        if (confirming)
        {
            // The command closes as Completed with no time left, and the cancellation becomes
            // Settled so it no longer passes the Confirmed checks.
            write.CommandText = "UPDATE usb_session_commands SET state='Completed',phase='ready',remaining_ms=0,error='CancelledBeforeTanning' WHERE queue_id=$id; " +
                "UPDATE usb_preparation_cancellations SET state='Settled' WHERE queue_id=$id";
            write.ExecuteNonQuery();
            if (offline)
            {
                // Offline cancellations overwrite the error and log a device event with the actor;
                // the event is logged even when the booking had no USB command.
                write.CommandText = "UPDATE usb_session_commands SET error='OwnerCancelledOffline' WHERE queue_id=$id; " +
                    "INSERT INTO device_events(action,actor,occurred_at,details) VALUES('UsbSessionCancelledOffline',$actor,$now,$id)";
                write.ExecuteNonQuery();
            }
        }
        tx.Commit(); return receipt;
    }
}
