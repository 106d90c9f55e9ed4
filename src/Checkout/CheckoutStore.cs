/*
 * Prices and pays a checkout cart of products, credit offers and at most one tanning session, and
 * creates the schema for checkout and the booking queue. Quote and Pay both run QuoteIn, which
 * reads billing mode, pricing, stock, the customer's account and staff allowance, applies credit
 * to the tanning line, and hashes the result into a token. Pay recomputes the quote in its own
 * transaction and proceeds only when the tokens match. It then writes the receipt, items, stock
 * changes, sales, the queue booking with its settlement, credit purchases and use, and new
 * balances in one transaction. Every connection enforces foreign keys, and public calls check the
 * session through Actor or ControllerActor.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Customers;
using RalvaTec.Local.Licensing;
using RalvaTec.Local.Pricing;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Checkout;

public sealed partial class CheckoutStore(string connectionString,
    Func<LocalSession?> session, TimeProvider? clock = null)
{
    /// <summary>
    /// Length in seconds of each simulated bed-one stage: preparing when no start signal arrives,
    /// tanning and cooling.
    /// </summary>
    public const int BedOneStageSeconds = 20;
    private readonly string connectionString = connectionString;
    private readonly Func<LocalSession?> currentSession = session;
    /// <summary>
    /// Set only through ForController, where it lets ControllerActor skip the session check.
    /// </summary>
    private bool controllerOperations;
    /// <summary>
    /// Source of every timestamp and local-day calculation; the system clock when none is injected.
    /// </summary>
    private readonly TimeProvider time = clock ?? TimeProvider.System;
    /// <summary>
    /// Drives a simulated bed one. Started bed-one bookings with no emulator session and no
    /// simulation row are first attached with prepared_at set to now. The earliest Started booking
    /// with a simulation row is then advanced through preparing, tanning and cooling, and completed
    /// once cooling ends.
    /// </summary>
    public BedOneSnapshot ReadBedOneSimulation(bool startSignal = false)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        Actor(db, tx);
        using var attach = db.CreateCommand();
        attach.Transaction = tx;
        attach.CommandText = """
INSERT INTO bed_one_simulation(queue_id,prepared_at)
SELECT q.id,$recovered FROM tanning_queue q
WHERE q.bed_number=1 AND q.status='Started' AND NOT EXISTS(SELECT 1 FROM emulator_sessions e WHERE e.queue_id=q.id)
AND NOT EXISTS(SELECT 1 FROM bed_one_simulation s WHERE s.queue_id=q.id)
""";
        attach.Parameters.AddWithValue("$recovered", time.GetUtcNow().ToString("O"));
        attach.ExecuteNonQuery();
        attach.Parameters.Clear();
        attach.CommandText = "SELECT s.queue_id,s.prepared_at,s.started_at FROM bed_one_simulation s JOIN tanning_queue q ON q.id=s.queue_id WHERE q.status='Started' ORDER BY q.number LIMIT 1";
        string id; DateTimeOffset prepared; DateTimeOffset? started;
        using (var row = attach.ExecuteReader())
        {
            // With no simulated booking, the commit keeps any rows attached above and the bed
            // reads as Ready.
            if (!row.Read()) { row.Close(); tx.Commit(); return new(SimulationPhase.Ready, TimeSpan.Zero); }
            id = row.GetString(0);
            prepared = DateTimeOffset.Parse(row.GetString(1), CultureInfo.InvariantCulture);
            started = row.IsDBNull(2) ? null : DateTimeOffset.Parse(row.GetString(2), CultureInfo.InvariantCulture);
        }
        var now = time.GetUtcNow();
        var end = prepared.AddSeconds(BedOneStageSeconds);
        // A start signal counts once and only before the preparation window ends; after that the
        // stages follow from prepared_at alone.
        if (startSignal && started is null && now < end)
        {
            started = now;
            attach.CommandText = "UPDATE bed_one_simulation SET started_at=$now WHERE queue_id=$id AND started_at IS NULL";
            attach.Parameters.AddWithValue("$now", now.ToString("O"));
            attach.Parameters.AddWithValue("$id", id);
            attach.ExecuteNonQuery();
        }
        // Stages are measured from started_at, or from the end of preparation when no signal came.
        // Example: prepared at 0 s and signalled at 5 s gives tanning from 5 to 25 s and cooling
        // from 25 to 45 s, so at 30 s the result is Cooling with 15 s left. Without a signal,
        // tanning runs from 20 to 40 s and cooling from 40 to 60 s.
        var begin = started ?? end; BedOneSnapshot value;
        if (now < begin) value = new(SimulationPhase.Preparing, begin - now);
        else if (now < begin.AddSeconds(BedOneStageSeconds)) value = new(SimulationPhase.Tanning, begin.AddSeconds(BedOneStageSeconds) - now);
        else if (now < begin.AddSeconds(BedOneStageSeconds * 2)) value = new(SimulationPhase.Cooling, begin.AddSeconds(BedOneStageSeconds * 2) - now);
        else
        {
            // Once cooling is over, the booking is completed and the bed reads Ready.
            attach.Parameters.Clear(); attach.CommandText = "UPDATE tanning_queue SET status='Completed' WHERE id=$id AND status='Started'";
            attach.Parameters.AddWithValue("$id", id); attach.ExecuteNonQuery(); value = new(SimulationPhase.Ready, TimeSpan.Zero);
        }
        tx.Commit(); return value;
    }

    /// <summary>
    /// Takes payment for a quoted cart. The checkout id is replayed first, then the quote is
    /// recomputed and must carry the same token, and then everything is written in one transaction.
    /// The serialized request holds the sorted items and the actor, so a retry under the same id
    /// must match it exactly.
    /// </summary>
    public CheckoutReceipt Pay(CheckoutRequest input)
    {
        if (input.Id == Guid.Empty || !Enum.IsDefined(input.Method) || input.ReceivedMinor is < 0 or > 100_000_000 ||
            string.IsNullOrWhiteSpace(input.QuoteToken)) throw new ClientException("CheckoutInvalid");
        var validatedItems = ValidateItems(input.Items);
        if (input.CustomerId is not null) CreditExpiry.Prepare(connectionString, time.GetUtcNow(), input.CustomerId);
        using var db = Open(); using var tx = db.BeginTransaction(); var actor = Actor(db, tx);
        var request = JsonSerializer.Serialize(new { Input = input with { Items = validatedItems }, Actor = actor });
        // An existing receipt with this id is returned without charging again; the same id with a
        // different request is refused.
        using (var replay = db.CreateCommand())
        {
            replay.Transaction = tx; replay.CommandText = "SELECT request,receipt FROM checkout_receipts WHERE id=$id";
            replay.Parameters.AddWithValue("$id", input.Id.ToString());
            using var r = replay.ExecuteReader(); if (r.Read())
            {
                if (r.GetString(0) != request) throw new ClientException("CheckoutInvalid");
                return JsonSerializer.Deserialize<CheckoutReceipt>(r.GetString(1))!;
            }
        }
        var now = time.GetUtcNow();
        var quote = QuoteIn(db, tx, input.CustomerId, validatedItems, input.UseCredit, now, input.GuestId);
        // Any change since the quote was shown, to prices, stock revision, balances, date or
        // guest, yields a different token.
        if (quote.Token != input.QuoteToken) throw new ClientException("CheckoutChanged");
        if (input.ReceivedMinor < quote.DueMinor) throw new ClientException("CheckoutCashShort");
        // Cash may exceed the amount due, and the excess becomes change; card must match exactly.
        // Example: due 1250 and cash received 2000 give change 750.
        if (input.Method == PaymentMethod.Card && input.ReceivedMinor != quote.DueMinor) throw new ClientException("CheckoutInvalid");

        var receipt = new CheckoutReceipt(input.Id, quote.Currency, quote.DueMinor, input.ReceivedMinor,
            input.Method == PaymentMethod.Cash ? input.ReceivedMinor - quote.DueMinor : 0, input.Method,
            quote.CreditUsedUnits, quote.BalanceAfterUnits, now);
        var account = AccountIn(db, tx, input.CustomerId);
        var guest = input.GuestId is { } guestId ? ReadGuest(db, tx, guestId) : null;
        var name = account?.Name ?? guest?.Name ?? "";
        using var write = db.CreateCommand(); write.Transaction = tx;
        // The receipt row goes in first because checkout_items and tanning_queue reference it, and
        // every connection enforces foreign keys.
        write.CommandText = "INSERT INTO checkout_receipts(id,request,receipt,customer_id,actor,paid_at) VALUES($id,$request,$receipt,$customer,$actor,$now)";
        write.Parameters.AddWithValue("$id", input.Id.ToString());
        write.Parameters.AddWithValue("$request", request);
        write.Parameters.AddWithValue("$receipt", JsonSerializer.Serialize(receipt));
        write.Parameters.AddWithValue("$customer", (object?)input.CustomerId?.ToString() ?? DBNull.Value);
        write.Parameters.AddWithValue("$actor", actor); write.Parameters.AddWithValue("$now", now.ToString("O")); write.ExecuteNonQuery();
        // The guest is claimed only if still unclaimed; a second claim changes no row and fails.
        if (input.GuestId is { } reserved)
        {
            write.Parameters.AddWithValue("$guest", reserved.ToString());
            write.CommandText = "UPDATE payg_guests SET checkout_id=$id WHERE id=$guest AND checkout_id IS NULL";
            if (write.ExecuteNonQuery() != 1) throw new ClientException("CheckoutCustomerChanged");
        }

        foreach (var line in quote.Lines)
        {
            write.Parameters.Clear();
            write.CommandText = """
INSERT INTO checkout_items(checkout_id,kind,item_id,name,quantity,amount_minor,credit_units,credit_used,bed_number,minutes)
VALUES($checkout,$kind,$item,$name,$qty,$amount,$credit,$used,$bed,$minutes)
""";
            write.Parameters.AddWithValue("$checkout", input.Id.ToString()); write.Parameters.AddWithValue("$kind", line.Item.Kind.ToString());
            write.Parameters.AddWithValue("$item", line.Item.Id.ToString()); write.Parameters.AddWithValue("$name", line.Name);
            write.Parameters.AddWithValue("$qty", line.Item.Quantity); write.Parameters.AddWithValue("$amount", line.AmountMinor);
            write.Parameters.AddWithValue("$credit", line.CreditUnits); write.Parameters.AddWithValue("$used", line.CreditUsedUnits);
            write.Parameters.AddWithValue("$bed", (object?)line.Item.BedNumber ?? DBNull.Value); write.Parameters.AddWithValue("$minutes", line.Item.Minutes);
            write.ExecuteNonQuery();
            // Products are sold against the revision and stock seen when quoting.
            if (line.Item.Kind == CartItemKind.Product) SellStock(db, tx, line, actor, now, input.Id);
            // A sale is recorded only for a positive amount, so a line fully covered by credit or
            // allowance has none and its settlement keeps a null sale_id.
            Guid? sale = line.AmountMinor <= 0 ? null : RecordPayment(db, tx, line, actor, now, quote.Currency,
                input.CustomerId, name);
            if (line.Item.Kind == CartItemKind.Tanning)
            {
                write.Parameters.Clear();
                // The tanning item's id becomes the booking id that USB, settlement and
                // cancellation rows key on; AUTOINCREMENT assigns the queue number.
                write.CommandText = "INSERT INTO tanning_queue(id,checkout_id,customer_id,customer_name,bed_number,bed_name,minutes,paid_minor,credit_used,actor,booked_at) VALUES($id,$checkout,$customer,$name,$bed,$bedname,$minutes,$paid,$used,$actor,$now)";
                write.Parameters.AddWithValue("$id", line.Item.Id.ToString());
                write.Parameters.AddWithValue("$checkout", input.Id.ToString());
                write.Parameters.AddWithValue("$customer", (object?)input.CustomerId?.ToString() ?? DBNull.Value);
                write.Parameters.AddWithValue("$name", name);
                write.Parameters.AddWithValue("$bed", line.Item.BedNumber!.Value);
                write.Parameters.AddWithValue("$bedname", line.Name);
                write.Parameters.AddWithValue("$minutes", line.Item.Minutes);
                write.Parameters.AddWithValue("$paid", line.AmountMinor);
                write.Parameters.AddWithValue("$used", line.CreditUsedUnits);
                write.Parameters.AddWithValue("$actor", actor);
                write.Parameters.AddWithValue("$now", now.ToString("O"));
                write.ExecuteNonQuery();
                // Service-account bookings raise an owner alert keyed by the booking id, keep
                // their reason, and log an event with unchanged balances, since the session costs
                // nothing.
                if (account?.Service == true)
                {
                    var reason = line.Item.ServiceReason.Trim();
                    OwnerAlertStore.Enqueue(db, tx, $"service:{line.Item.Id}", actor,
                        $"Service account used.\nBed: {line.Name} (#{line.Item.BedNumber})\nDuration: {line.Item.Minutes} min\nReason: {reason}\nBooked by: {actor}\nTime: {now:O}");
                    write.Parameters.Clear();
                    write.CommandText = "INSERT INTO queue_service_usage(queue_id,reason) VALUES($queue,$reason)";
                    write.Parameters.AddWithValue("$queue", line.Item.Id.ToString());
                    write.Parameters.AddWithValue("$reason", reason);
                    write.ExecuteNonQuery();
                    write.Parameters.Clear();
                    write.CommandText = """
INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after)
VALUES($customer,'ServiceSessionBooked',$actor,$now,$reason,$minutes,$minutes,$money,$money,0,0)
""";
                    write.Parameters.AddWithValue("$customer", input.CustomerId!.Value.ToString());
                    write.Parameters.AddWithValue("$actor", actor);
                    write.Parameters.AddWithValue("$now", now.ToString("O"));
                    write.Parameters.AddWithValue("$reason", $"{line.Name} · {line.Item.Minutes} min · {reason}");
                    write.Parameters.AddWithValue("$minutes", account.Minutes);
                    write.Parameters.AddWithValue("$money", account.Money);
                    write.ExecuteNonQuery();
                }
                write.Parameters.Clear();
                // The chosen preparation time is stored per booking; ReadBookings falls back to 5
                // minutes without it.
                write.CommandText = "INSERT INTO queue_preparation(queue_id,minutes) VALUES($id,$preparation)";
                write.Parameters.AddWithValue("$id", line.Item.Id.ToString()); write.Parameters.AddWithValue("$preparation", line.Item.PreparationMinutes); write.ExecuteNonQuery();
                write.Parameters.Clear();
                // The settlement records what cancellation and editing later need: billing mode,
                // currency, credit paid from the balance (total credit used minus staff units), a
                // 1 or 0 flag for one limited staff use, the staff period and the sale id.
                write.CommandText = "INSERT INTO queue_settlements(queue_id,mode,currency,paid_credit,staff_credit,staff_period,unlimited,sale_id) VALUES($id,$mode,$currency,$paid,$staff,$period,$unlimited,$sale)";
                write.Parameters.AddWithValue("$id", line.Item.Id.ToString()); write.Parameters.AddWithValue("$mode", quote.Mode.ToString());
                write.Parameters.AddWithValue("$currency", quote.Currency);
                write.Parameters.AddWithValue("$paid", line.CreditUsedUnits - line.StaffUsedUnits);
                write.Parameters.AddWithValue("$staff", line.StaffUsedUnits > 0 && !quote.UnlimitedStaff ? 1 : 0);
                write.Parameters.AddWithValue("$period", StaffWeek.Period(now, time.LocalTimeZone));
                write.Parameters.AddWithValue("$unlimited", quote.UnlimitedStaff);
                write.Parameters.AddWithValue("$sale", (object?)sale?.ToString() ?? DBNull.Value);
                write.ExecuteNonQuery();
            }
        }
        // Credit lots are updated after the lines: each offer adds its credit with the offer's
        // expiry months, and each tanning consumes only the credit paid from the balance, keyed by
        // the booking id.
        if (input.CustomerId is { } activeCustomer)
        {
            foreach (var offer in quote.Lines.Where(l => l.Item.Kind == CartItemKind.Offer)) CreditExpiry.Purchase(db, tx,
                activeCustomer, quote.Mode, offer.CreditUnits, now, offer.ExpiryMonths);
            foreach (var tanning in quote.Lines.Where(l => l.Item.Kind == CartItemKind.Tanning)) CreditExpiry.Consume(db, tx,
                activeCustomer, quote.Mode, tanning.CreditUsedUnits - tanning.StaffUsedUnits, tanning.Item.Id);
        }
        // Balances change only when credit was bought or used. The active mode's balance takes the
        // quote's final value and the other one stays; staff_period only moves forward, and a
        // CustomerCheckoutSettled event records before and after.
        if (account is not null && (quote.TopupUnits > 0 || quote.CreditUsedUnits > 0))
        {
            var minutes = quote.Mode == BillingMode.Minutes ? quote.BalanceAfterUnits : account.Minutes;
            var money = quote.Mode == BillingMode.MoneyBalance ? quote.BalanceAfterUnits : account.Money;
            var period = StaffWeek.Period(now, time.LocalTimeZone);
            write.Parameters.Clear();
            write.CommandText = "UPDATE customers SET minute_balance=$minutes,money_balance_minor=$money,staff_remaining=$staff,staff_period=CASE WHEN staff_period<$period THEN $period ELSE staff_period END,revision=revision+1,updated_by=$actor,updated_at=$now WHERE id=$customer";
            write.Parameters.AddWithValue("$minutes", minutes); write.Parameters.AddWithValue("$money", money);
            // Non-staff customers keep their stored staff_remaining.
            write.Parameters.AddWithValue("$staff", account.Staff ? quote.StaffAfterUnits : account.Remaining);
            write.Parameters.AddWithValue("$period", period);
            write.Parameters.AddWithValue("$actor", actor); write.Parameters.AddWithValue("$now", now.ToString("O"));
            write.Parameters.AddWithValue("$customer", input.CustomerId!.Value.ToString()); write.ExecuteNonQuery();
            write.CommandText = "INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after) VALUES($customer,'CustomerCheckoutSettled',$actor,$now,$reason,$mb,$minutes,$cb,$money,$sb,$staff)";
            write.Parameters.AddWithValue("$reason", input.Id.ToString()); write.Parameters.AddWithValue("$mb", account.Minutes); write.Parameters.AddWithValue("$cb", account.Money);
            write.Parameters.AddWithValue("$sb", account.Remaining); write.ExecuteNonQuery();
        }
        tx.Commit(); return receipt;
    }

    /// <summary>
    /// Decrements stock under optimistic concurrency: the row must still have the quoted revision,
    /// not be archived and hold enough stock, else CheckoutStockChanged. The event copies name,
    /// price, currency and brand unchanged and takes the before stock from the quote, which the
    /// revision match keeps current.
    /// </summary>
    private static void SellStock(SqliteConnection db, SqliteTransaction tx, CheckoutLine line, string actor, DateTimeOffset now, Guid checkout)
    {
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "UPDATE shop_products SET stock=stock-$qty,revision=revision+1,updated_by=$actor,updated_at=$now WHERE id=$id AND revision=$revision AND archived=0 AND stock>=$qty";
        write.Parameters.AddWithValue("$qty", line.Item.Quantity); write.Parameters.AddWithValue("$actor", actor);
        write.Parameters.AddWithValue("$now", now.ToString("O")); write.Parameters.AddWithValue("$id", line.Item.Id.ToString());
        write.Parameters.AddWithValue("$revision", line.Revision);
        if (write.ExecuteNonQuery() != 1) throw new ClientException("CheckoutStockChanged");
        write.CommandText = """
INSERT INTO shop_stock_events(product_id,action,actor,occurred_at,reason,before_stock,after_stock,before_name,after_name,before_price,after_price,before_currency,after_currency,before_brand,after_brand)
SELECT id,'ShopProductSold',$actor,$now,$reason,$before,stock,name,name,price_minor,price_minor,currency,currency,brand,brand FROM shop_products WHERE id=$id
""";
        write.Parameters.AddWithValue("$reason", checkout.ToString()); write.Parameters.AddWithValue("$before", line.Stock); write.ExecuteNonQuery();
    }

    /// <summary>
    /// Inserts one sale and returns its new id. paid_at is Unix milliseconds and recorded_at the
    /// round-trip string. Products go under Shop and every other kind under Tanning. Tanning
    /// descriptions give bed name and minutes; others give quantity and name, so a quantity of 2
    /// puts "2 × " before the name.
    /// </summary>
    private static Guid RecordPayment(SqliteConnection db, SqliteTransaction tx, CheckoutLine line, string actor,
        DateTimeOffset now, string currency, Guid? customer, string name)
    {
        using var write = db.CreateCommand(); write.Transaction = tx;
        write.CommandText = "INSERT INTO financial_sales(id,paid_at,category,amount_minor,currency,customer_id,customer_name,bed_number,bed_name,description,actor,recorded_at) VALUES($id,$at,$category,$amount,$currency,$customer,$name,$bed,$bedname,$description,$actor,$now)";
        var id = Guid.NewGuid(); write.Parameters.AddWithValue("$id", id.ToString()); write.Parameters.AddWithValue("$at", now.ToUnixTimeMilliseconds());
        write.Parameters.AddWithValue("$category", line.Item.Kind == CartItemKind.Product ? "Shop" : "Tanning");
        write.Parameters.AddWithValue("$amount", line.AmountMinor); write.Parameters.AddWithValue("$currency", currency);
        write.Parameters.AddWithValue("$customer", (object?)customer?.ToString() ?? DBNull.Value);
        write.Parameters.AddWithValue("$name", name); write.Parameters.AddWithValue("$bed", (object?)line.Item.BedNumber ?? DBNull.Value);
        write.Parameters.AddWithValue("$bedname", line.Item.Kind == CartItemKind.Tanning ? line.Name : "");
        write.Parameters.AddWithValue("$description", line.Item.Kind == CartItemKind.Tanning ? $"{line.Name} · {line.Item.Minutes} min" : $"{line.Item.Quantity} × {line.Name}");
        write.Parameters.AddWithValue("$actor", actor); write.Parameters.AddWithValue("$now", now.ToString("O")); write.ExecuteNonQuery();
        return id;
    }
    /// <summary>
    /// Creates the checkout and queue schema with IF NOT EXISTS so it can run on every start, drops
    /// the tanning_queue_waiting_customer index if present, and sets user_version to 22. It then
    /// runs EnsurePayg, which may rebuild tanning_queue.
    /// </summary>
    internal static void Ensure(SqliteConnection db)
    {
        using var migrate = db.CreateCommand();
        migrate.CommandText = """
CREATE TABLE IF NOT EXISTS checkout_receipts(id TEXT PRIMARY KEY,request TEXT NOT NULL,receipt TEXT NOT NULL,
    customer_id TEXT REFERENCES customers(id),actor TEXT NOT NULL,paid_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS checkout_items(id INTEGER PRIMARY KEY,checkout_id TEXT NOT NULL REFERENCES checkout_receipts(id),
    kind TEXT NOT NULL,item_id TEXT NOT NULL,name TEXT NOT NULL,quantity INTEGER NOT NULL,amount_minor INTEGER NOT NULL,
    credit_units INTEGER NOT NULL,credit_used INTEGER NOT NULL,bed_number INTEGER,minutes INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS tanning_queue(number INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL UNIQUE,
    checkout_id TEXT NOT NULL REFERENCES checkout_receipts(id),customer_id TEXT REFERENCES customers(id),
    customer_name TEXT NOT NULL,bed_number INTEGER NOT NULL REFERENCES beds(number),bed_name TEXT NOT NULL,
    minutes INTEGER NOT NULL CHECK(minutes BETWEEN 1 AND 60),paid_minor INTEGER NOT NULL,credit_used INTEGER NOT NULL,
    status TEXT NOT NULL DEFAULT 'Waiting' CHECK(status IN('Waiting','Started','Completed','Cancelled')),
    actor TEXT NOT NULL,booked_at TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS tanning_queue_bed ON tanning_queue(status,bed_number,number);
DROP INDEX IF EXISTS tanning_queue_waiting_customer;
CREATE INDEX IF NOT EXISTS tanning_queue_customer_pending ON tanning_queue(customer_id,status);
CREATE TABLE IF NOT EXISTS usb_manual_commands(uid TEXT NOT NULL,request INTEGER NOT NULL,command TEXT NOT NULL,state TEXT NOT NULL,actor TEXT NOT NULL,created_at TEXT NOT NULL,PRIMARY KEY(uid,request));
CREATE TABLE IF NOT EXISTS usb_request_sequences(uid TEXT PRIMARY KEY,next_request INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS usb_session_commands(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),controller_id TEXT NOT NULL,uid TEXT NOT NULL,
    channel INTEGER NOT NULL,request INTEGER NOT NULL,command TEXT NOT NULL,state TEXT NOT NULL,error TEXT NOT NULL DEFAULT '',phase TEXT NOT NULL DEFAULT 'ready',remaining_ms INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS usb_cooling_replacements(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),previous_queue_id TEXT NOT NULL REFERENCES tanning_queue(id));
CREATE UNIQUE INDEX IF NOT EXISTS usb_request_unique ON usb_session_commands(uid,request);
CREATE TABLE IF NOT EXISTS usb_start_events(uid TEXT NOT NULL,event INTEGER NOT NULL,channel INTEGER NOT NULL,session INTEGER NOT NULL,started INTEGER NOT NULL,
    received_at TEXT NOT NULL,PRIMARY KEY(uid,event,channel,session,started));
CREATE TABLE IF NOT EXISTS usb_preparation_cancellations(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),request INTEGER NOT NULL,state TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS emulator_sessions(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id));
CREATE TABLE IF NOT EXISTS bed_one_simulation(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),prepared_at TEXT NOT NULL,started_at TEXT);
CREATE TABLE IF NOT EXISTS queue_settlements(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),mode TEXT NOT NULL,currency TEXT NOT NULL,paid_credit INTEGER NOT NULL,staff_credit INTEGER NOT NULL,staff_period TEXT NOT NULL,unlimited INTEGER NOT NULL,sale_id TEXT REFERENCES financial_sales(id));
CREATE TABLE IF NOT EXISTS queue_cancellations(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),receipt TEXT NOT NULL,actor TEXT NOT NULL,cancelled_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS queue_service_usage(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),reason TEXT NOT NULL CHECK(length(trim(reason)) BETWEEN 1 AND 500));
CREATE TABLE IF NOT EXISTS queue_preparation(queue_id TEXT PRIMARY KEY REFERENCES tanning_queue(id),minutes INTEGER NOT NULL CHECK(minutes BETWEEN 5 AND 60));
CREATE TABLE IF NOT EXISTS queue_edits(id TEXT PRIMARY KEY,queue_id TEXT NOT NULL REFERENCES tanning_queue(id),payload TEXT NOT NULL,result TEXT NOT NULL,actor TEXT NOT NULL,edited_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS queue_edit_sales(queue_id TEXT NOT NULL REFERENCES tanning_queue(id),sale_id TEXT NOT NULL REFERENCES financial_sales(id),PRIMARY KEY(queue_id,sale_id));
PRAGMA user_version=22;
""";
        migrate.ExecuteNonQuery(); EnsurePayg(db);
    }
    /// <summary>
    /// Every connection opens with foreign key enforcement on; callers dispose it.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(
            new SqliteConnectionStringBuilder(connectionString) { ForeignKeys = true }.ToString());
        db.Open(); return db;
    }

    /// <summary>
    /// Builds a store whose ControllerActor calls return the fixed controller actor without needing
    /// a session.
    /// </summary>
    internal static CheckoutStore ForController(string connectionString, Func<LocalSession?> session) =>
        new(connectionString, session) { controllerOperations = true };

    private string ControllerActor(SqliteConnection db, SqliteTransaction tx)
    {
        // On a normal store this is the same as Actor.
        if (!controllerOperations) return Actor(db, tx);
        return "USB controller";
    }

    /// <summary>
    /// Resolves the acting name. No session fails with InvalidCredentials, and an owner passes. An
    /// employee must still be active and have the session's revision, else EmployeeSessionEnded, so
    /// deactivating or changing an employee ends their sessions at the next call.
    /// </summary>
    private string Actor(SqliteConnection db, SqliteTransaction tx)
    {
        var session = currentSession() ?? throw new ClientException("InvalidCredentials");
        if (!session.IsOwner)
        {
            using var check = db.CreateCommand(); check.Transaction = tx;
            check.CommandText = "SELECT count(*) FROM employees WHERE id=$id AND active=1 AND revision=$revision";
            check.Parameters.AddWithValue("$id", session.EmployeeId?.ToString() ?? "");
            check.Parameters.AddWithValue("$revision", session.Revision);
            if ((long)check.ExecuteScalar()! != 1) throw new ClientException("EmployeeSessionEnded");
        }
        return session.Actor;
    }

    /// <summary>
    /// A customer row as AccountIn reads it; Limit, Remaining and Period hold the staff allowance
    /// state.
    /// </summary>
    private sealed record Account(long Revision, long Minutes, long Money, bool Staff, long Limit,
        long Remaining, string Period, bool Verified, string Name, bool AllowanceConfigured, bool Service);
    /// <summary>
    /// A waiting booking with its settlement: Credit is the paid credit, Staff the staff-use flag,
    /// Sale the first recorded sale and Method the original payment method.
    /// </summary>
    private sealed record EditState(QueuedTanning Entry, BillingMode Mode, string Currency, long Credit, long Staff,
        bool Unlimited, string? Sale, PaymentMethod Method, Account? Account);
    /// <summary>
    /// Null when there is no customer; a missing or inactive customer raises CustomerChanged. Name
    /// is first and last name, trimmed.
    /// </summary>
    private static Account? AccountIn(SqliteConnection db, SqliteTransaction tx, Guid? id)
    {
        if (id is null) return null;
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT revision,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,age_verified,trim(first_name||' '||last_name),staff_allowance_configured,is_service FROM customers WHERE id=$id AND is_inactive=0";
        read.Parameters.AddWithValue("$id", id.ToString());
        using var row = read.ExecuteReader();
        if (!row.Read()) throw new ClientException("CustomerChanged");
        return new(row.GetInt64(0), row.GetInt64(1), row.GetInt64(2), row.GetBoolean(3), row.GetInt64(4),
            row.GetInt64(5), row.GetString(6), row.GetBoolean(7), row.GetString(8), row.GetBoolean(9), row.GetBoolean(10));
    }

    /// <summary>
    /// Rejects carts of 0 or more than 100 items, unknown kinds, empty ids, bad quantities and
    /// repeated (kind, id) pairs. A tanning item needs quantity 1, 1–60 minutes, bed 1–16 and 5–60
    /// preparation minutes; other kinds must have no bed and zero minutes. More than one tanning
    /// item fails with CheckoutOneSession. Sorting by kind and id makes any ordering of the same
    /// cart give the same request, lines and token.
    /// </summary>
    private static IReadOnlyList<CartItem> ValidateItems(IReadOnlyList<CartItem> items) {
        if (items.Count is < 1 or > 100 || items.Any(i => !Enum.IsDefined(i.Kind) || i.Id == Guid.Empty ||
            i.Quantity is < 1 or > 1_000_000 || (i.Kind == CartItemKind.Tanning &&
            (i.Quantity != 1 || i.Minutes is < 1 or > 60 || i.BedNumber is not (>= 1 and <= 16) || i.PreparationMinutes is < 5 or > 60)) ||
            (i.Kind != CartItemKind.Tanning && (i.BedNumber is not null || i.Minutes != 0))) ||
            items.Select(i => (i.Kind, i.Id)).Distinct().Count() != items.Count)
            throw new ClientException("CheckoutInvalid");
        if (items.Count(i => i.Kind == CartItemKind.Tanning) > 1) throw new ClientException("CheckoutOneSession");
        return items.OrderBy(i => i.Kind).ThenBy(i => i.Id).ToArray();
    }
    /// <summary>
    /// Public quote: prepares credit, checks the session and prices the cart; the transaction is
    /// never committed.
    /// </summary>
    public CheckoutQuote Quote(Guid? customerId, IReadOnlyList<CartItem> items, bool useCredit, Guid? guestId = null)
    {
        if (customerId is not null) CreditExpiry.Prepare(connectionString, time.GetUtcNow(), customerId);
        using var db = Open(); using var tx = db.BeginTransaction();
        Actor(db, tx);
        return QuoteIn(db, tx, customerId, ValidateItems(items), useCredit, time.GetUtcNow(), guestId);
    }
    /// <summary>
    /// Builds the priced lines, applies credit and staff allowance to the tanning line, and hashes
    /// the quote. Amounts are minor units of the pricing currency, GBP when no pricing is
    /// configured; credit units are minutes or minor units, by billing mode.
    /// </summary>
    private CheckoutQuote QuoteIn(SqliteConnection db, SqliteTransaction tx, Guid? customerId,
        IReadOnlyList<CartItem> items, bool useCredit, DateTimeOffset now, Guid? guestId = null)
    {
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, time.LocalTimeZone).Date);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT billing_mode FROM salon_settings WHERE singleton=1";
        var mode = read.ExecuteScalar() as string ?? throw new ClientException("BillingModeRequired");
        var billing = Enum.Parse<BillingMode>(mode);
        read.CommandText = "SELECT payload FROM pricing_configuration WHERE singleton=1";
        var payload = read.ExecuteScalar() as string;
        var pricing = payload is null ? null : JsonSerializer.Deserialize<PricingConfiguration>(payload);
        var currency = pricing?.Currency ?? "GBP"; var account = AccountIn(db, tx, customerId);
        // Tanning on a service account needs a reason of 1–500 trimmed characters with no control
        // characters; a reason on any other item is refused.
        foreach (var item in items)
            if (account?.Service == true && item.Kind == CartItemKind.Tanning)
            {
                if (string.IsNullOrWhiteSpace(item.ServiceReason) || item.ServiceReason.Trim().Length > 500 ||
                    item.ServiceReason.Any(char.IsControl)) throw new ClientException("ServiceReasonRequired");
            }
            else if (item.ServiceReason is not null)
                throw new ClientException("CheckoutInvalid");
        var guest = guestId is { } reserved ? ReadGuest(db, tx, reserved) : null;
        // A guest id must name an unclaimed guest and cannot be combined with a customer.
        if (guestId is { } && (guest is null || customerId is not null)) throw new ClientException("CheckoutCustomerChanged");
        // Offers always need a customer, tanning needs a customer or a guest, and products need
        // neither.
        if (items.Any(i => i.Kind == CartItemKind.Offer || i.Kind == CartItemKind.Tanning && guest is null) && account is null)
            throw new ClientException("HomeSelectCustomer");
        var lines = new List<CheckoutLine>();
        foreach (var item in items)
        {
            read.Parameters.Clear();
            if (item.Kind == CartItemKind.Product)
            {
                read.CommandText = "SELECT name,price_minor,currency,stock,revision,brand FROM shop_products WHERE id=$id AND archived=0";
                read.Parameters.AddWithValue("$id", item.Id.ToString());
                using var r = read.ExecuteReader();
                if (!r.Read() || r.GetInt32(3) < item.Quantity) throw new ClientException("CheckoutStockChanged");
                if (r.GetString(2) != currency) throw new ClientException("FinanceCurrencyChanged");
                // Product names get a "brand · " prefix when a brand is set; the line keeps stock
                // and revision for SellStock's concurrency check.
                lines.Add(new(item, r.GetString(5).Length == 0 ? r.GetString(0) : r.GetString(5) + " · " + r.GetString(0),
                    r.GetInt64(1), checked(r.GetInt64(1) * item.Quantity), 0, r.GetInt32(3), r.GetInt64(4), 0, 0, 12));
            }
            else if (item.Kind == CartItemKind.Offer)
            {
                // The offer must be available today. Its line name shows minutes, or money with
                // two decimals, so credit 2500 in money mode reads "25.00" followed by the
                // currency.
                var offer = pricing is null ? null : PricingAvailability.Offers(pricing, today).FirstOrDefault(o => o.Id == item.Id);
                if (offer is null || item.Quantity > 99)
                    throw new ClientException("CheckoutOfferChanged");
                lines.Add(checked(new CheckoutLine(item, billing == BillingMode.Minutes ? $"{offer.Credit} min" :
                    $"{(decimal)offer.Credit / 100:0.00} {currency}", offer.PayMinor,
                    offer.PayMinor * item.Quantity, offer.Credit * item.Quantity, 99, 0, 0, 0, offer.ExpiryMonths)));
            }
            else
            {
                // The bed must have a channel on a controller that is not removed, as ConfirmQueue
                // also requires.
                read.CommandText = "SELECT name FROM beds WHERE number=$bed AND controller_id IN(SELECT id FROM assigned_controllers WHERE removed=0) AND channel IS NOT NULL";
                read.Parameters.AddWithValue("$bed", item.BedNumber!.Value);
                var name = read.ExecuteScalar() as string ?? throw new ClientException("CheckoutBedChanged");
                var minuteRate = pricing is null ? (long?)null : PricingAvailability.MinuteRate(pricing, today, item.BedNumber);
                // Service accounts tan at rate 0, so their amount is 0; anyone else needs a
                // positive rate for that bed today.
                if (minuteRate is not > 0 && account?.Service != true) throw new ClientException("CheckoutPriceRequired");
                var rate = account?.Service == true ? 0 : minuteRate!.Value;
                var amount = Cost(rate, item.Minutes);
                lines.Add(new(item, name, rate, amount, 0, 1, 0, 0, 0, 12));
            }
        }
        // Credit bought in this cart counts toward paying for the session in the same cart.
        var offered = lines.Where(l => l.Item.Kind == CartItemKind.Offer).Sum(l => l.CreditUnits);
        var balance = account is null ? 0 : billing == BillingMode.Minutes ? account.Minutes : account.Money;
        var before = checked(balance + offered);
        if (before > (billing == BillingMode.Minutes ? 1_000_000 : 100_000_000)) throw new ClientException("CheckoutBalanceLimit");
        var currentPeriod = StaffWeek.Period(now, time.LocalTimeZone);
        // A staff account whose stored period is before the current one starts this period with
        // the full limit. A limit of 0 with the allowance configured means unlimited.
        var staffRemaining = account?.Staff == true
            ? string.CompareOrdinal(account.Period, currentPeriod) < 0 ? account.Limit : account.Remaining : 0;
        var unlimitedStaff = account is { Staff: true, Limit: 0, AllowanceConfigured: true };
        long staffUsed = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            if (lines[i].Item.Kind != CartItemKind.Tanning) continue;
            // Service sessions are free, so they use no credit or allowance.
            if (!useCredit && account?.Staff != true || account?.Service == true) continue;
            var required = billing == BillingMode.Minutes ? lines[i].Item.Minutes : lines[i].AmountMinor;
            // A staff account fails when the allowance is not configured, or when it is limited,
            // used up, and the balance cannot cover the session.
            if (account?.Staff == true && (!account.AllowanceConfigured || (!unlimitedStaff && staffRemaining <= 0 && before < required)))
                throw new ClientException("StaffAllowanceUnavailable");
            // Example in minutes mode, not staff, balance 10, a 12-minute session at rate 4500:
            // staff 0, paid min(12, 10)=10, balance after 0, and the line is charged Cost(4500,
            // 2)=90. With allowance left, staff covers all 12 and one use is taken unless the
            // allowance is unlimited.
            var staff = account?.Staff == true && (unlimitedStaff || staffRemaining > 0) ? required : 0;
            var paid = Math.Min(required - staff, before);
            if (!unlimitedStaff && staff > 0) staffRemaining--;
            // staffUsed totals all credit used, from the allowance and from the balance.
            before -= paid; staffUsed += staff + paid;
            var remainder = billing == BillingMode.Minutes
                ? Cost(lines[i].UnitPriceMinor, required - staff - paid) : lines[i].AmountMinor - staff - paid;
            lines[i] = lines[i] with { AmountMinor = remainder, CreditUsedUnits = staff + paid, StaffUsedUnits = staff };
        }
        var quote = new CheckoutQuote("", currency, billing, today, customerId, account?.Revision ?? 0,
            balance, offered, before, staffRemaining, unlimitedStaff, staffUsed, lines.Sum(l => l.AmountMinor), lines,
            guestId);
        // Totals above 100,000,000 minor units are refused.
        if (quote.DueMinor > 100_000_000) throw new ClientException("CheckoutInvalid");
        // The token is the hash of the quote with an empty token, so Pay detects any difference by
        // recomputing.
        return quote with { Token = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(quote))) };
    }

    /// <summary>
    /// Rate times minutes divided by 100, rounded half away from zero in decimal: rate 50 for 9
    /// minutes gives 4.5, rounded to 5; rate 4500 for 7 minutes gives 315.
    /// </summary>
    private static long Cost(long rate, long minutes) =>
        (long)decimal.Round(rate * (decimal)minutes / 100, MidpointRounding.AwayFromZero);

    /// <summary>
    /// True while the customer has a booking that is Waiting or Started.
    /// </summary>
    public bool HasPendingTanning(Guid customerId)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT EXISTS(SELECT 1 FROM tanning_queue WHERE customer_id=$customer AND status IN('Waiting','Started'))";
        read.Parameters.AddWithValue("$customer", customerId.ToString());
        return (long)read.ExecuteScalar()! != 0;
    }
    /// <summary>
    /// Beds with at least one Started booking, each listed once.
    /// </summary>
    public IReadOnlyList<int> ReadStartedBeds()
    {
        using var db = Open(); using var tx = db.BeginTransaction(); Actor(db, tx);
        using var read = db.CreateCommand(); read.Transaction = tx;
        read.CommandText = "SELECT DISTINCT bed_number FROM tanning_queue WHERE status='Started'";
        var beds = new List<int>(); using var row = read.ExecuteReader();
        while (row.Read()) beds.Add(row.GetInt32(0)); return beds;
    }
}
