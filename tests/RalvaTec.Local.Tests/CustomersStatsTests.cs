/*
 * Exercises the local stores against a throwaway salon database: tanning sessions and bed
 * maintenance statistics, sales, refunds and financial reports, salon configuration and media, USB
 * device identity, a customer's activity timeline and shared wallets, customer lookup, and the
 * controller catalog cache. Helpers insert customer and employee rows straight through SQL so that
 * tests can set fields such as the staff period, the wallet or the creation time. Tests replace
 * TestSalon.Session with a staff session, a session with a changed revision, or null, to check
 * that management-only operations refuse. Refusals are compared by their ClientException code.
 */
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts.Management;
using RalvaTec.Local.Customers;
using RalvaTec.Local.Devices;
using RalvaTec.Local.Statistics;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Tests;

public class CustomersStatsTests
{
    static readonly DateOnly Day = new(2024, 3, 4); // a Monday
    /// <summary>
    /// Hours are counted from midnight of Day and may pass 24: At(23.5) is 23:30 on Day, and
    /// At(24.5) is 00:30 the next day.
    /// </summary>
    static DateTimeOffset At(double hours) => new(Day.ToDateTime(TimeOnly.MinValue).AddHours(hours));
    static string Code(Action a) => Assert.Throws<ClientException>(a).Code;

    /// <summary>
    /// The row is marked as staff only when limit is above zero; number is the current maximum plus
    /// one, and both created and updated times are written in round-trip "O" format.
    /// </summary>
    static Guid Customer(TestSalon s, long limit = 0, long remaining = 0, string period = "2000-01-03", Guid? wallet = null, DateTimeOffset? created = null)
    {
        var id = Guid.NewGuid();
        s.Sql("INSERT INTO customers(id,first_name,last_name,phone,email,language,search_text,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,note,created_by,created_at,updated_by,updated_at,number,wallet_id) " +
              "VALUES($id,'Ana','Bee','','','en','ana bee',0,0,$staff,$limit,$rem,$period,'','t',$at,'t',$at,(SELECT COALESCE(MAX(number),0)+1 FROM customers),$wallet)",
            ("$id", id.ToString()), ("$staff", limit > 0), ("$limit", limit), ("$rem", remaining), ("$period", period), ("$wallet", wallet?.ToString()), ("$at", (created ?? DateTimeOffset.UtcNow).ToString("O")));
        return id;
    }

    /// <summary>
    /// Inserts an active employee and returns a non-management session with revision 1; a session
    /// with any other revision is refused as ended.
    /// </summary>
    static LocalSession Staff(TestSalon s)
    {
        var id = Guid.NewGuid();
        s.Sql("INSERT INTO employees(id,name,username,normalized_username,phone,email,active,salt,password_hash,iterations,updated_by,updated_at) VALUES($id,'Staff','staff','staff','','',1,x'00',x'00',1,'t','t')", ("$id", id.ToString()));
        return new(id, "Staff", false, 1);
    }

    [Fact]
    public void Statistics_Sessions_Read_Maintenance()
    {
        using var s = new TestSalon(); s.ConfigureBeds(); var st = s.Store.Statistics; var c = Customer(s); var id = Guid.NewGuid();
        var before = st.Read(Day, Day);
        // The session runs from 23:30 to 00:30, so 1800 s count on Day and 1800 s on the next day.
        // Recording the same id again returns false instead of adding it twice.
        Assert.True(st.RecordSession(id, 1, At(23.5), At(24.5), c));
        Assert.False(st.RecordSession(id, 1, At(23.5), At(24.5), c));
        var now = DateTimeOffset.UtcNow;
        // Rejected cases: a known id with another bed, an overlap on bed 1 (23:45–24:00),
        // unconfigured bed 3, a 25-hour span, an end in the future, an empty id, and an inactive
        // customer.
        foreach (var bad in new Action[] {
            () => st.RecordSession(id, 2, At(23.5), At(24.5), c), () => st.RecordSession(Guid.NewGuid(), 1, At(23.75), At(24), null),
            () => st.RecordSession(Guid.NewGuid(), 3, At(1), At(2)), () => st.RecordSession(Guid.NewGuid(), 1, At(0), At(25)),
            () => st.RecordSession(Guid.NewGuid(), 1, now, now.AddMinutes(5)), () => st.RecordSession(Guid.Empty, 1, At(1), At(2)),
            () => { s.Sql("UPDATE customers SET is_inactive=1 WHERE id=$id", ("$id", c.ToString())); st.RecordSession(Guid.NewGuid(), 1, At(1), At(2), c); } })
            Assert.Equal("StatisticsSessionInvalid", Code(bad));

        // A customer created at 12:00 on Day and one employee are added, so the New customers and
        // Employees counts each rise by one.
        Customer(s, created: At(12)); var staff = Staff(s);
        var day = st.Read(Day, Day); var bed = day.Beds[0];
        // All 16 beds are listed. Bed 1 shows only Day's 1800 s of usage, but lifetime and service
        // time hold the whole 3600 s session; bed 3 is not active.
        Assert.Equal((16, 1800L, 1L, 3600L, 3600L, true, false), (day.Beds.Count, bed.UsageSeconds, bed.Sessions, bed.LifetimeSeconds, bed.ServiceSeconds, bed.Active, day.Beds[2].Active));
        Assert.Equal(1800, st.Read(Day.AddDays(1), Day.AddDays(1)).Beds[0].UsageSeconds);
        Assert.Equal((before.ActiveCustomers, before.NewCustomers + 1, before.Employees + 1), (day.ActiveCustomers, day.NewCustomers, day.Employees));
        // Rejected ranges: an end before the start, a span 3661 days past the start, and an end at
        // DateOnly.MaxValue.
        foreach (var (from, to) in new[] { (Day, Day.AddDays(-1)), (Day, Day.AddDays(3661)), (Day, DateOnly.MaxValue) })
            Assert.Equal("StatisticsRangeInvalid", Code(() => st.Read(from, to)));

        // Configure takes the bed's current revision, so a stale or future revision gives
        // StatisticsChanged; each successful call raises the revision by one.
        Assert.Equal("StatisticsChanged", Code(() => st.Configure(1, bed.Revision + 1, 3600, 600, 0, "")));
        // A second value larger than the first (7200 > 3600) is invalid, and so is a non-zero
        // third value with a blank note.
        Assert.Equal("MaintenanceInvalid", Code(() => st.Configure(1, bed.Revision, 3600, 7200, 0, "")));
        Assert.Equal("MaintenanceInvalid", Code(() => st.Configure(1, bed.Revision, 3600, 600, 60, " ")));
        // The 1800 with the note "old lamps" raises lifetime and service from 3600 to 5400; the
        // next call passes 0 and does not take that back, and one owner alert is queued.
        st.Configure(1, bed.Revision, 3600, 600, 1800, "old lamps");
        st.Configure(1, bed.Revision + 1, 3600, 600, 0, "");
        bed = st.Read(Day, Day).Beds[0];
        Assert.Equal((5400L, 5400L, 1L), (bed.LifetimeSeconds, bed.ServiceSeconds, (long)s.Sql("SELECT count(*) FROM owner_alert_outbox")!));

        // The confirmation must match the bed name exactly once trimmed: "bed 1" fails on case,
        // while " Bed 1 " passes. The reason must not be blank.
        Assert.Equal("MaintenanceConfirmation", Code(() => st.Reset(1, bed.Revision, "bed 1", "new lamps")));
        Assert.Equal("MaintenanceReasonRequired", Code(() => st.Reset(1, bed.Revision, "Bed 1", " ")));
        st.Reset(1, bed.Revision, " Bed 1 ", "new lamps");
        bed = st.Read(Day, Day).Beds[0];
        // A reset clears service time but keeps lifetime, and it records who reset.
        Assert.Equal((5400L, 0L, "owner"), (bed.LifetimeSeconds, bed.ServiceSeconds, bed.ResetBy));
        var history = st.History(1);
        // History lists the newest entry first: the reset at index 0 carries no limit, and the
        // first Configure, with 3600, is at index 2.
        Assert.Equal(("MaintenanceReset", null, "MaintenanceConfigured", 3600L), (history[0].Action, history[0].LimitSeconds, history[2].Action, history[2].LimitSeconds));
        // Only the part after the reset counts towards service.
        var reset = bed.ResetAt!.Value;
        // The session runs from 200 s before the reset to 30 s after it: lifetime grows by 230 to
        // 5630, but service counts only 30.
        Assert.True(st.RecordSession(Guid.NewGuid(), 1, reset.AddSeconds(-200), reset.AddSeconds(30)));
        bed = st.Read(Day, Day).Beds[0];
        Assert.Equal((5630L, 30L), (bed.LifetimeSeconds, bed.ServiceSeconds));

        // Converts decimal hours to seconds, 1.5 h → 5400 s; 0.0001 h is 0.36 s and is refused.
        Assert.Equal(5400, StatisticsStore.Hours(1.5m));
        Assert.Equal("MaintenanceInvalid", Code(() => StatisticsStore.Hours(0.0001m)));
        s.Session = staff;
        Assert.Equal("ManagementOnly", Code(() => st.Read(Day, Day)));
    }

    [Fact]
    public void Finance_Sales_Refunds_Reports()
    {
        using var s = new TestSalon(); s.ConfigureBeds(); var f = s.Store.Finances; var c = Customer(s);
        // The lowercase "gbp" is accepted and stored as "GBP". Replaying an identical sale returns
        // false, but the same id with a different amount is invalid.
        var sale = new SaleEntry(Guid.NewGuid(), At(10), RevenueCategory.Tanning, 1000, "gbp", c, 1, "Tan");
        Assert.True(f.RecordSale(sale));
        Assert.False(f.RecordSale(sale));
        Assert.Equal("FinanceInvalid", Code(() => f.RecordSale(sale with { AmountMinor = 999 })));
        Assert.Equal("FinanceCurrencyChanged", Code(() => f.RecordSale(sale with { Id = Guid.NewGuid(), Currency = "EUR" })));
        // Rejected sales: a non-letter currency code, a shop sale that names a bed, and
        // unconfigured bed 3.
        foreach (var bad in new[] { sale with { Currency = "GB1" }, sale with { Category = RevenueCategory.Shop }, sale with { BedNumber = 3 } })
            Assert.Equal("FinanceInvalid", Code(() => f.RecordSale(bad with { Id = Guid.NewGuid() })));
        Assert.True(f.RecordSale(new(Guid.NewGuid(), At(12), RevenueCategory.Tanning, 500, "GBP", null, null, "Walk-in")));
        Assert.True(f.RecordSale(new(Guid.NewGuid(), At(13), RevenueCategory.Shop, 300, "GBP", null, null, "Lotion")));

        var refund = Guid.NewGuid();
        // The 600 refund leaves 400 refundable, so a further 500 exceeds it; a refund dated 09:00,
        // before the 10:00 sale, is invalid.
        Assert.True(f.RecordRefund(refund, sale.Id, At(11), 600, "unused"));
        Assert.False(f.RecordRefund(refund, sale.Id, At(11), 600, "unused"));
        Assert.Equal("FinanceRefundExceeded", Code(() => f.RecordRefund(Guid.NewGuid(), sale.Id, At(11), 500, "more")));
        Assert.Equal("FinanceInvalid", Code(() => f.RecordRefund(Guid.NewGuid(), sale.Id, At(9), 100, "early")));

        var filters = f.Filters();
        Assert.Equal(("GBP", "GBP", 16), (filters.DefaultCurrency, string.Join(",", filters.Currencies), filters.Beds.Count));
        var week = f.Read(FinancialPeriod.Week, Day, "GBP");
        // Sales total 1000 + 500 + 300 = 1800 and refunds 600. Tanning is 1000 + 500 − 600 = 900,
        // shop is 300, and net is 1800 − 600 = 1200.
        Assert.Equal((7, 900L, 300L, 1200L, 1800L, 600L), (week.Buckets.Count, week.TanningMinor, week.ShopMinor, week.NetMinor, week.SalesMinor, week.RefundsMinor));
        // Buckets: seven days in a week, 31 days for March, 12 months for a year.
        Assert.Equal((31, 12), (f.Read(FinancialPeriod.Month, Day, "GBP").Buckets.Count, f.Read(FinancialPeriod.Year, Day, "GBP").Buckets.Count));
        // Bed filter 0 leaves only the bed-less tanning sale (500) and no shop revenue; bed 1
        // gives 1000 − 600 = 400; bed 17 lies beyond the 16 beds and is invalid.
        Assert.Equal((500L, 0L), (f.Read(FinancialPeriod.Week, Day, "GBP", 0).TanningMinor, f.Read(FinancialPeriod.Week, Day, "GBP", 0).ShopMinor));
        Assert.Equal(400L, f.Read(FinancialPeriod.Week, Day, "GBP", 1).TanningMinor);
        Assert.Equal("FinanceInvalid", Code(() => f.Read(FinancialPeriod.Week, Day, "GBP", 17)));
        // Weeks start on Monday: the Sunday six days after Day maps back to Day.
        Assert.Equal(Day, FinancialStore.PeriodRange(FinancialPeriod.Week, Day.AddDays(6)).Start);

        s.Sql("UPDATE customers SET is_inactive=1 WHERE id=$id", ("$id", c.ToString()));
        Assert.Equal("FinanceInvalid", Code(() => f.RecordSale(sale with { Id = Guid.NewGuid() })));
        s.Sql("UPDATE pricing_configuration SET payload='{\"Currency\":\"EUR\"}'");
        // After the price currency changes, replaying the original sale still returns false, so
        // the existing id is recognised before the currency is compared.
        Assert.False(f.RecordSale(sale));
        s.Session = Staff(s);
        Assert.Equal("ManagementOnly", Code(() => f.RecordRefund(Guid.NewGuid(), sale.Id, At(11), 1, "x")));
    }

    [Fact]
    public void SalonConfiguration_Read_Save_Media()
    {
        using var s = new TestSalon(); var cfg = s.Store.Beds.SalonConfiguration; var v = cfg.Read();
        // Defaults of a new salon, read before anything is saved.
        Assert.Equal((2, false, 1L, 8, "none"), (v.SharedWalletAccountLimit, v.RefundUnusedMinutesAfterForceStop, v.Revision, v.SlideSeconds, v.RemoteDataAccess));
        var image = cfg.ImportMedia(new byte[10]);
        // Identical bytes return the same media name and leave a single file under
        // images/information; a 7-byte import is refused.
        Assert.Equal(image, cfg.ImportMedia(new byte[10]));
        Assert.Single(Directory.GetFiles(Path.Combine(s.Directory, "images", "information")));
        Assert.Equal("SalonConfigurationInvalid", Code(() => cfg.ImportMedia(new byte[7])));
        Assert.Equal("SalonConfigurationInvalid", Code(() => cfg.MediaPath(new string('g', 64))));

        // Saving raises the revision from 1 to 2 and logs one SalonConfigurationSaved event;
        // RemoteDataVersion stays empty while remote access is off.
        cfg.Save(v with { SharedWalletAccountLimit = 3, InformationSlides = [image] }, "owner");
        var saved = cfg.Read();
        Assert.Equal((3, 2L, Guid.Empty, image, 1L), (saved.SharedWalletAccountLimit, saved.Revision, saved.RemoteDataVersion, saved.InformationSlides[0], (long)s.Sql("SELECT count(*) FROM events WHERE action='SalonConfigurationSaved'")!));
        // Saving the stale revision-1 value again is refused as changed.
        Assert.Equal("SalonConfigurationChanged", Code(() => cfg.Save(v, "owner")));
        // The owner session is set aside so that saving with no session can be checked, then
        // restored.
        var owner = s.Session; s.Session = null;
        Assert.Equal("ManagementOnly", Code(() => cfg.Save(saved with { RemoteDataAccess = "read" }, "owner")));
        s.Session = owner;
        // Turning on read access for the remote owner gives RemoteDataVersion a non-empty value.
        cfg.Save(saved with { RemoteDataAccess = "read", RemoteOwnerEnabled = true, RemoteOwnerEmail = "a@b.c" }, "owner");
        var remote = s.Store.Beds.SalonConfiguration.Read();
        Assert.Equal(("a@b.c", "read", true), (remote.RemoteOwnerEmail, remote.RemoteDataAccess, remote.RemoteDataVersion != Guid.Empty));

        // The email is not trimmed: a leading space makes it invalid.
        Assert.Equal("RemoteOwnerEmailInvalid", Code(() => cfg.Save(remote with { RemoteOwnerEmail = " a@b.c" }, "owner")));
        // Rejected settings: 31 slides, 2-second slides, access "all", and a background that names
        // no imported media.
        foreach (var bad in new[] { remote with { InformationSlides = Enumerable.Repeat(image, 31).ToArray() }, remote with { SlideSeconds = 2 },
                     remote with { RemoteDataAccess = "all" }, remote with { InformationBackground = new string('a', 64) } })
            Assert.Equal("SalonConfigurationInvalid", Code(() => cfg.Save(bad, "owner")));
    }

    [Fact]
    public void UsbDeviceIdentity_Parse()
    {
        // The base board's 10 channels plus the expander's 6 make the 16 beds reported, so
        // Channels is 16.
        const string json = """{"type":"device_info","device_id":"D1","device":"ralvatec_bed","firmware":"1.0","protocol":1,"base_channels":10,"beds":16,"expanders":[{"device_id":"E1","channels":6,"start_channel":11}]}""";
        var identity = UsbDeviceIdentity.Parse(json, "COM3");
        Assert.Equal((16, "D1", true), (identity.Channels, identity.DeviceId, identity.TopologyReported));
        // Rejected variants: a bed count that disagrees (15), another device type, no firmware,
        // and the expander list removed.
        foreach (var bad in new[] { json.Replace("\"beds\":16", "\"beds\":15"), json.Replace("ralvatec_bed", "bed"), json.Replace("\"firmware\":\"1.0\",", ""),
                     json.Replace(",\"expanders\":[{\"device_id\":\"E1\",\"channels\":6,\"start_channel\":11}]", "") })
            Assert.Equal("UsbInvalidIdentity", Code(() => UsbDeviceIdentity.Parse(bad, "COM3")));
        var two = identity with { Expanders = [new("E1", 6, 11), new("E2", 6, 17)] };
        // Topology comparison ignores the order of expanders but not their number.
        Assert.True(two.SameTopology(two with { Expanders = two.Expanders.Reverse().ToArray() }));
        Assert.False(two.SameTopology(identity));
    }

    [Fact]
    public void CustomerActivity_Timeline_And_SharedWallet()
    {
        using var s = new TestSalon(); s.ConfigureBeds(); var c = Customer(s); var activity = s.Store.CustomerActivity;
        // Four 15-minute sessions starting at 01:00, 02:00, 03:00 and 04:00 on bed 1.
        for (var h = 1; h <= 4; h++) s.Store.Statistics.RecordSession(Guid.NewGuid(), 1, At(h), At(h + 0.25), c);
        var sale = new SaleEntry(Guid.NewGuid(), At(5), RevenueCategory.Tanning, 1000, "GBP", c, 1, "Tan");
        s.Store.Finances.RecordSale(sale); s.Store.Finances.RecordRefund(Guid.NewGuid(), sale.Id, At(6), 200, "unused");
        s.Sql("INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after) VALUES($id,'CustomerAdjusted','t',$at,'gift',0,10,0,0,0,0)", ("$id", c.ToString()), ("$at", At(7).ToString("O")));

        var last = activity.LastSessions(c);
        // Only the three newest sessions are returned; the first is dated at its 04:15 end and
        // lasts 900 s.
        Assert.Equal((3, "CustomerTanningSession", At(4.25), 900L), (last.Count, last[0].Kind, last[0].At, last[0].Seconds));
        var full = activity.ReadFull(c);
        // The newest entry comes first: the adjustment at 07:00, the refund at 06:00, the purchase
        // at 05:00, then the 04:00 session.
        Assert.Equal(new[] { "CustomerAdjusted", "CustomerRefund", "CustomerTanningPurchase", "CustomerTanningSession" }, full.Items.Take(4).Select(x => x.Kind));
        // The 7 entries are 4 sessions, the sale, the refund and the adjustment; the refund shows
        // as −200.
        Assert.Equal((7, -200L, 10L), (full.Total, full.Items[1].AmountMinor!.Value, full.Items[0].MinutesAfter!.Value));
        s.Sql("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<113) INSERT INTO customer_events(customer_id,action,actor,occurred_at,reason,minutes_before,minutes_after,money_before,money_after,staff_before,staff_after) SELECT $id,'CustomerAdjusted','t',$at,'',0,0,0,0,0,0 FROM n", ("$id", c.ToString()), ("$at", At(8).ToString("O")));
        // 113 more entries make 120 in total. A page number of 9 is clamped to the last page, 3,
        // which holds 20 items, which fits 50 entries per page (50 + 50 + 20).
        Assert.Equal((3, 20, 120), (activity.ReadFull(c, 9).Page, activity.ReadFull(c, 9).Items.Count, activity.ReadFull(c, 9).Total));
        Assert.Equal(1, activity.ReadFull(c, 0).Page);

        // Staff may read the last sessions but not the full timeline; a changed session revision
        // gives EmployeeSessionEnded, and no session gives InvalidCredentials.
        var staff = Staff(s); s.Session = staff;
        Assert.Equal(3, activity.LastSessions(c).Count);
        Assert.Equal("ManagementOnly", Code(() => activity.ReadFull(c)));
        s.Session = staff with { Revision = 2 };
        Assert.Equal("EmployeeSessionEnded", Code(() => activity.LastSessions(c)));
        s.Session = null;
        Assert.Equal("InvalidCredentials", Code(() => activity.ReadFull(c)));

        var wallet = Guid.NewGuid(); var members = new[] { Customer(s, wallet: wallet), Customer(s, wallet: wallet), Customer(s, wallet: wallet) };
        // Three members are already in the wallet; adding a fourth fails inside the database with
        // a SqliteException whose message contains SharedWalletFull.
        Assert.Contains("SharedWalletFull", Assert.Throws<SqliteException>(() => s.Sql("UPDATE customers SET wallet_id=$w WHERE id=$id", ("$w", wallet.ToString()), ("$id", c.ToString()))).Message);
        s.Sql("UPDATE customers SET minute_balance=30 WHERE id=$id", ("$id", members[0].ToString()));
        // Setting one member's minutes to 30 copies the balance to the other two and logs a
        // SharedWalletUpdated event for each of them.
        Assert.Equal((2L, 2L), ((long)s.Sql("SELECT count(*) FROM customers WHERE wallet_id=$w AND minute_balance=30 AND id<>$id", ("$w", wallet.ToString()), ("$id", members[0].ToString()))!,
            (long)s.Sql("SELECT count(*) FROM customer_events WHERE action='SharedWalletUpdated'")!));
    }

    [Fact]
    public void CustomerStore_Billing_Get()
    {
        using var s = new TestSalon(); var customers = s.Store.Customers; var now = DateTimeOffset.UtcNow;
        Assert.Equal(BillingMode.Minutes, customers.Billing);
        var old = Customer(s, 10, 3); var current = Customer(s, 10, 3, StaffWeek.Period(now));
        // A staff period that has passed ("2000-01-03") gives the full limit of 10; the current
        // week's period keeps the 3 still remaining.
        Assert.Equal((10L, 3L, "Ana Bee"), (customers.Get(old, now).StaffRemaining, customers.Get(current, now).StaffRemaining, customers.Get(current, now).FullName));
        Assert.Equal("CustomerChanged", Code(() => customers.Get(Guid.NewGuid(), now)));
        // Search text is lowercased with its accents removed.
        Assert.Equal("ana bee", CustomerStore.NormalizeSearch("Ána BÉE"));
        s.Sql("UPDATE salon_settings SET billing_mode=NULL");
        // Reading Billing throws when the billing mode is NULL, instead of falling back to a
        // default.
        Assert.Equal("BillingModeRequired", Code(() => _ = customers.Billing));
    }

    [Fact]
    public void BedStore_CacheCatalog_Replaces()
    {
        using var s = new TestSalon(); var model = new AvailableController(Guid.NewGuid(), "Pro", "Usb", "2", 16);
        s.Store.Beds.CacheCatalog([new(Guid.NewGuid(), "Old", "Usb", "1", 8), model with { Id = Guid.NewGuid() }]);
        // The second call replaces the cached catalog, so only that model is left, stored as JSON,
        // with catalog_updated_at set.
        s.Store.Beds.CacheCatalog([model]);
        Assert.Equal((1L, model.Id.ToString()), ((long)s.Sql("SELECT count(*) FROM controller_catalog")!, (string)s.Sql("SELECT id FROM controller_catalog")!));
        Assert.Equal(model, System.Text.Json.JsonSerializer.Deserialize<AvailableController>((string)s.Sql("SELECT payload FROM controller_catalog")!));
        Assert.NotNull(s.Sql("SELECT catalog_updated_at FROM bed_configuration"));
    }
}
