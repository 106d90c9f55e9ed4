/*
 * Makes the salon device's outbound HTTPS calls to a management service: activation, connection
 * tests, controller catalog refresh, backup-key escrow, queued leave emails, owner messages and
 * snapshots, and remote customer work woken by a SignalR loop. Each call reads the installation
 * record from the store and builds a fresh HttpClient through Connect, and many call
 * VerifyServerAsync first to check that the health document names the expected service and
 * deployment. Owner features also re-verify the stored lease against the pinned public key and
 * require a subscription that has not yet expired. Three semaphores keep escrow, leave-email
 * flushing and owner customer work from overlapping with themselves, and the escrow result is
 * cached per identity for one day.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using RalvaTec.Contracts.Management;
using RalvaTec.Contracts.Remote;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Licensing;

/// <summary>Authenticated salon-device calls to the public management service.</summary>
public sealed partial class CloudLicenseClient
{
    /// <summary>
    /// Taken with a zero timeout, so a second concurrent SyncBackupKeyAsync returns the last
    /// receipt instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim escrowLock = new(1, 1);
    /// <summary>
    /// Server, installation id, device token and key fingerprint joined with colons, as last
    /// confirmed by the server; a change in any part forces a new deposit.
    /// </summary>
    private string? escrowConfirmed;
    private DateTimeOffset escrowChecked;
    private readonly SalonStore store;
    /// <summary>
    /// When supplied, every client uses this handler and does not dispose it; when null, each
    /// client gets its own redirect-disabled handler.
    /// </summary>
    private readonly HttpMessageHandler? transport;
    private readonly TimeProvider time;
    /// <summary>
    /// Try-lock for leave emails: a flush that finds it held returns 0.
    /// </summary>
    private readonly SemaphoreSlim leaveEmailLock = new(1, 1);
    /// <summary>
    /// Awaited rather than tried, so overlapping owner customer polls queue and run one at a time.
    /// </summary>
    private readonly SemaphoreSlim ownerWorkGate = new(1, 1);

    /// <summary>Last successfully verified ownership of the independently escrowed recovery key.</summary>
    public BackupKeyReceipt? BackupKeyEscrowReceipt { get; private set; }

    public async Task<BackupKeyReceipt?> SyncBackupKeyAsync()
    {
        // Returning here skips the finally, which is correct: either WaitAsync was never reached
        // or it returned false, so no lock is held.
        if (store.RecoveryRequiresOnline || !await escrowLock.WaitAsync(0))
        {
            return BackupKeyEscrowReceipt;
        }
        // Declared outside the try so the finally can wipe the key on every path that loaded it.
        byte[]? key = null;
        try
        {
            var installation = store.ReadInstallation();
            // A null result, not the cached receipt, signals that this device cannot authenticate
            // a deposit yet.
            if (installation.Lease is null || installation.DeviceToken.Length != 64)
            {
                return null;
            }
            key = store.Backup.ExistingRecoveryKey();
            if (key is null)
            {
                return null;
            }
            // Uppercase hex of the SHA-256 digest, 64 characters; the receipt must echo exactly
            // this string.
            var fingerprint = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(key));
            var identity = installation.Server + ":" + installation.Id + ":" + installation.DeviceToken + ":" + fingerprint;
            // Example: a deposit confirmed at 09:00 and a call at 20:00 with the same identity
            // returns the cached receipt; after 24 hours, or after any identity part changes, the
            // key is sent again.
            if (identity == escrowConfirmed && time.GetUtcNow() - escrowChecked < TimeSpan.FromDays(1))
            {
                return BackupKeyEscrowReceipt;
            }
            using var http = Connect(installation.Server);
            await VerifyServerAsync(http);
            using var response = await http.PostAsJsonAsync("client/backup-key",
                new BackupKeyDeposit(installation.DeviceToken, Convert.ToBase64String(key)));
            // A missing or unavailable escrow endpoint gets its own error code, separate from
            // 401/403, which mean the license was refused.
            if (response.StatusCode is System.Net.HttpStatusCode.NotFound or System.Net.HttpStatusCode.ServiceUnavailable)
            {
                throw new ClientException("BackupEscrowUnavailable");
            }
            if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
            {
                throw new ClientException("LicenseUnavailable");
            }
            // Any other failure status surfaces as HttpRequestException.
            response.EnsureSuccessStatusCode();
            var receipt = await response.Content.ReadFromJsonAsync<BackupKeyReceipt>()
                ?? throw new ClientException("WrongServer");
            // A receipt for a different fingerprint, or one without a storage time, means this key
            // was not stored, so the cache is left unchanged.
            if (receipt.Fingerprint != fingerprint || receipt.StoredAt == default)
            {
                throw new ClientException("WrongServer");
            }
            // Cache fields and the receipt are updated only after validation, so any exception
            // above keeps the previous values.
            escrowConfirmed = identity;
            escrowChecked = time.GetUtcNow();
            return BackupKeyEscrowReceipt = receipt;
        }
        finally
        {
            if (key is not null)
            {
                // Overwrites the key bytes in place whether the deposit succeeded or threw.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(key);
            }
            escrowLock.Release();
        }
    }

    public CloudLicenseClient(SalonStore store, TimeProvider? clock = null,
        HttpMessageHandler? transport = null)
    {
        this.store = store;
        this.transport = transport;
        time = clock ?? TimeProvider.System;
    }

    public static Uri ParseAddress(string address)
    {
        // After NormalizeApi, trailing slashes are collapsed to exactly one so relative paths such
        // as "health" resolve beneath the base path instead of replacing its last segment.
        var value = RalvaTec.Contracts.CloudAddresses.NormalizeApi(address).Trim().TrimEnd('/') + "/";
        // HTTPS is accepted for any host, plain HTTP only for loopback; user info, query strings
        // and fragments are rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0)
        {
            throw new ClientException("InvalidServerAddress");
        }
        return uri;
    }

    /// <summary>
    /// Auto-redirect is off, so a redirect response fails the callers' status checks instead of
    /// being followed; the handler is disposed with the client only when this method created it.
    /// </summary>
    private HttpClient Connect(string address) => new(transport ?? new HttpClientHandler
    {
        AllowAutoRedirect = false
    }, transport is null)
    {
        // Going through ParseAddress re-validates the stored server string on every connection.
        BaseAddress = ParseAddress(address),
        Timeout = TimeSpan.FromSeconds(12)
    };

    /// <summary>
    /// Server statuses of 500 and above throw HttpRequestException as a transient failure; any
    /// other non-success status means WrongServer. Returns the leave-recipient routing level.
    /// </summary>
    private static async Task<int> VerifyServerAsync(HttpClient http)
    {
        using var response = await http.GetAsync("health");
        // Example: 503 becomes HttpRequestException, while 404 falls through to the next line and
        // becomes WrongServer.
        if ((int)response.StatusCode >= 500) throw new HttpRequestException("Cloud API is temporarily unavailable.");
        if (!response.IsSuccessStatusCode) throw new ClientException("WrongServer");
        // A body that is not JSON makes Parse throw JsonException.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (document.RootElement.ValueKind != JsonValueKind.Object ||
            !document.RootElement.TryGetProperty("service", out var service) ||
            service.GetString() != "RalvaTec.Cloud.Api" ||
            !document.RootElement.TryGetProperty("deployment", out var target) ||
            target.GetString() != "ralvatec-local")
        {
            throw new ClientException("WrongServer");
        }
        // Example: a numeric 2 returns 2; the string "2", 0 or a negative number returns 0, the
        // same as an absent property.
        return document.RootElement.TryGetProperty("leaveRecipientRouting", out var leaving) &&
               leaving.ValueKind == JsonValueKind.Number &&
               leaving.TryGetInt32(out var level) && level >= 1 ? level : 0;
    }

    /// <summary>
    /// Only the listed exception types become false; any other exception propagates to the caller.
    /// </summary>
    public async Task<bool> IsServerOnlineAsync()
    {
        try { await TestConnectionAsync(store.ReadInstallation().Server); return true; }
        catch (Exception exception) when (exception is HttpRequestException or OperationCanceledException or ClientException or JsonException or IOException)
        { return false; }
    }

    public async Task TestConnectionAsync(string address)
    {
        using var http = Connect(address);
        await VerifyServerAsync(http);
        // Beyond the identity check, the readiness endpoint must also return success.
        using var ready = await http.GetAsync("health/ready");
        ready.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<AvailableController>> RefreshControllersAsync()
    {
        // The installation is read only after EnsureLicenseAsync completes, so the token and
        // server reflect whatever state it leaves.
        await EnsureLicenseAsync();
        var current = store.ReadInstallation();
        using var http = Connect(current.Server);
        await VerifyServerAsync(http);
        using var response = await http.PostAsJsonAsync("client/controllers",
            new ValidateLicenseRequest(current.DeviceToken));
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        { throw new ClientException("LicenseUnavailable"); }
        response.EnsureSuccessStatusCode();
        // A null body is treated as a wrong server; the catalog is cached only after a successful
        // read.
        var devices = await response.Content.ReadFromJsonAsync<List<AvailableController>>()
                      ?? throw new ClientException("WrongServer");
        store.Beds.CacheCatalog(devices);
        return devices;
    }

    /// <summary>Sends queued requests in original order; unconfirmed requests keep their idempotency key and retry later.</summary>
    public async Task<int> FlushLeaveEmailsAsync()
    {
        // Returns 0 without contacting the server when recovery requires going online or another
        // flush is running.
        if (store.RecoveryRequiresOnline || !await leaveEmailLock.WaitAsync(0)) return 0;
        try
        {
            var pending = store.Workforce.PendingLeaveEmails();
            var installation = store.ReadInstallation();
            if (pending.Count == 0 || installation.Lease is null ||
                installation.DeviceToken.Length != 64) return 0;
            using var http = Connect(installation.Server);
            // The routing level from the health check decides which recipient forms this server
            // understands.
            var routing = await VerifyServerAsync(http);
            // A single RecipientEmail needs level 1 and a RecipientEmails list needs level 2.
            // Example: the server reports 1 and one queued request has a list, so nothing is sent
            // and the whole queue stays pending.
            if (pending.Any(request =>
                    (request.RecipientEmail is not null && routing < 1) ||
                    (request.RecipientEmails is not null && routing < 2)))
                throw new ClientException("LeaveRoutingServerUpdateRequired");
            var accepted = 0;
            foreach (var request in pending)
            {
                // Each request is sent with the current device token substituted through a
                // with-expression, in the order the store returned them.
                using var response = await http.PostAsJsonAsync("client/notifications/leave",
                    request with { DeviceToken = installation.DeviceToken });
                // A failure throws at this request: earlier ones are already marked and this and
                // later ones stay pending, so the next flush resumes in order.
                response.EnsureSuccessStatusCode();
                // Each request is marked right after its success, so a later failure does not
                // resend it.
                store.Workforce.LeaveEmailAccepted(request.RequestId);
                accepted++;
            }
            return accepted;
        }
        finally
        {
            leaveEmailLock.Release();
        }
    }

    public async Task<LicenseClaims> ActivateAsync(string address, string code)
    {
        // Whitespace-only codes and codes longer than 100 characters are rejected before any
        // network call; the code is trimmed when sent.
        if (string.IsNullOrWhiteSpace(code) || code.Length > 100)
        { throw new ClientException("ActivationRequired"); }
        var current = store.ReadInstallation();
        var uri = ParseAddress(address);
        // Once leased, reactivation is allowed only against the same normalized absolute URI, the
        // form SaveActivation stores.
        if (current.Lease is not null && current.Server != uri.AbsoluteUri)
        {
            throw new ClientException("DifferentInstallation");
        }
        using var http = Connect(uri.AbsoluteUri);
        await VerifyServerAsync(http);
        // The signing key is fetched from the server being activated and checked against any
        // pinned key below.
        using var keyResponse = await http.GetAsync("client/license/public-key");
        keyResponse.EnsureSuccessStatusCode();
        var key = await keyResponse.Content.ReadFromJsonAsync<PublicLicenseKey>()
                  ?? throw new ClientException("WrongServer");
        if (key.PublicKey is not { Length: > 0 and < 10_000 } fetchedKey
            || !string.IsNullOrEmpty(current.PublicKey) && key.PublicKey != current.PublicKey)
        {
            // Trust is pinned in the installation database. A replaced server
            // cannot silently become trusted by serving its own key here.
            throw new ClientException("WrongServer");
        }
        using var response = await http.PostAsJsonAsync("client/license/activate",
            new ActivateRequest(code.Trim(), current.Id, Environment.MachineName));
        // 409 means the code is already used; 403 means the license is refused.
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            throw new ClientException("LicenseAlreadyActivated");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
        { throw new ClientException("LicenseUnavailable"); }
        response.EnsureSuccessStatusCode();
        var activation = await response.Content.ReadFromJsonAsync<ActivationResponse>()
                         ?? throw new ClientException("WrongServer");
        var now = time.GetUtcNow();
        // The license must verify against the fetched key, this installation's id and the current
        // time; a null result saves nothing.
        var license = LicenseVerifier.Verify(activation.License,
                          fetchedKey, current.Id, now)
                      ?? throw new ClientException("LicenseUnavailable");
        if (string.IsNullOrEmpty(activation.DeviceToken) || activation.DeviceToken.Length != 64)
        {
            throw new ClientException("WrongServer");
        }
        // A stored payload that deserializes to null yields a null LicenseId, which also differs
        // and is rejected.
        if (current.Lease is not null &&
            JsonSerializer.Deserialize<LicenseClaims>(Convert.FromBase64String(current.Lease.Payload))
                ?.LicenseId != license.LicenseId)
        {
            // A valid but different license must not inherit another
            // installation's or salon's local data.
            throw new ClientException("DifferentInstallation");
        }
        // The store is written only after every check has passed, so any throw above leaves the
        // installation unchanged; recovery is confirmed after the save.
        store.SaveActivation(uri.AbsoluteUri, activation.DeviceToken, fetchedKey, activation.License, now);
        store.ConfirmRecoveryOnline();
        return license;
    }

    /// <summary>Owner messaging is already on the call-home subscription and uses one licensed HTTPS request.</summary>
    public async Task SendOwnerMessageAsync(Guid id, string sender, string body,
        CancellationToken cancellation = default, string kind = "message")
    {
        // Throws rather than returns so the caller sees why the message was not sent; unlike most
        // calls it skips the health check.
        var configuration = store.Beds.SalonConfiguration.Read();
        if (!configuration.RemoteOwnerEnabled || string.IsNullOrWhiteSpace(configuration.RemoteOwnerEmail))
            throw new ClientException("OwnerMessageConfigure");
        var installation = store.ReadInstallation();
        if (installation.Lease is null || installation.DeviceToken.Length != 64 ||
            store.RecoveryRequiresOnline)
            throw new ClientException("LicenseUnavailable");
        var claims = LicenseVerifier.Verify(installation.Lease, installation.PublicKey,
            installation.Id, time.GetUtcNow());
        // The subscription must end strictly after now; one ending exactly now is refused.
        if (claims is null || claims.SubscriptionValidUntil <= time.GetUtcNow())
            throw new ClientException("LicenseUnavailable");
        using var http = Connect(installation.Server);
        using var response = await http.PostAsJsonAsync("client/owner-messages",
            new OwnerMessageSend(installation.DeviceToken, configuration.RemoteOwnerEmail,
                id, sender, body)
            {
                Kind = kind
            }, cancellation);
        // 404 is read as a server without this endpoint; 403 as an owner setup the server refuses.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            throw new ClientException("RemoteOwnerServerUpdateRequired");
        if (response.StatusCode == System.Net.HttpStatusCode.Forbidden)
            throw new ClientException("OwnerMessageConfigure");
        response.EnsureSuccessStatusCode();
    }

    /// <summary>Claims bounded salon-requested customer work over an existing outbound call-home HTTPS request.</summary>
    public async Task ProcessOwnerCustomersAsync(CancellationToken cancellation = default)
    {
        await ownerWorkGate.WaitAsync(cancellation).ConfigureAwait(false);
        try { await ProcessOwnerCustomersCoreAsync(cancellation).ConfigureAwait(false); }
        finally { ownerWorkGate.Release(); }
    }

    /// <summary>
    /// Unlike SendOwnerMessageAsync, every unmet precondition returns quietly, as does a 404 from
    /// the poll endpoint.
    /// </summary>
    private async Task ProcessOwnerCustomersCoreAsync(CancellationToken cancellation)
    {
        var settings = store.Beds.SalonConfiguration.Read();
        if (!settings.RemoteOwnerEnabled || settings.RemoteDataAccess == "none") return;
        var installation = store.ReadInstallation();
        if (installation.Lease is null || installation.DeviceToken.Length != 64 || store.RecoveryRequiresOnline) return;
        var claims = LicenseVerifier.Verify(installation.Lease, installation.PublicKey,
            installation.Id, time.GetUtcNow());
        if (claims is null || claims.SubscriptionValidUntil <= time.GetUtcNow()) return;
        using var http = Connect(installation.Server);
        using var response = await http.PostAsJsonAsync("client/owner-customers/poll",
            new OwnerCustomerPoll(installation.DeviceToken, settings.RemoteOwnerEmail), cancellation);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return;
        response.EnsureSuccessStatusCode();
        // A null body counts as no jobs, and at most the first 10 jobs are handled per call.
        // Example: 25 returned means 10 executed here.
        foreach (var job in (await response.Content.ReadFromJsonAsync<OwnerCustomerJob[]>(cancellation)
            ?? Array.Empty<OwnerCustomerJob>()).Take(10))
        {
            cancellation.ThrowIfCancellationRequested();
            var current = store.Beds.SalonConfiguration.Read();
            // Settings are re-read before each job; a disabled owner, changed owner email or
            // access set to none stops the remaining jobs.
            if (!current.RemoteOwnerEnabled || current.RemoteOwnerEmail != settings.RemoteOwnerEmail || current.RemoteDataAccess == "none") return;
            // Runs on the thread pool; the result is posted back with the job's own owner email
            // and id, and a failed completion throws and ends the loop.
            var result = await Task.Run(() => store.ExecuteRemoteData(job, time.GetUtcNow()), cancellation);
            using var completed = await http.PostAsJsonAsync("client/owner-customers/complete",
                new OwnerCustomerComplete(installation.DeviceToken, job.OwnerEmail, job.Id, result), cancellation);
            completed.EnsureSuccessStatusCode();
        }
    }

    /// <summary>Consumes cloud wake signals without being the source of truth.</summary>
    public async Task RunOwnerLiveAsync(CancellationToken cancellation)
    {
        // Swallows the listed failures so a failed poll neither breaks the hub handler nor ends
        // the connection.
        async Task Wake()
        {
            try { await ProcessOwnerCustomersAsync(cancellation).ConfigureAwait(false); }
            catch (Exception exception) when (exception is HttpRequestException or IOException
                or System.Net.WebSockets.WebSocketException or Microsoft.Data.Sqlite.SqliteException
                or JsonException or OperationCanceledException or ClientException) { }
        }
        while (!cancellation.IsCancellationRequested)
        {
            try
            {
                var settings = store.Beds.SalonConfiguration.Read();
                var installation = store.ReadInstallation();
                // Until remote owner access, a verified lease and an unexpired subscription are
                // all present, the loop re-checks every 2 seconds.
                if (!settings.RemoteOwnerEnabled || settings.RemoteDataAccess == "none"
                    || installation.Lease is null || store.RecoveryRequiresOnline
                    || RalvaTec.Contracts.Management.LicenseVerifier.Verify(installation.Lease,
                        installation.PublicKey, installation.Id, time.GetUtcNow()) is not { } live
                    || live.SubscriptionValidUntil <= time.GetUtcNow())
                {
                    await Task.Delay(TimeSpan.FromSeconds(2), cancellation);
                    continue;
                }
                var url = new Uri(ParseAddress(installation.Server), "owner-live");
                // After the retry delays of 0, 2, 5 and 15 seconds are used up, the connection
                // goes Disconnected, which ends the watch loop below.
                var connection = new Microsoft.AspNetCore.SignalR.Client.HubConnectionBuilder()
                    .WithUrl(url)
                    .WithAutomaticReconnect([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(15)])
                    .Build();
                // Registers the device token and owner email on the hub, then polls at once so
                // work queued while disconnected is picked up.
                async Task Bind()
                {
                    await connection.InvokeAsync("BindDevice",
                        installation.DeviceToken, settings.RemoteOwnerEmail, cancellation);
                    await Wake();
                }
                try
                {
                    // The WorkAvailable subscription is disposed when this try block ends.
                    using var wake = connection.On("WorkAvailable", Wake);
                    // After a reconnect the device must bind again; if that fails, the connection
                    // is stopped, which ends the watch loop.
                    connection.Reconnected += async _ =>
                    {
                        try { await Bind(); }
                        catch (Exception exception) when (exception is Microsoft.AspNetCore.SignalR.HubException or HttpRequestException or IOException or OperationCanceledException)
                        { await connection.StopAsync(cancellation); }
                    };
                    await connection.StartAsync(cancellation);
                    await Bind();
                    // Every 2 seconds the loop compares settings and installation with those used
                    // at start; any change breaks out, disposes the connection and lets the outer
                    // loop reconnect with fresh values.
                    while (!cancellation.IsCancellationRequested &&
                           connection.State != Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), cancellation);
                        var currentSettings = store.Beds.SalonConfiguration.Read();
                        var currentInstallation = store.ReadInstallation();
                        if (!currentSettings.RemoteOwnerEnabled || currentSettings.RemoteDataAccess == "none"
                            || currentSettings.RemoteDataVersion != settings.RemoteDataVersion
                            || currentInstallation.DeviceToken != installation.DeviceToken
                            || currentInstallation.Server != installation.Server || store.RecoveryRequiresOnline) break;
                    }
                }
                finally
                {
                    if (connection is not null) await connection.DisposeAsync();
                }
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
            catch (Exception exception) when (exception is HttpRequestException or IOException
                or System.Net.WebSockets.WebSocketException or Microsoft.Data.Sqlite.SqliteException
                or JsonException or Microsoft.AspNetCore.SignalR.HubException or InvalidOperationException
                or OperationCanceledException or ClientException) { /* fallback remains authoritative */ }
            // Five-second pause between connection attempts, including after a normal break.
            try { await Task.Delay(TimeSpan.FromSeconds(5), cancellation); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { break; }
        }
    }

    public async Task ProcessOwnerAlertsAsync(CancellationToken cancellation = default)
    {
        var settings = store.Beds.SalonConfiguration.Read();
        if (!settings.RemoteOwnerEnabled || string.IsNullOrWhiteSpace(settings.RemoteOwnerEmail))
            return;
        // Lamp limits are captured first so alerts they raise are included in Pending.
        await Task.Run(store.OwnerAlerts.CaptureLampLimits, cancellation);
        var pending = await Task.Run(store.OwnerAlerts.Pending, cancellation);
        foreach (var alert in pending)
        {
            // Each alert is acknowledged only after its send succeeds; a failure propagates,
            // leaving it and later alerts pending.
            await SendOwnerMessageAsync(alert.Id, alert.Sender, alert.Body, cancellation, alert.Kind);
            await Task.Run(() => store.OwnerAlerts.Acknowledge(alert.Id), cancellation);
        }
    }

    /// <summary>Publishes today's read-only Owner Mobile statistics using the already
    /// registered salon device. Failure leaves salon work untouched.</summary>
    public async Task PublishOwnerSnapshotAsync(OwnerSalonSnapshot snapshot, bool enabled,
        string ownerEmail, CancellationToken cancellation = default)
    {
        var installation = store.ReadInstallation();
        // Without a lease, a full token, or when recovery requires going online, nothing is
        // published.
        if (installation.Lease is null || installation.DeviceToken.Length != 64 ||
            store.RecoveryRequiresOnline)
        { return; }
        var claims = LicenseVerifier.Verify(installation.Lease, installation.PublicKey,
            installation.Id, time.GetUtcNow());
        // The subscription check applies only when enabling, so a disable upload is still sent
        // after the subscription lapses.
        if (enabled && (claims is null || claims.SubscriptionValidUntil <= time.GetUtcNow()))
        { return; } // Preserve the previous validated cache rather than disabling it.
        var configuration = store.Beds.SalonConfiguration.Read();
        using var http = Connect(installation.Server);
        // Carries protocol version 2 together with the current data-access setting and its
        // version.
        using var response = await http.PostAsJsonAsync("client/owner-snapshot",
            new OwnerSnapshotUpload(installation.DeviceToken, enabled, ownerEmail, snapshot)
            {
                DataProtocolVersion = 2,
                DataAccess = configuration.RemoteDataAccess,
                DataAccessVersion = configuration.RemoteDataVersion
            }, cancellation);
        // A 404 while disabling is ignored; while enabling it means the server lacks the endpoint.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound && !enabled) return;
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            throw new ClientException("RemoteOwnerServerUpdateRequired");
        }
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
        {
            throw new ClientException("LicenseUnavailable");
        }
        response.EnsureSuccessStatusCode();
    }
}
