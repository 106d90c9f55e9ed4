/*
 * Tests checkout through a TestSalon on a fake clock: quoting and paying carts, the tanning queue,
 * USB bed sessions and their cancellation, expiry of bought credit, and pricing. In the tests that
 * pay, Quote comes before Pay, because Pay takes the quote's token and due amount and refuses when
 * anything priced has changed since. A paid tanning item's id becomes the queue booking's id, and
 * the same id then confirms, edits, cancels or reserves USB sessions for that booking. Results are
 * checked through returned records, ClientException codes and direct SQL on the tables.
 */
using Microsoft.Extensions.Time.Testing;
using RalvaTec.Local.Checkout;
using RalvaTec.Local.Pricing;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Tests;

/// <summary>Checkout, the tanning queue, USB sessions, credit expiry and pricing through SalonStore.Checkout and .Pricing.</summary>
public sealed class CheckoutTests : IDisposable
{
    static readonly DateTimeOffset Start = new(2025, 3, 3, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The fixed start lets per-day guest numbering and credit expiry be driven by advancing this
    /// clock.
    /// </summary>
    readonly FakeTimeProvider clock = new(Start);
    readonly TestSalon salon;
    /// <summary>
    /// offer is created here and becomes the id of the only permanent offer that Price saves; the
    /// other ids are set in the constructor.
    /// </summary>
    readonly Guid controller, product, offer = Guid.NewGuid(), customer;
    CheckoutStore Co => salon.Store.Checkout;

    /// <summary>Minute billing at rate 100 with one offer (pay 1000 for 30 min), beds 1-2 on UID1, a lotion (250 GBP, 3 in stock), a customer with 5 min.</summary>
    public CheckoutTests()
    {
        salon = new TestSalon(clock);
        controller = salon.ConfigureBeds();
        product = Product("GBP");
        customer = Customer(5);
        Price(100);
    }
    public void Dispose() => salon.Dispose();

    /// <summary>
    /// Rate is in hundredths of a minor unit per minute, as the quotes show: 10 minutes at 100 cost
    /// 10. The permanent offer charges 1000 for 30 credit minutes.
    /// </summary>
    void Price(long rate) => salon.Store.Pricing.Save(salon.Store.Pricing.Read() with { MinuteRate = rate, Permanent = [new(offer, true, 1000, 30, null, null)] }, "owner");
    Guid Product(string currency)
    {
        var id = Guid.NewGuid();
        // Each product starts with 3 in stock at 250 minor units, in the given currency.
        salon.Sql("INSERT INTO shop_products(id,name,price_minor,currency,stock,updated_by,updated_at) VALUES($id,'Lotion',250,$c,3,'t','')", ("$id", id.ToString()), ("$c", currency));
        return id;
    }
    Guid Customer(long minutes)
    {
        var id = Guid.NewGuid();
        // The minutes inserted here have no credit lot behind them; minutes bought through the
        // offer also get a row in credit_lots.
        salon.Sql("INSERT INTO customers(id,first_name,last_name,phone,email,language,search_text,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,note,created_by,created_at,updated_by,updated_at) VALUES($id,'Ann','Lee','','','en','ann lee',$m,0,0,0,0,'','','t','','t','')", ("$id", id.ToString()), ("$m", minutes));
        return id;
    }
    /// <summary>
    /// assignments is pasted into the SQL as written, so callers pass literal column settings.
    /// </summary>
    void Set(Guid id, string assignments) => salon.Sql("UPDATE customers SET " + assignments + " WHERE id=$id", ("$id", id.ToString()));
    object? Balance(Guid id) => salon.Sql("SELECT minute_balance FROM customers WHERE id=$id", ("$id", id.ToString()));
    object? Status(Guid queue) => salon.Sql("SELECT status FROM tanning_queue WHERE id=$id", ("$id", queue.ToString()));
    /// <summary>
    /// Each call makes a new id, which becomes the booking's id once the item is paid.
    /// </summary>
    static CartItem Tan(int bed = 1, int min = 10) => new(CartItemKind.Tanning, Guid.NewGuid(), 1, bed, min);
    CartItem Offer() => new(CartItemKind.Offer, offer);
    static void Refused(string code, Action action) => Assert.Equal(code, Assert.Throws<ClientException>(action).Code);
    /// <summary>
    /// Pays exactly the quoted due in cash, passing the quote's token so that Pay accepts it.
    /// </summary>
    CheckoutReceipt Pay(Guid? who, bool credit, CartItem[] items, Guid? guest = null)
    {
        var q = Co.Quote(who, items, credit, guest);
        return Co.Pay(new(Guid.NewGuid(), who, items, credit, q.Token, PaymentMethod.Cash, q.DueMinor, guest));
    }
    /// <summary>
    /// Reserves a USB session for the booking on controller UID1; cooling passes the request of a
    /// session still cooling on the bed, as UsbRules uses.
    /// </summary>
    UsbSessionCommand Reserve(CartItem tan, long cooling = 0) => Co.ReserveUsbSession(tan.Id, controller, "UID1", 1, 0, cooling);

    [Fact]
    public void QuoteAndPayACart()
    {
        var tan = Tan();
        CartItem[] items = [tan, Offer(), new(CartItemKind.Product, product, 2)];
        // Worked example: the offer adds 30 to the 5 minutes on file, and the tan takes 10 of
        // those 35, leaving 25. Cash is the offer's 1000 plus two lotions at 500, so 1500, and the
        // tan costs nothing.
        var q = Co.Quote(customer, items, true);
        Assert.Equal((1500L, 10L, 25L), (q.DueMinor, q.CreditUsedUnits, q.BalanceAfterUnits));
        // 1550 received in cash gives 50 change.
        var r = Co.Pay(new(Guid.NewGuid(), customer, items, true, q.Token, PaymentMethod.Cash, 1550));
        Assert.Equal((1500L, 50L, 25L, "GBP"), (r.DueMinor, r.ChangeMinor, r.BalanceAfterUnits, r.Currency));
        Assert.Equal(25L, Balance(customer));
        Assert.Equal(1L, salon.Sql("SELECT stock FROM shop_products"));
        Assert.Equal(1L, salon.Sql("SELECT count(*) FROM shop_stock_events WHERE before_stock=3 AND after_stock=1"));
        Assert.Equal(1500L, salon.Sql("SELECT sum(amount_minor) FROM financial_sales"));
        // The 10 credit minutes came from the offer's lot, leaving 20 there, while the 5 minutes
        // without a lot stay.
        Assert.Equal(20L, salon.Sql("SELECT remaining FROM credit_lots"));
        var booking = Assert.Single(Co.ReadQueue());
        // The booking keeps the cart item's id and records 5 preparation minutes and the 10 credit
        // minutes it used.
        Assert.Equal((tan.Id, 5, 10L, "Ann Lee"), (booking.Id, booking.PreparationMinutes, booking.CreditUsedUnits, booking.CustomerName));
        Assert.Equal(10L, salon.Sql("SELECT paid_credit FROM queue_settlements"));
        Assert.Equal("GBP", salon.Sql("SELECT json_extract(receipt,'$.Currency') FROM checkout_receipts"));
    }

    [Fact]
    public void PayReplaysTheSameRequest()
    {
        CartItem[] items = [new(CartItemKind.Product, product), Tan()];
        var q = Co.Quote(customer, items, false);
        CheckoutRequest request = new(Guid.NewGuid(), customer, items, false, q.Token, PaymentMethod.Card, q.DueMinor);
        var receipt = Co.Pay(request);
        // A lotion at 250 plus a 10-minute tan at rate 100 makes 260.
        Assert.Equal(260L, receipt.DueMinor);
        // Paying again with the same request id returns the stored receipt, even with the items
        // reordered, and stock is taken only once, from 3 to 2.
        Assert.Equal(receipt, Co.Pay(request with { Items = [.. items.Reverse()] }));
        Assert.Equal(2L, salon.Sql("SELECT stock FROM shop_products"));
        // The same request id with a different received amount is refused, not replayed.
        Refused("CheckoutInvalid", () => Co.Pay(request with { ReceivedMinor = 261 }));
    }

    [Fact]
    public void PaygGuestsAreNumberedPerDay()
    {
        // Guest numbers count from 1 each day by the fake clock: 1 and 2 today, then 1 again after
        // a day.
        var first = Co.ReservePaygGuest(); var second = Co.ReservePaygGuest();
        clock.Advance(TimeSpan.FromDays(1));
        Assert.Equal((1L, 2L, 1L), (first.Number, second.Number, Co.ReservePaygGuest().Number));
        // The guest takes the customer's place: no customer id, the guest id passed, and the queue
        // shows the guest as #2.
        Assert.Equal(10L, Pay(null, false, [Tan()], second.Id).DueMinor);
        Assert.Equal("#2", Assert.Single(Co.ReadQueue()).CustomerName);
        // A guest already used for a payment can't be quoted again, and a guest id can't be
        // combined with a customer.
        Refused("CheckoutCustomerChanged", () => Co.Quote(null, [Tan()], false, second.Id));
        Refused("CheckoutCustomerChanged", () => Co.Quote(customer, [Tan()], false, first.Id));
    }

    [Fact]
    public void ConfirmStartsTheFirstBookingOfAnIdleBed()
    {
        var a = Tan(); var b = Tan();
        Pay(customer, false, [a]); Pay(customer, false, [b]);
        // b waits behind a on bed 1, so it can't be confirmed first.
        Refused("CheckoutBedChanged", () => Co.ConfirmQueue(b.Id));
        Co.ConfirmQueue(a.Id);
        Assert.Equal(a.Id, Assert.Single(Co.ReadStartedBookings()).Id);
        Assert.Equal(1, Assert.Single(Co.ReadStartedBeds()));
        Assert.True(Co.HasPendingTanning(customer));
        Assert.Equal(customer, Assert.Single(Co.ReadRecentBedCustomers(1)).Id);
        // After a has started the bed is busy, so b is still refused.
        Refused("CheckoutBedChanged", () => Co.ConfirmQueue(b.Id));
    }

    [Fact]
    public void BedOneSimulationRunsItsStages()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        Co.ConfirmQueue(tan.Id, simulateBedOne: true);
        // Each phase lasts 20 seconds on the fake clock; the start signal, 5 seconds into
        // preparing, moves straight to tanning with the full 20 seconds.
        Assert.Equal(new(SimulationPhase.Preparing, TimeSpan.FromSeconds(20)), Co.ReadBedOneSimulation());
        clock.Advance(TimeSpan.FromSeconds(5));
        Assert.Equal(new(SimulationPhase.Tanning, TimeSpan.FromSeconds(20)), Co.ReadBedOneSimulation(startSignal: true));
        clock.Advance(TimeSpan.FromSeconds(20));
        Assert.Equal(new(SimulationPhase.Cooling, TimeSpan.FromSeconds(20)), Co.ReadBedOneSimulation());
        clock.Advance(TimeSpan.FromSeconds(20));
        Assert.Equal(SimulationPhase.Ready, Co.ReadBedOneSimulation().Phase);
        Assert.Equal("Completed", Status(tan.Id));
    }

    [Fact]
    public void EmulatorCompletesItsBooking()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        Co.ConfirmQueue(tan.Id, externalEmulator: true);
        Assert.Equal(tan.Id, Assert.Single(Co.ReadEmulatorBookings()).Id);
        Co.CompleteEmulatorBooking(tan.Id);
        Assert.Empty(Co.ReadEmulatorBookings());
        Assert.Equal("Completed", Status(tan.Id));
    }

    [Fact]
    public void EditMovesAWaitingBookingAndReturnsCredit()
    {
        var tan = Tan();
        Pay(customer, true, [tan, Offer()]);
        // Moving the 10-minute tan to bed 2 for 3 minutes: credit paid all of it, so 7 minutes go
        // back as credit and no cash changes.
        var quote = Co.QuoteQueueEdit(tan.Id, 2, 3, true);
        Assert.Equal((0L, -7L, "Bed 2"), (quote.CashDelta, quote.CreditDelta, quote.BedName));
        var request = new QueueEditRequest(Guid.NewGuid(), quote);
        // Editing twice with the same request returns the same quote and applies it once: balance
        // 25 + 7 = 32, and the lot 20 + 7 = 27.
        Assert.Equal(quote, Co.EditQueue(request));
        Assert.Equal(quote, Co.EditQueue(request));
        Assert.Equal(32L, Balance(customer));
        Assert.Equal(27L, salon.Sql("SELECT remaining FROM credit_lots"));
        var booking = Assert.Single(Co.ReadQueue());
        Assert.Equal((2, 3, 3L), (booking.BedNumber, booking.Minutes, booking.CreditUsedUnits));
        // A request whose quote no longer matches the booking is refused.
        Refused("CheckoutChanged", () => Co.EditQueue(new(Guid.NewGuid(), quote with { Minutes = 4 })));
    }

    [Fact]
    public void CancelReturnsCreditAndCashOnce()
    {
        var tan = Tan();
        // Paid with credit: the 5 minutes on file plus 5 minutes in cash, at 1 minor unit per
        // minute.
        Pay(customer, true, [tan]);
        Assert.Equal(0L, Balance(customer));
        var cancelled = Co.CancelQueue(tan.Id);
        // The cancellation gives back the 5 credit minutes and refunds 5 in cash, by the original
        // payment method.
        Assert.Equal(new QueueCancellation(tan.Id, "Ann Lee", BillingMode.Minutes, "GBP", 5, 0, 5, PaymentMethod.Cash), cancelled);
        // A second cancel returns the same record without refunding again.
        Assert.Equal(cancelled, Co.CancelQueue(tan.Id));
        Assert.Equal(5L, Balance(customer));
        Assert.Equal(5L, salon.Sql("SELECT sum(amount_minor) FROM financial_refunds"));
        Assert.Equal("Cancelled", Status(tan.Id));
    }

    [Fact]
    public void UsbSessionRunsToCompletion()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        var command = Reserve(tan);
        Assert.Equal("SESSION 1 1 300 600 180", command.Command);
        // The command moves through Sending to Accepted before the controller's state is observed.
        Co.SetUsbCommandState(tan.Id, "Sending"); Co.SetUsbCommandState(tan.Id, "Accepted");
        Co.ObserveUsbState(command, "preparing", 1000);
        var pending = Assert.Single(Co.ReadUsbCommands());
        Assert.Equal(("Accepted", "preparing"), (pending.State, pending.Phase));
        // The same start report sent twice is recorded only once.
        Co.RecordUsbStart("UID1", 1, 1, 1, true); Co.RecordUsbStart("UID1", 1, 1, 1, true);
        Assert.Equal(1L, salon.Sql("SELECT count(*) FROM usb_start_events"));
        // Reaching ready completes the booking and takes the command off the pending list.
        Co.ObserveUsbState(command, "ready", 0);
        Assert.Empty(Co.ReadUsbCommands());
        Assert.Equal("Completed", Status(tan.Id));
    }

    [Fact]
    public void UsbCancelDuringPreparationRefunds()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        var command = Reserve(tan); Co.SetUsbCommandState(tan.Id, "Accepted"); Co.ObserveUsbState(command, "preparing", 1000);
        // Cancelling while preparing first sets the cancel to Sending; FinishUsbCancellation then
        // records that the controller confirmed it.
        Co.BeginUsbCancellation(tan.Id, 2);
        Assert.Equal("Sending", Co.UsbCancellationState(tan.Id));
        Co.FinishUsbCancellation(tan.Id, true);
        // ForController opens a store with no session; it settles the confirmed cancellation and
        // refunds the 10 paid.
        var usb = CheckoutStore.ForController(salon.Store.ConnectionString, () => null);
        Assert.Equal(10L, usb.CompleteConfirmedUsbCancellation(tan.Id).RefundMinor);
        Assert.Equal("Cancelled", Status(tan.Id));
        Assert.Equal("Settled", usb.UsbCancellationState(tan.Id));
        Assert.Equal("Completed CancelledBeforeTanning", salon.Sql("SELECT state||' '||error FROM usb_session_commands"));
    }

    [Fact]
    public void ManualUsbCommandsTakeTheNextRequest()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        Reserve(tan); Co.SetUsbCommandState(tan.Id, "Accepted");
        // The session used request 1, so the manual start takes request 2 and the stop takes
        // request 3.
        Assert.Equal((2L, "START 2 1 1 600", "UID1"), Co.ReserveUsbManual(1, true, 10, 0, 1));
        Assert.Equal("STOP 3 1 1", Co.ReserveUsbManual(1, false, 0, 0, 1).command);
        // The first finish result stays: a later Rejected for request 2 doesn't overwrite
        // Accepted.
        Co.FinishUsbManual("UID1", 2, "Accepted"); Co.FinishUsbManual("UID1", 2, "Rejected");
        Assert.Equal("Accepted", salon.Sql("SELECT state FROM usb_manual_commands WHERE request=2"));
        Refused("CheckoutBedChanged", () => Co.ReserveUsbManual(1, true, 10, 0, 9));
    }

    [Fact]
    public void OwnerResolvesAnInterruptedUsbBooking()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        Reserve(tan); Co.SetUsbCommandState(tan.Id, "Interrupted");
        // Resolving completes the booking, stores the resolution reason on the command and logs
        // one device event.
        Co.ResolveUsbInterrupted(tan.Id);
        Assert.Equal("Completed", Status(tan.Id));
        Assert.Equal("OwnerResolvedAfterHardwareReady", salon.Sql("SELECT error FROM usb_session_commands"));
        Assert.Equal(1L, salon.Sql("SELECT count(*) FROM device_events WHERE action='UsbInterruptedResolved'"));
    }

    [Fact]
    public void PricingSavesAndRatesFollowTheMode()
    {
        var today = DateOnly.FromDateTime(Start.Date);
        var pricing = salon.Store.Pricing.Read();
        Assert.Equal((BillingMode.Minutes, 100L, 30L), (pricing.Mode, pricing.MinuteRate, pricing.Permanent[0].Credit));
        // A daily price of 150 applies only on its own day, and the next day falls back to 100, so
        // 10 minutes today cost 15.
        salon.Store.Pricing.Save(pricing with { DailyPrices = [new(today, 150)] }, "owner");
        pricing = salon.Store.Pricing.Read();
        Assert.Equal((150L, 100L), (PricingAvailability.MinuteRate(pricing, today, 1), PricingAvailability.MinuteRate(pricing, today.AddDays(1))));
        Assert.Equal(15L, Co.Quote(customer, [Tan()], false).DueMinor);
        salon.Sql("UPDATE salon_settings SET billing_mode='MoneyBalance'");
        pricing = salon.Store.Pricing.Read();
        // In MoneyBalance mode each bed has its own rate, here 100 times its number. Bed 3 has
        // none, so its rate is null, and 10 minutes on bed 2 at 200 cost 20.
        salon.Store.Pricing.Save(pricing with { DailyPrices = [], BedPrices = [.. pricing.BedPrices.Select(b => b with { Rate = b.Number * 100 })] }, "owner");
        pricing = salon.Store.Pricing.Read();
        Assert.Equal((100L, 200L, (long?)null), (PricingAvailability.MinuteRate(pricing, today, 1), PricingAvailability.MinuteRate(pricing, today, 2), PricingAvailability.MinuteRate(pricing, today, 3)));
        Assert.Equal(20L, Co.Quote(customer, [Tan(2, 10)], false).DueMinor);
    }

    [Fact]
    public void SessionsAndManagementRules()
    {
        var employee = Guid.NewGuid();
        salon.Sql("INSERT INTO employees(id,revision,name,username,normalized_username,phone,email,active,salt,password_hash,iterations,updated_by,updated_at) VALUES($id,1,'Eve','eve','EVE','','',1,x'00',x'00',1,'t','')", ("$id", employee.ToString()));
        // An employee session with revision 1, matching the stored row, may read the queue but may
        // not take management actions.
        salon.Session = new(employee, "Eve", false, 1);
        Assert.Empty(Co.ReadQueue());
        Refused("ManagementOnly", () => Co.CancelOfflineQueue(Guid.NewGuid()));
        Refused("ManagementOnly", () => Co.ResolveUsbInterrupted(Guid.NewGuid()));
        // A session whose revision differs from the employee row counts as ended.
        salon.Session = new(employee, "Eve", false, 2);
        Refused("EmployeeSessionEnded", () => Co.ReadQueue());
        salon.Session = null;
        // With no session, checkout requires credentials, yet the store from ForController still
        // reads USB commands.
        Refused("InvalidCredentials", () => Co.Quote(null, [new(CartItemKind.Product, product)], false));
        Assert.Empty(CheckoutStore.ForController(salon.Store.ConnectionString, () => null).ReadUsbCommands());
    }

    [Fact]
    public void QuoteNeedsSetup()
    {
        // Only beds 1 and 2 are set up, so bed 3 is refused.
        Refused("CheckoutBedChanged", () => Co.Quote(customer, [Tan(3)], false));
        // A EUR product doesn't match the GBP pricing currency.
        Refused("FinanceCurrencyChanged", () => Co.Quote(null, [new(CartItemKind.Product, Product("EUR"))], false));
        salon.Sql("UPDATE pricing_configuration SET payload=NULL");
        Refused("CheckoutPriceRequired", () => Co.Quote(customer, [Tan()], false));
        // Without a billing mode, both quoting and reading the pricing are refused.
        salon.Sql("UPDATE salon_settings SET billing_mode=NULL");
        Refused("BillingModeRequired", () => Co.Quote(customer, [Tan()], false));
        Refused("BillingModeRequired", () => salon.Store.Pricing.Read());
    }

    [Fact]
    public void CartRules()
    {
        var lotion = new CartItem(CartItemKind.Product, product);
        // Each cart is malformed: empty, quantity 0, 61 minutes, bed 17, 4 preparation minutes, or
        // the same product twice.
        foreach (var items in new CartItem[][] { [], [lotion with { Quantity = 0 }], [Tan(min: 61)], [Tan(17)], [Tan() with { PreparationMinutes = 4 }], [lotion, lotion] })
            Refused("CheckoutInvalid", () => Co.Quote(customer, items, false));
        Refused("CheckoutOneSession", () => Co.Quote(customer, [Tan(), Tan(2)], false));
        // With neither a customer nor a guest, tanning and offers are refused; a product alone can
        // be sold this way, as PaymentRules shows.
        Refused("HomeSelectCustomer", () => Co.Quote(null, [Tan()], false));
        Refused("HomeSelectCustomer", () => Co.Quote(null, [Offer()], false));
        // 4 lotions against a stock of 3.
        Refused("CheckoutStockChanged", () => Co.Quote(null, [lotion with { Quantity = 4 }], false));
        Refused("CheckoutOfferChanged", () => Co.Quote(customer, [new(CartItemKind.Offer, Guid.NewGuid())], false));
        // An unknown offer, or 100 of the offer, is refused as a changed offer.
        Refused("CheckoutOfferChanged", () => Co.Quote(customer, [Offer() with { Quantity = 100 }], false));
    }

    [Fact]
    public void PaymentRules()
    {
        CartItem[] items = [new(CartItemKind.Product, product)];
        var quote = Co.Quote(null, items, false);
        CheckoutRequest request = new(Guid.NewGuid(), null, items, false, quote.Token, PaymentMethod.Cash, 250);
        // Cash must cover the due 250; by card, the received amount must be exactly the amount
        // due.
        Refused("CheckoutCashShort", () => Co.Pay(request with { ReceivedMinor = 249 }));
        Refused("CheckoutInvalid", () => Co.Pay(request with { Method = PaymentMethod.Card, ReceivedMinor = 300 }));
        // Raising the product's revision after the quote makes the quote's token invalid.
        salon.Sql("UPDATE shop_products SET revision=2");
        Refused("CheckoutChanged", () => Co.Pay(request));
    }

    [Fact]
    public void ServiceAndStaffRules()
    {
        var service = Customer(20); Set(service, "is_service=1");
        // A service customer must give a reason, and a reason is refused for anyone else.
        Refused("ServiceReasonRequired", () => Co.Quote(service, [Tan()], false));
        Refused("CheckoutInvalid", () => Co.Quote(customer, [Tan() with { ServiceReason = "Lamp test" }], false));
        var serviced = Tan() with { ServiceReason = "Lamp test" };
        // The service tan is free, leaves the 20 minutes untouched even with credit on, and queues
        // an owner alert keyed service: plus the booking id.
        Assert.Equal(0L, Pay(service, true, [serviced]).DueMinor);
        Assert.Equal(20L, Balance(service));
        Assert.Equal(1L, salon.Sql("SELECT count(*) FROM owner_alert_outbox WHERE event_key=$k", ("$k", $"service:{serviced.Id}")));

        // A staff member with a monthly limit of 2 is refused until the allowance is marked as
        // configured.
        var staff = Customer(0); Set(staff, "is_staff=1,staff_monthly_limit=2,staff_allowance_configured=0");
        Refused("StaffAllowanceUnavailable", () => Co.Quote(staff, [Tan()], false));
        Set(staff, "staff_allowance_configured=1");
        var tan = Tan(2);
        Assert.Equal(0L, Pay(staff, false, [tan]).DueMinor);
        // The free tan takes 1 of the 2 and sets a staff period; cancelling gives the 1 back.
        Assert.Equal(1L, salon.Sql("SELECT staff_remaining FROM customers WHERE id=$id AND staff_period<>''", ("$id", staff.ToString())));
        Assert.Equal(1L, Co.CancelQueue(tan.Id).StaffReturned);
        Assert.Equal(2L, salon.Sql("SELECT staff_remaining FROM customers WHERE id=$id", ("$id", staff.ToString())));

        // The owner's customer row gets unlimited staff tanning at no charge.
        var owner = Guid.Parse((string)salon.Sql("SELECT id FROM customers WHERE is_owner=1")!);
        var own = Co.Quote(owner, [Tan()], false);
        Assert.Equal((true, 0L), (own.UnlimitedStaff, own.DueMinor));
    }

    [Fact]
    public void PricesRoundAndBalancesAreCapped()
    {
        Price(125);
        // 3 minutes at 125 is 3.75 minor units, charged as 4.
        Assert.Equal(4L, Co.Quote(customer, [Tan(min: 3)], false).DueMinor);
        Price(120); Set(customer, "minute_balance=10");
        // 15 minutes with 10 in credit leaves 5 to pay at 120, which gives 6.
        Assert.Equal(6L, Co.Quote(customer, [Tan(min: 15)], true).DueMinor);
        Set(customer, "minute_balance=999990");
        // Adding the offer's 30 minutes to 999990 is refused at the balance cap.
        Refused("CheckoutBalanceLimit", () => Co.Quote(customer, [Offer()], false));
    }

    [Fact]
    public void BoughtCreditExpires()
    {
        // a: 30 from the offer lot and the 5 lot-less minutes, 5 min paid; c: 10 from a second lot that keeps 20 unused.
        var a = Tan(min: 40); var c = Tan(2);
        Pay(customer, true, [a, Offer()]);
        // Buying the offer again without using credit creates a second lot of 30.
        Pay(customer, false, [Offer()]);
        Pay(customer, true, [c]);
        Assert.Equal(20L, Balance(customer));
        var late = Tan(2);
        var quote = Co.Quote(customer, [late], true);
        // Advancing the clock 396 days expires the 20 left in the second lot: reading the customer
        // records the expiry and zeroes the balance.
        clock.Advance(TimeSpan.FromDays(396));
        Assert.Equal(0L, salon.Store.Customers.Get(customer, clock.GetUtcNow()).MinuteBalance);
        // The quote taken before expiry no longer matches, so Pay refuses it.
        Refused("CheckoutChanged", () => Co.Pay(new(Guid.NewGuid(), customer, [late], true, quote.Token, PaymentMethod.Cash, quote.DueMinor)));
        Assert.Equal(0L, Balance(customer));
        Assert.Equal(1L, salon.Sql("SELECT count(*) FROM customer_events WHERE action='CreditExpired' AND minutes_before=20 AND minutes_after=0"));
        // c's 10 minutes came from the expired lot, so cancelling it returns no credit.
        Assert.Equal(0L, Co.CancelQueue(c.Id).CreditReturned);
        // a's 5 minutes without a lot still count: shrinking a to 10 minutes without credit gives
        // back 5, and cancelling a returns those 5.
        Assert.Equal(-5L, Co.QuoteQueueEdit(a.Id, 1, 10, false).CreditDelta);
        Assert.Equal(5L, Co.CancelQueue(a.Id).CreditReturned);
        Assert.Equal(5L, Balance(customer));
    }

    [Fact]
    public void QueueEditAndCancelRules()
    {
        var tan = Tan(); Pay(customer, false, [tan]);
        // Raising paid_minor above the 10 actually paid makes the refund larger than the payment.
        salon.Sql("UPDATE tanning_queue SET paid_minor=11");
        Refused("FinanceRefundExceeded", () => Co.CancelQueue(tan.Id));
        // After the pricing currency changes, the GBP booking can't be edited.
        salon.Sql("UPDATE pricing_configuration SET payload=replace(payload,'GBP','EUR')");
        Refused("FinanceCurrencyChanged", () => Co.QuoteQueueEdit(tan.Id, 1, 5, false));
        // Once a USB session is reserved, the booking can't be edited or cancelled from the queue.
        Reserve(tan);
        Refused("QueueEditUnavailable", () => Co.QuoteQueueEdit(tan.Id, 1, 5, false));
        Refused("QueueCancellationUnavailable", () => Co.CancelQueue(tan.Id));
        var guest = Tan(2); Pay(null, false, [guest], Co.ReservePaygGuest().Id);
        // Credit recorded on a guest booking sends the cancel to refund review.
        salon.Sql("UPDATE queue_settlements SET paid_credit=1 WHERE queue_id=$id", ("$id", guest.Id.ToString()));
        Refused("QueueRefundReview", () => Co.CancelQueue(guest.Id));
    }

    [Fact]
    public void UsbRules()
    {
        // a, 5 minutes, is first on bed 1, and b, 10 minutes, waits behind it.
        var a = Tan(min: 5); var b = Tan();
        Pay(customer, false, [a]); Pay(customer, false, [b]);
        Refused("CheckoutBedChanged", () => Reserve(b));
        // Passing uint.MaxValue where Reserve passes 0 is refused with UsbRequestExhausted.
        Refused("UsbRequestExhausted", () => Co.ReserveUsbSession(a.Id, controller, "UID1", 1, uint.MaxValue));
        var first = Reserve(a);
        Refused("UsbSessionPending", () => Reserve(a));
        // A cancellation can't begin before the controller has accepted the session.
        Refused("QueueCancellationUnavailable", () => Co.BeginUsbCancellation(a.Id, 2));
        // Completed can't be set directly; a booking reaches it through observed controller
        // states.
        Assert.Throws<ArgumentException>(() => Co.SetUsbCommandState(a.Id, "Completed"));
        // A start report whose identity doesn't match the reserved session is refused.
        Refused("UsbInvalidIdentity", () => Co.RecordUsbStart("UID1", 1, 0, 1, true));
        // A short session in cooling hands the bed to the next booking once the new session is accepted.
        Co.ObserveUsbState(first, "cooling", 1000);
        Refused("CheckoutBedChanged", () => Reserve(b));
        // Passing the cooling session's request lets b take request 2 while a is cooling.
        Assert.Equal(2L, Reserve(b, first.Request).Request);
        Assert.True(Co.CanResumeCoolingSession(b.Id, first.Request));
        // Accepting b completes a; the later rejection of b doesn't reopen a, and b stays queued
        // alone.
        Co.SetUsbCommandState(b.Id, "Accepted");
        Assert.Equal("Completed", Status(a.Id));
        Co.SetUsbCommandState(b.Id, "Rejected");
        Assert.Equal(b.Id, Assert.Single(Co.ReadQueue()).Id);
    }
}
