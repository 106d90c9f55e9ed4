using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts.Management;
using RalvaTec.Contracts.Remote;
using RalvaTec.Local.Backup;
using RalvaTec.Local.Checkout;
using RalvaTec.Local.Customers;
using RalvaTec.Local.Devices;
using RalvaTec.Local.Licensing;
using RalvaTec.Local.Pricing;
using RalvaTec.Local.Settings;
using RalvaTec.Local.Statistics;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Storage;

/// <summary>
/// The salon's data folder opened as one whole: <c>salon.db</c> beside its images, backups and markers. Opening applies a
/// scheduled restore, then brings the schema up to date; every store shares the connection string, the session and the clock.
/// </summary>
public sealed class SalonStore
{
    private readonly string directory;
    private readonly TimeProvider clock;
    public string ConnectionString { get; }
    public WorkforceStore Workforce { get; }
    public CustomerStore Customers { get; }
    public CheckoutStore Checkout { get; }
    public PricingStore Pricing { get; }
    public StatisticsStore Statistics { get; }
    public FinancialStore Finances { get; }
    public CustomerActivityStore CustomerActivity { get; }
    public BedStore Beds { get; }
    public BackupStore Backup { get; }
    public OwnerAlertStore OwnerAlerts { get; }

    public SalonStore(string dataDirectory, Func<LocalSession?> session, TimeProvider? clock = null)
    {
        directory = Path.GetFullPath(dataDirectory);
        this.clock = clock ?? TimeProvider.System;
        using (BackupRecovery.StartupGuard(directory)) BackupRecovery.ApplyPending(directory);
        Directory.CreateDirectory(directory);
        ConnectionString = new SqliteConnectionStringBuilder { DataSource = Path.Combine(directory, "salon.db") }.ToString();
        using (var db = Open()) EnsureSchema(db);
        Workforce = new(ConnectionString, session, clock);
        Customers = new(ConnectionString, session);
        Checkout = new(ConnectionString, session, clock);
        Pricing = new(ConnectionString);
        Statistics = new(ConnectionString, session);
        Finances = new(ConnectionString, session);
        CustomerActivity = new(ConnectionString, session);
        Beds = new(ConnectionString, session);
        Backup = new(ConnectionString, directory, session);
        OwnerAlerts = new(ConnectionString);
    }

    private SqliteConnection Open() { var db = new SqliteConnection(ConnectionString); db.Open(); return db; }

    /// <summary>
    /// Runs every schema step once, in version order, on one connection with no outer transaction (several steps open their
    /// own). A step that stamps a user_version runs only while the database is below it, so reopening changes nothing.
    /// </summary>
    private void EnsureSchema(SqliteConnection db)
    {
        using var c = db.CreateCommand();
        c.CommandText = "PRAGMA user_version";
        var version = (long)c.ExecuteScalar()!;
        c.CommandText = """
CREATE TABLE IF NOT EXISTS installation(singleton INTEGER PRIMARY KEY CHECK(singleton=1),id TEXT NOT NULL,server TEXT NOT NULL DEFAULT '',
    device_token TEXT NOT NULL DEFAULT '',public_key TEXT NOT NULL DEFAULT '',lease TEXT,last_seen TEXT NOT NULL);
INSERT OR IGNORE INTO installation(singleton,id,last_seen) VALUES(1,$id,$now);
CREATE TABLE IF NOT EXISTS accounts(id INTEGER PRIMARY KEY,username TEXT NOT NULL,normalized_username TEXT NOT NULL UNIQUE,
    password_salt BLOB NOT NULL,password_hash BLOB NOT NULL,iterations INTEGER NOT NULL);
CREATE TABLE IF NOT EXISTS events(id INTEGER PRIMARY KEY,action TEXT NOT NULL,actor TEXT NOT NULL,occurred_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS salon_settings(singleton INTEGER PRIMARY KEY CHECK(singleton=1),billing_mode TEXT CHECK(billing_mode IN('Minutes','MoneyBalance')));
INSERT OR IGNORE INTO salon_settings(singleton,billing_mode) VALUES(1,'Minutes');
CREATE TABLE IF NOT EXISTS shop_products(id TEXT PRIMARY KEY,number INTEGER UNIQUE,revision INTEGER NOT NULL DEFAULT 1,
    name TEXT NOT NULL,brand TEXT NOT NULL DEFAULT '',price_minor INTEGER NOT NULL CHECK(price_minor>=0),currency TEXT NOT NULL,
    stock INTEGER NOT NULL CHECK(stock>=0),archived INTEGER NOT NULL DEFAULT 0 CHECK(archived IN(0,1)),updated_by TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS shop_stock_events(id INTEGER PRIMARY KEY,product_id TEXT NOT NULL REFERENCES shop_products(id),action TEXT NOT NULL,
    actor TEXT NOT NULL,occurred_at TEXT NOT NULL,reason TEXT,before_stock INTEGER NOT NULL,after_stock INTEGER NOT NULL,
    before_name TEXT NOT NULL,after_name TEXT NOT NULL,before_price INTEGER NOT NULL,after_price INTEGER NOT NULL,
    before_currency TEXT NOT NULL,after_currency TEXT NOT NULL,before_brand TEXT NOT NULL DEFAULT '',after_brand TEXT NOT NULL DEFAULT '');
""";
        c.Parameters.AddWithValue("$id", Guid.NewGuid().ToString());
        c.Parameters.AddWithValue("$now", clock.GetUtcNow().ToString("O"));
        c.ExecuteNonQuery();
        void Step(int stamp, Action<SqliteConnection> ensure) { if (version < stamp) ensure(db); }
        Step(4, CustomerSchema.Ensure);
        Step(5, x => BedSchema.Ensure(x, directory));
        Step(6, PricingSchema.Ensure);
        SalonConfigurationStore.Ensure(db);
        Step(8, WorkforceStore.Ensure);
        Step(9, StatisticsStore.Ensure);
        Step(10, FinancialStore.Ensure);
        Step(13, CustomerActivityStore.Ensure);
        WorkforceStore.EnsurePlanningTables(db);
        Step(15, WorkforceStore.EnsureLeaveEmail);
        Step(16, WorkforceStore.EnsureAttendance);
        Step(17, WorkforceStore.EnsureWorkClock);
        WorkforceStore.EnsureCalendarAssignments(db);
        Step(20, WorkforceStore.EnsureAutomaticCompletion);
        Step(22, CheckoutStore.Ensure);
        OwnerAlertStore.Ensure(db);
        CreditExpiry.Ensure(db);
    }

    /// <summary>Set by a restore and cleared by the next successful activation; while set, the licensed cloud jobs stand down.</summary>
    public bool RecoveryRequiresOnline => File.Exists(Path.Combine(directory, "recovery-needs-online"));

    internal void ConfirmRecoveryOnline() => File.Delete(Path.Combine(directory, "recovery-needs-online"));

    /// <summary>A fresh installation has an empty server, token and key and no lease.</summary>
    public Installation ReadInstallation()
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id,server,device_token,public_key,lease,last_seen FROM installation WHERE singleton=1";
        using var r = c.ExecuteReader();
        r.Read();
        return new(Guid.Parse(r.GetString(0)), r.GetString(1), r.GetString(2), r.GetString(3),
            r.IsDBNull(4) ? null! : JsonSerializer.Deserialize<SignedLicense>(r.GetString(4))!, DateTimeOffset.Parse(r.GetString(5), CultureInfo.InvariantCulture));
    }

    /// <summary>Keeps the installation id; the lease is stored as JSON with default options, as restore reads it back.</summary>
    internal void SaveActivation(string server, string deviceToken, string publicKey, SignedLicense lease, DateTimeOffset now)
    {
        using var db = Open();
        using var c = db.CreateCommand();
        c.CommandText = "UPDATE installation SET server=$server,device_token=$token,public_key=$key,lease=$lease,last_seen=$now WHERE singleton=1";
        c.Parameters.AddWithValue("$server", server);
        c.Parameters.AddWithValue("$token", deviceToken);
        c.Parameters.AddWithValue("$key", publicKey);
        c.Parameters.AddWithValue("$lease", JsonSerializer.Serialize(lease));
        c.Parameters.AddWithValue("$now", now.ToString("O"));
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs one customer job the owner requested from afar. A refusal is returned, never thrown, so the batch still reports
    /// it as complete.
    /// </summary>
    public OwnerCustomerResult ExecuteRemoteData(OwnerCustomerJob job, DateTimeOffset now)
    {
        var settings = Beds.SalonConfiguration.Read();
        if (!settings.RemoteOwnerEnabled || settings.RemoteDataAccess == "none" || job.OwnerEmail != settings.RemoteOwnerEmail) return new("Refused", null);
        if (job.Action != "read" || job.CustomerId is not { } id) return new("Unsupported", null);
        // The job comes from the cloud, not from whoever is signed in here, so the read takes no local session.
        try { return new("Done", JsonSerializer.SerializeToElement(new CustomerStore(ConnectionString, null).Get(id, now))); }
        catch (ClientException exception) { return new(exception.Code, null); }
    }

    /// <summary>The owner account signs in as the owner; anyone else is an employee.</summary>
    public SignInResult SignIn(string username, string password)
    {
        using (var db = Open())
        using (var c = db.CreateCommand())
        {
            c.CommandText = "SELECT username,password_salt,password_hash,iterations FROM accounts WHERE id=1 AND normalized_username=$name";
            c.Parameters.AddWithValue("$name", username.Trim().ToUpperInvariant());
            using var r = c.ExecuteReader();
            if (r.Read())
            {
                var iterations = r.GetInt32(3);
                var valid = iterations is >= 100000 and <= 1000000 && password.Length <= 128
                    && CryptographicOperations.FixedTimeEquals((byte[])r[2], Rfc2898DeriveBytes.Pbkdf2(password, (byte[])r[1], iterations, HashAlgorithmName.SHA256, 32));
                return valid ? new(new LocalSession(null, r.GetString(0), true), null!) : new(null, "InvalidCredentials");
            }
        }
        return Workforce.TryAuthenticate(username, password, clock.GetUtcNow());
    }

    /// <summary>First run: creates the owner account and its customer account, only while there is none.</summary>
    public void SetupOwner(string username, string password)
    {
        username = username.Trim();
        if (username.Length is < 3 or > 80 || username.Any(ch => char.IsWhiteSpace(ch) || char.IsControl(ch))) throw new ClientException("EmployeeInvalid");
        if (password.Length is < 8 or > 128) throw new ClientException("EmployeePasswordRules");
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT count(*) FROM accounts";
        if ((long)c.ExecuteScalar()! > 0) throw new ClientException("OwnerExists");
        var salt = RandomNumberGenerator.GetBytes(16);
        c.CommandText = "INSERT INTO accounts(id,username,normalized_username,password_salt,password_hash,iterations) VALUES(1,$username,$normalized,$salt,$hash,210000)";
        c.Parameters.AddWithValue("$username", username);
        c.Parameters.AddWithValue("$normalized", username.ToUpperInvariant());
        c.Parameters.AddWithValue("$salt", salt);
        c.Parameters.AddWithValue("$hash", Rfc2898DeriveBytes.Pbkdf2(password, salt, 210_000, HashAlgorithmName.SHA256, 32));
        c.ExecuteNonQuery();
        WorkforceStore.EnsureOwnerCustomer(db, tx);
        tx.Commit();
    }
}
