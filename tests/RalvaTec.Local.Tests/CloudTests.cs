/*
 * Tests the local licence client against an in-memory HTTP handler that answers by path and
 * records every request, so each test can check both which calls were made and that none were
 * made. The tests cover parsing the server address and checking the server's identity, activation
 * refusals that leave the stored installation unchanged, licensed jobs that stop before any
 * request when the lease is missing or does not verify, and the per-currency revenue totals of the
 * owner snapshot. Replies a test passes in are searched before the standard ones, so a test
 * overrides a standard path by naming it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using RalvaTec.Contracts.Management;
using RalvaTec.Contracts.Remote;
using RalvaTec.Local.Licensing;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Tests;

/// <summary>The cloud as the client sees it: answers by path below the base address and records what was sent.</summary>
sealed class FakeCloud(params (string Path, int Status, string Body)[] replies) : HttpMessageHandler
{
    /// <summary>A P-256 public key whose private half was never kept: nothing can sign for it.</summary>
    public const string Key = "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAECb85og4ubr1/oTsDSbgNCUsWVtLW\nzNLhdsEnPj6Y+ztGswtanm9vPt5ZQyKQDrq2NbbpYb+TPTwfIHOP6u5w3g==\n-----END PUBLIC KEY-----";
    /// <summary>
    /// Filled in request order, so Bodies[i] is the body of the request at Paths[i]; a request
    /// without content records an empty string.
    /// </summary>
    public readonly List<string> Paths = [], Bodies = [];
    static readonly (string Path, int Status, string Body)[] Standard = [("health", 200, """{"service":"RalvaTec.Cloud.Api","deployment":"ralvatec-local"}"""),
        ("health/ready", 200, ""), ("client/license/public-key", 200, JsonSerializer.Serialize(new { keyId = "k1", publicKey = Key }))];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        var path = request.RequestUri!.AbsolutePath["/api/".Length..];
        Paths.Add(path);
        // The body is recorded before the reply is chosen, so unanswered paths are recorded as
        // well.
        Bodies.Add(request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellation));
        // The first match wins across the test replies followed by Standard; a path with no match
        // gets 404 with an empty body.
        var (_, status, body) = replies.Concat(Standard).FirstOrDefault(r => r.Item1 == path, (path, 404, ""));
        // Every reply, including a 404 or an empty body, carries a UTF-8 JSON content type.
        return new((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
    }
}

public sealed class CloudTests
{
    const string Api = "https://cloud.test/api";

    /// <summary>A lease that names the installation but carries no real signature, so it never verifies.</summary>
    static SignedLicense Unsigned(Guid installation) => new(Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new LicenseClaims(Guid.NewGuid(), installation, "Salon",
        DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), DateTimeOffset.UtcNow.AddYears(1)))), Convert.ToBase64String(new byte[64]));

    /// <summary>
    /// Runs the job, requires it to fail with ClientException, and returns the error's Code so
    /// tests can compare refusals as strings.
    /// </summary>
    static async Task<string> Refused(Func<Task> job) => (await Assert.ThrowsAsync<ClientException>(job)).Code;

    [Fact]
    public async Task ServerAddressAndIdentityAreChecked()
    {
        // Surrounding spaces are trimmed and repeated trailing slashes collapse to one; a loopback
        // address keeps its port and may use plain http.
        Assert.Equal("https://cloud.test/api/", CloudLicenseClient.ParseAddress(" https://cloud.test/api// ").AbsoluteUri);
        Assert.Equal("http://127.0.0.1:5080/", CloudLicenseClient.ParseAddress("http://127.0.0.1:5080").AbsoluteUri);
        // Rejected addresses: empty, plain http to a non-loopback host, a non-http scheme, a
        // query, user info, and a missing scheme.
        foreach (var address in new[] { "", "http://example.com", "ftp://cloud.test/", "https://cloud.test/?q=1", "https://u:p@cloud.test/", "cloud.test" })
            Assert.Equal("InvalidServerAddress", Assert.Throws<ClientException>(() => CloudLicenseClient.ParseAddress(address)).Code);

        using var salon = new TestSalon();
        var cloud = new FakeCloud();
        // A connection test calls only health and then health/ready, and it never fetches the
        // public key.
        await new CloudLicenseClient(salon.Store, transport: cloud).TestConnectionAsync(Api);
        Assert.Equal(["health", "health/ready"], cloud.Paths);
        // The health reply must name the expected service; another service name, or no health
        // reply at all, both give WrongServer.
        Assert.Equal("WrongServer", await Refused(() => new CloudLicenseClient(salon.Store, transport: new FakeCloud(("health", 200, """{"service":"Other","deployment":"ralvatec-local"}"""))).TestConnectionAsync(Api)));
        Assert.Equal("WrongServer", await Refused(() => new CloudLicenseClient(salon.Store, transport: new FakeCloud(("health", 404, ""))).TestConnectionAsync(Api)));
    }

    [Fact]
    public async Task ActivationEndsAtTheRefusalAndSavesNothing()
    {
        using var salon = new TestSalon();
        // This marker makes RecoveryRequiresOnline true, and the end of the test checks that
        // failed activations leave it in place.
        File.WriteAllText(Path.Combine(salon.Directory, "recovery-needs-online"), "restored");
        var before = salon.Store.ReadInstallation();
        var refused = new FakeCloud(("client/license/activate", 403, ""));
        // The code is sent trimmed ("CODE-1"), along with this installation's id; a 403 from
        // activate maps to LicenseUnavailable.
        Assert.Equal("LicenseUnavailable", await Refused(() => new CloudLicenseClient(salon.Store, transport: refused).ActivateAsync(Api, " CODE-1 ")));
        // Activation checks health and fetches the public key before it activates, and it skips
        // health/ready.
        Assert.Equal(["health", "client/license/public-key", "client/license/activate"], refused.Paths);
        Assert.Contains($"\"code\":\"CODE-1\",\"installationId\":\"{before.Id}\"", refused.Bodies[2]);

        var blank = new FakeCloud();
        // A blank code is refused before any request is sent.
        Assert.Equal("ActivationRequired", await Refused(() => new CloudLicenseClient(salon.Store, transport: blank).ActivateAsync(Api, "  ")));
        Assert.Empty(blank.Paths);
        Assert.Equal("LicenseAlreadyActivated", await Refused(() => new CloudLicenseClient(salon.Store, transport: new FakeCloud(("client/license/activate", 409, ""))).ActivateAsync(Api, "CODE-1")));
        var unsigned = JsonSerializer.Serialize(new ActivationResponse(new string('a', 64), Unsigned(before.Id)));
        // Even a 200 reply is refused when its lease does not verify against the fetched key.
        Assert.Equal("LicenseUnavailable", await Refused(() => new CloudLicenseClient(salon.Store, transport: new FakeCloud(("client/license/activate", 200, unsigned))).ActivateAsync(Api, "CODE-1")));

        // The installation record compares equal to the one read before all four failed
        // activations, so nothing was saved.
        Assert.Equal(before, salon.Store.ReadInstallation());
        Assert.True(salon.Store.RecoveryRequiresOnline);
    }

    [Fact]
    public async Task LicensedJobsStopAtTheMissingLicenceSendingNothing()
    {
        using var salon = new TestSalon();
        var cloud = new FakeCloud();
        var client = new CloudLicenseClient(salon.Store, transport: cloud);
        // Without remote owner access enabled, the owner message is refused by configuration
        // before the licence is looked at.
        Assert.Equal("OwnerMessageConfigure", await Refused(() => client.SendOwnerMessageAsync(Guid.NewGuid(), "Owner", "Hello")));
        var settings = salon.Store.Beds.SalonConfiguration;
        // The setup that follows gives each licensed job something to do: remote owner access, a
        // recovery key, configured beds, a service-limit alert and a queued leave email.
        settings.Save(settings.Read() with { RemoteOwnerEnabled = true, RemoteOwnerEmail = "owner@salon.test", RemoteDataAccess = "read" }, "owner");
        salon.Store.Backup.ExportRecoveryKey();
        salon.ConfigureBeds();
        // Bed 1's service time of 20 s now exceeds its 10 s limit; Stops then expects exactly one
        // pending alert of kind "lamps".
        salon.Sql("UPDATE bed_maintenance SET service_seconds=20,limit_seconds=10 WHERE bed_number=1");
        salon.Sql("INSERT INTO employees(id,name,username,normalized_username,phone,email,active,salt,password_hash,iterations,updated_by,updated_at) VALUES($e,'Ann','ann','ANN','','',1,x'00',x'00',100000,'owner','');" +
            "INSERT INTO employee_leave(id,employee_id,starts,ends,note,status) VALUES($l,$e,'2026-05-01','2026-05-02','','Pending');INSERT INTO leave_email_outbox(request_id) VALUES($l)",
            ("$e", Guid.NewGuid().ToString()), ("$l", Guid.NewGuid().ToString()));
        // One leave request is queued for email, so the zero result from the flush below comes
        // from the missing licence and not from an empty queue.
        Assert.Single(salon.Store.Workforce.PendingLeaveEmails());

        // Without a licence these two jobs return quietly, with null and 0, instead of throwing.
        Assert.Null(await client.SyncBackupKeyAsync());
        Assert.Equal(0, await client.FlushLeaveEmailsAsync());
        await Stops();
        // A lease that is there but does not verify stops the same jobs, and the live connection is never tried.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Points the installation at a loopback listener on a port the OS picks (port 0), and
        // stores a token, the fake key and a lease that does not verify.
        salon.Sql("UPDATE installation SET server=$server,device_token=$token,public_key=$key,lease=$lease", ("$server", $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/"),
            ("$token", new string('a', 64)), ("$key", FakeCloud.Key), ("$lease", JsonSerializer.Serialize(Unsigned(salon.Store.ReadInstallation().Id))));
        await Stops();
        // The live loop runs until the token cancels after 500 ms; listener.Pending() staying
        // false shows that no connection was attempted.
        await client.RunOwnerLiveAsync(new CancellationTokenSource(500).Token);
        Assert.False(listener.Pending());

        // Shared by both licence states: three jobs refuse with LicenseUnavailable, two return
        // quietly, the lamps alert stays pending, and the recorded cloud paths stay empty.
        async Task Stops()
        {
            Assert.Equal("LicenseUnavailable", await Refused(client.RefreshControllersAsync));
            Assert.Equal("LicenseUnavailable", await Refused(() => client.SendOwnerMessageAsync(Guid.NewGuid(), "Owner", "Hello")));
            Assert.Equal("LicenseUnavailable", await Refused(() => client.ProcessOwnerAlertsAsync()));
            Assert.Equal("lamps", Assert.Single(salon.Store.OwnerAlerts.Pending()).Kind);
            await client.ProcessOwnerCustomersAsync();
            await client.PublishOwnerSnapshotAsync(new(DateTimeOffset.UtcNow, "2026-05-01", true, 0, 0, [], []), true, "owner@salon.test");
            Assert.Empty(cloud.Paths);
        }
    }

    [Fact]
    public void SnapshotTotalsTheDaysSalesAndRefundsPerCurrency()
    {
        using var salon = new TestSalon();
        // now is 15:00 UTC on 10 March. Sale a falls at 13:00 and b at 14:00; c falls at 01:00 on
        // 11 March and d on 9 March, so only a and b are sales of the day.
        var now = new DateTimeOffset(2026, 3, 10, 15, 0, 0, TimeSpan.Zero);
        void Sale(string id, DateTimeOffset at, string category, long amount, string currency, int? bed) => salon.Sql(
            "INSERT INTO financial_sales(id,paid_at,category,amount_minor,currency,bed_number,customer_name,bed_name,description,actor,recorded_at) VALUES($id,$at,$category,$amount,$currency,$bed,'','','Sale','owner','')",
            ("$id", id), ("$at", at.ToUnixTimeMilliseconds()), ("$category", category), ("$amount", amount), ("$currency", currency), ("$bed", bed));
        void Refund(string sale, DateTimeOffset at, long amount) => salon.Sql(
            "INSERT INTO financial_refunds(id,sale_id,refunded_at,amount_minor,reason,actor,recorded_at) VALUES($id,$sale,$at,$amount,'Refund','owner','')",
            ("$id", Guid.NewGuid().ToString()), ("$sale", sale), ("$at", at.ToUnixTimeMilliseconds()), ("$amount", amount));
        Sale("a", now.AddHours(-2), "Tanning", 1000, "EUR", 1);
        Sale("b", now.AddHours(-1), "Shop", 500, "EUR", null);
        Sale("c", now.AddHours(10), "Shop", 900, "EUR", null);
        Sale("d", now.AddDays(-1), "Tanning", 700, "USD", 2);
        // Refunds count on the day they are made and under the category and currency of their
        // sale, even when the sale itself fell on another day (d).
        Refund("a", now, 200);
        Refund("d", now.AddHours(-3), 300);

        var snapshot = RemoteSnapshotReader.Read(salon.Store.ConnectionString, [], true, 2, now, TimeZoneInfo.Utc);
        Assert.Equal("2026-03-10", snapshot.Day);
        // EUR: 1000 + 500 − 200 = 1300, tanning 1000 − 200 = 800, shop 500. USD has no sale today,
        // only d's 300 refund, which gives −300 in total and under tanning.
        Assert.Equal([("EUR", 1300L, 800L, 500L), ("USD", -300L, -300L, 0L)], snapshot.Revenue.Select(r => (r.Currency, r.AmountMinor, r.TanningMinor, r.ShopMinor)));
    }
}
