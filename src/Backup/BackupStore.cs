/*
 * Keeps owner-controlled backup settings, a recovery key and run state as files in the data
 * directory, and produces encrypted backups of the SQLite database and images. RunAsync allows one
 * run per directory through a shared static semaphore. RunCore then uses the opening calendar to
 * decide whether a new archive is due, builds and verifies it in a scratch folder, and encrypts it
 * into the cache. It then copies every cached archive to the configured drive and USB targets. The
 * state JSON records the pending file, which targets hold it and any error, and ReportHealth reads
 * it back.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts.Remote;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Backup;

/// <summary>
/// session is invoked on every owner check, so the current session decides each call rather than
/// the one at construction.
/// </summary>
public sealed class BackupStore(string connectionString, string directory,
    Func<LocalSession?> session)
{
    /// <summary>
    /// Static, so every instance pointing at the same full directory path shares one gate; entries
    /// are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new();
    private string SettingsPath => Path.Combine(directory, "backup-settings.json");

    private string StatePath => Path.Combine(directory, "backup-state.json");

    /// <summary>
    /// Holds the raw 32-byte key that encrypts every archive.
    /// </summary>
    private string KeyPath => Path.Combine(directory, "backup-recovery.key");
    /// <summary>
    /// Holds finished encrypted archives waiting to be copied and the per-run scratch folders.
    /// </summary>
    private string Cache => Path.Combine(directory, "backup-cache");
    public string RecoveryDirectory => directory;

    /// <summary>
    /// Returns the singleton installation id; if the row is missing, Guid.Parse receives null and
    /// throws.
    /// </summary>
    public Guid RecoveryInstallation()
    {
        Owner();
        using var db = new SqliteConnection(connectionString);
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT id FROM installation WHERE singleton=1";
        return Guid.Parse((string)c.ExecuteScalar()!);
    }

    private void Owner()
    {
        // A null session and a non-owner session both fail here.
        if (session()?.IsOwner != true) throw new ClientException("OwnerRequired");
    }

    /// <summary>
    /// A missing file or a JSON literal null yields the fallback; malformed JSON still throws
    /// JsonException.
    /// </summary>
    private static T Read<T>(string path, T fallback)
    {
        return !File.Exists(path) ? fallback
            : JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? fallback;
    }

    /// <summary>
    /// Writes to a .tmp sibling and moves it over the target, so a reader sees either the old file
    /// or the new one. On Unix the file is limited to user read and write before it becomes
    /// visible.
    /// </summary>
    private static void Write<T>(string path, T value)
    {
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value));
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, true);
    }

    public BackupSettings ReadSettings() =>
        Read(SettingsPath,
            new BackupSettings());

    public BackupState ReadState() =>
        Read(StatePath, new BackupState(null, null, null, null, null, null, null, null));

    /// <summary>
    /// RecoveryKeyExported from the caller is ignored and kept from disk, so only
    /// ConfirmRecoveryKeyExport can set it.
    /// </summary>
    public void SaveSettings(BackupSettings value)
    {
        Owner();
        var current = ReadSettings();
        if (value.Enabled && !current.RecoveryKeyExported)
            throw new ClientException("BackupKeyRequired");
        // KeepCopies must be 2 to 365 and MinutesBeforeClosing 0 to 120, and enabling requires at
        // least one target.
        if (value.KeepCopies is < 2 or > 365 || value.MinutesBeforeClosing is < 0 or > 120
            || value.Enabled && value.Drive is null && value.Usb is null
            || value.Enabled && !current.RecoveryKeyExported)
            throw new ClientException("BackupInvalid");
        // Drive and USB may not resolve to the same folder; paths compare case-insensitively on
        // Windows only.
        if (value.Drive is not null && value.Usb is not null
            && Path.GetFullPath(value.Drive.Folder).Equals(Path.GetFullPath(value.Usb.Folder),
                OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new ClientException("BackupInvalid");
        Write(SettingsPath, value with { RecoveryKeyExported = current.RecoveryKeyExported });
    }

    public BackupTarget RegisterTarget(string folder)
    {
        Owner();
        folder = Path.GetFullPath(folder);
        if (!Directory.Exists(folder)) throw new ClientException("BackupTargetMissing");
        // The separator is appended so a sibling such as "/data2" is not mistaken for a subfolder
        // of "/data"; the directory itself is rejected separately.
        if (folder.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar,
                OperatingSystem.IsWindows()
                ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
            || folder == Path.GetFullPath(directory))
            throw new ClientException("BackupInvalid");
        // Re-registering a folder reuses its existing token, and RunCore later compares this token
        // to detect a swapped or missing medium.
        var markerPath = Path.Combine(folder, ".ralvatec-backup-target");
        var token = File.Exists(markerPath) ? File.ReadAllText(markerPath)
            : Guid.NewGuid().ToString("N");
        if (!File.Exists(markerPath)) File.WriteAllText(markerPath, token);
        return new(folder, token);
    }

    public byte[] ExportRecoveryKey()
    {
        Owner();
        // An existing key is kept; regenerating it would orphan earlier backups.
        if (!File.Exists(KeyPath))
        {
            File.WriteAllBytes(KeyPath, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(KeyPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        return File.ReadAllBytes(KeyPath);
    }

    /// <summary>
    /// Unlike ExportRecoveryKey, this needs no owner and never creates a key: it returns null when
    /// none exists and zeroes and rejects a key that is not 32 bytes.
    /// </summary>
    internal byte[]? ExistingRecoveryKey()
    {
        if (!File.Exists(KeyPath)) return null;
        var key = File.ReadAllBytes(KeyPath);
        if (key.Length != 32)
        {
            CryptographicOperations.ZeroMemory(key);
            throw new ClientException("BackupKeyRequired");
        }
        return key;
    }

    public void ConfirmRecoveryKeyExport()
    {
        Owner();
        // Only sets the flag; RunCore separately requires the key file to exist.
        Write(SettingsPath, ReadSettings() with { RecoveryKeyExported = true });
    }

    /// <summary>
    /// Builds a semicolon-separated export of non-service customers, sorted by name with id as
    /// tie-breaker, with every cell quoted.
    /// </summary>
    public string ExportCustomersCsv()
    {
        Owner();
        using var db = new SqliteConnection(connectionString);
        db.Open();
        using var q = db.CreateCommand();
        q.CommandText = """
            SELECT first_name,last_name,phone,email,language,minute_balance,money_balance_minor,is_inactive,nickname FROM customers WHERE is_service=0 ORDER BY last_name,first_name,id
            """;
        var result = new StringBuilder("First name;Last name;Phone;Email;Language;Minutes;Money balance;Inactive;Nickname\r\n");
        using var rows = q.ExecuteReader();
        while (rows.Read())
            result.AppendLine(string.Join(";", Enumerable.Range(0, 9).Select(i =>
                Cell(rows, i))
                .Select(Csv)));
        return result.ToString();
    }

    /// <summary>
    /// Example: "=SUM(A1)" becomes "\"'=SUM(A1)\"", and a minute balance of -5 becomes "\"'-5\"".
    /// Embedded quotes are doubled.
    /// </summary>
    private static string Csv(string value)
    {
        // Neutralize values Excel would evaluate as formulas.
        if (value.TrimStart().StartsWith('=') || value.TrimStart().StartsWith('+')
            || value.TrimStart().StartsWith('-') || value.TrimStart().StartsWith('@'))
            value = "'" + value;
        return "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// When no row is stored, the defaults are seven days open from minute 540 to 1080 (9:00 to
    /// 18:00) and every SalonHoliday open with the same hours.
    /// </summary>
    private (OpeningWeek Week, HolidayHours Holidays) Calendar()
    {
        using var db = new SqliteConnection(connectionString);
        db.Open();
        using var c = db.CreateCommand();
        c.CommandText = "SELECT payload FROM opening_hours WHERE singleton=1";
        var opening = c.ExecuteScalar() as string;
        c.CommandText = "SELECT payload FROM holiday_hours WHERE singleton=1";
        var holidays = c.ExecuteScalar() as string;
        return (new(0, opening is null
            ? [.. Enumerable.Range(0, 7).Select(d => new OpeningDay(d, true, 9 * 60, 18 * 60, 2, null))]
            : JsonSerializer.Deserialize<OpeningDay[]>(opening)!),
            new(0, holidays is null
                ? [.. Enum.GetValues<SalonHoliday>().Select(h =>
                    new HolidayOpening(h, true, true, 9 * 60, 18 * 60, 2, null))]
                : JsonSerializer.Deserialize<HolidayOpening[]>(holidays)!));
    }

    public DateTime? NextScheduled(DateTime now)
    {
        var (week, holidays) = Calendar();
        // MinutesBeforeClosing is negated before being passed, so a setting of 30 becomes an
        // offset of -30.
        return BackupSchedule.NextDue(now, week, holidays, -ReadSettings().MinutesBeforeClosing);
    }

    public OwnerHealth ReportHealth(string? criticalCode = null)
    {
        var settings = ReadSettings();
        var state = ReadState();
        // If a run created an archive with no error, every configured target already holds it, and
        // LastSuccessfulCopy was never written, then Created counts as the last success.
        if (state.LastSuccessfulCopy is null && state.Created is not null
            && state.Error is null && state.PendingFile is not null
            && (settings.Drive is null || state.DriveCopied == state.PendingFile)
            && (settings.Usb is null || state.UsbCopied == state.PendingFile)
            && (settings.Drive is not null || settings.Usb is not null))
            state = state with { LastSuccessfulCopy = state.Created };
        var now = DateTime.Now;
        var (week, holidays) = Calendar();
        var latest = BackupSchedule.LatestDue(now, week, holidays,
            -settings.MinutesBeforeClosing);
        // A due slot already covered by a copy at or after it is finished, so the next slot is
        // reported instead. Otherwise the missed slot stays as the reported next time.
        if (latest is not null && state.LastSuccessfulCopy is { } lastCopy
            && lastCopy.LocalDateTime >= latest.Value) latest = null;
        var next = latest ?? BackupSchedule.NextDue(now, week, holidays,
            -settings.MinutesBeforeClosing);
        // The error code is the failure time, or the creation time, in Unix milliseconds, and
        // "backup-error" when neither is known.
        return new(
            settings.Enabled,
            state.LastSuccessfulCopy,
            next is null ? null : new DateTimeOffset(next.Value),
            state.Error,
            state.Error is null ? null
            : (state.FailedAt ?? state.Created)?.ToUnixTimeMilliseconds().ToString()
                ?? "backup-error",
            criticalCode);
    }

    public async Task<BackupState> RunAsync(bool manual = false, DateTime? localNow = null)
    {
        // Only manual runs need an owner; scheduler ticks run without a session.
        if (manual) Owner();
        // One volume, one writer. The overlapping scheduler tick stands down instead of copying twice.
        var gate = Gates.GetOrAdd(Path.GetFullPath(directory),
            _ => new SemaphoreSlim(1, 1));
        // A zero timeout never blocks: if a run is in progress, the current state is returned
        // unchanged.
        if (!await gate.WaitAsync(0).ConfigureAwait(false)) return ReadState();
        try
        {
            // Task.Run moves the synchronous file and database work off the caller's thread.
            return await Task.Run(() => RunCore(manual, localNow ?? DateTime.Now))
                .ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or SqliteException or ClientException
            or InvalidDataException or JsonException)
        {
            // Never let a failed run make backups look healthy.
            try
            {
                var failed = ReadState();
                // An existing error is left as is, so the first recorded failure and its time
                // survive; failures while recording are swallowed so the original exception is
                // rethrown.
                if (failed.Error is null) Write(StatePath,
                    failed with { Error = "BackupFailed", FailedAt = DateTimeOffset.UtcNow });
            }
            catch (Exception recordEx) when (recordEx is IOException
                or UnauthorizedAccessException or JsonException) { }
            throw;
        }
        finally { gate.Release(); }
    }

    private BackupState RunCore(bool manual, DateTime now)
    {
        var settings = ReadSettings();
        var state = ReadState();
        // A scheduled tick with backups disabled still proceeds when a pending file exists, so
        // earlier archives keep being copied.
        if (!manual && !settings.Enabled && state.PendingFile is null) return state;
        var (week, holidays) = Calendar();
        var scheduled = BackupSchedule.LatestDue(now, week, holidays,
            -settings.MinutesBeforeClosing);
        // Example: if the latest due slot is today 17:30 and ScheduledFor already holds 17:30, no
        // archive is made; tomorrow's slot compares greater and triggers one.
        var createDue = manual || settings.Enabled && scheduled is not null
            && (state.ScheduledFor is null || scheduled > state.ScheduledFor);
        if (createDue)
        {
            // Both the export confirmation and the key file are required before anything is built.
            if (!settings.RecoveryKeyExported || !File.Exists(KeyPath))
                throw new ClientException("BackupKeyRequired");
            Directory.CreateDirectory(Cache);
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(Cache,
                    UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Each run gets a unique scratch folder, which the finally block deletes even on
            // failure.
            var scratch = Path.Combine(Cache, "work-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(scratch);
            try
            {
                var database = Path.Combine(scratch, "salon.db");
                using (var src = new SqliteConnection(connectionString))
                {
                    // Pooling is off so no pooled handle keeps salon.db open when the scratch
                    // folder is deleted.
                    var dstBuilder = new SqliteConnectionStringBuilder
                    { DataSource = database, Pooling = false };
                    using var dst = new SqliteConnection(dstBuilder.ToString());
                    src.Open();
                    dst.Open();
                    // BackupDatabase copies committed pages only.
                    src.BackupDatabase(dst);
                }
                {
                    var readBuilder = new SqliteConnectionStringBuilder
                    {
                        DataSource = database,
                        Mode = SqliteOpenMode.ReadOnly,
                        Pooling = false
                    };
                    using var read = new SqliteConnection(readBuilder.ToString());
                    read.Open();
                    using var test = read.CreateCommand();
                    test.CommandText = "PRAGMA integrity_check";
                    if ((string?)test.ExecuteScalar() != "ok")
                        throw new InvalidDataException("Database integrity check failed");
                }
                var zip = Path.Combine(scratch, "backup.zip");
                // The archive holds salon.db, every image except .tmp files under its path
                // relative to the data directory with forward slashes, and a manifest.
                using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
                {
                    archive.CreateEntryFromFile(database, "salon.db");
                    var images = Path.Combine(directory, "images");
                    if (Directory.Exists(images))
                        foreach (var path in Directory.EnumerateFiles(images, "*", SearchOption.AllDirectories)
                            .Where(p => !p.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)))
                            archive.CreateEntryFromFile(path,
                                Path.GetRelativePath(directory, path).Replace('\\', '/'));
                    using var manifest = new StreamWriter(
                        archive.CreateEntry("manifest.json").Open());
                    manifest.Write(JsonSerializer.Serialize(
                        new { Version = 1, CreatedUtc = DateTimeOffset.UtcNow, Application = "RalvaTec" }));
                }
                // A UTC timestamp plus a GUID keeps names unique and sortable by creation time.
                var file = "ralvatec-" + DateTimeOffset.UtcNow.ToString("yyyyMMdd-HHmmss")
                    + "-" + Guid.NewGuid().ToString("N") + ".tpbackup";
                var pending = Path.Combine(Cache, file);
                // Encrypting into .partial and then renaming keeps the *.tpbackup scans from ever
                // seeing a half-written archive.
                BackupArchive.Encrypt(zip, pending + ".partial", File.ReadAllBytes(KeyPath));
                File.Move(pending + ".partial", pending);
                // A fresh state for the new pending file carries over only LastSuccessfulCopy from
                // the previous one.
                state = new(DateTimeOffset.UtcNow, scheduled, pending, null, null, null,
                    state.LastSuccessfulCopy, null);
                Write(StatePath, state);
            }
            finally { Directory.Delete(scratch, true); }
        }
        if (state.PendingFile is not null && File.Exists(state.PendingFile))
        {
            // Both targets are attempted; a failure on one never skips the other.
            var errors = new List<string>();
            // Drive is evaluated before USB, and Error is reset so only this attempt's failures
            // count.
            state = state with
            {
                DriveCopied = Copy(settings.Drive, state.DriveCopied),
                UsbCopied = Copy(settings.Usb, state.UsbCopied),
                Error = null
            };
            // Returns PendingFile on success and otherwise the previous marker; an unconfigured
            // target keeps its value untouched.
            string? Copy(BackupTarget? target, string? copied)
            {
                if (target is null) return copied;
                try
                {
                    // A missing folder, a missing marker or a token that differs from the
                    // registered one is treated as a missing target.
                    if (!Directory.Exists(target.Folder) || !File.Exists(Path.Combine(target.Folder,
                        ".ralvatec-backup-target"))
                        || File.ReadAllText(Path.Combine(target.Folder, ".ralvatec-backup-target"))
                        != target.Token) throw new IOException("BackupTargetMissing");
                    // Every retained pending file reaches both media, not only today's newest.
                    foreach (var source in Directory.EnumerateFiles(Cache, "*.tpbackup"))
                    {
                        var destination = Path.Combine(target.Folder, Path.GetFileName(source));
                        // Existing destinations are skipped, so a retry copies only archives the
                        // medium lacks.
                        if (File.Exists(destination)) continue;
                        var partial = destination + ".partial";
                        // The file is copied to .partial, both files are hashed, and only a
                        // matching copy is renamed into place.
                        File.Copy(source, partial, true);
                        using var input = File.OpenRead(source);
                        using var output = File.OpenRead(partial);
                        if (!CryptographicOperations.FixedTimeEquals(
                            SHA256.HashData(input), SHA256.HashData(output)))
                            throw new IOException("Backup copy verification failed");
                        // The verify handle is closed before the move, which an open handle would
                        // block on Windows.
                        output.Close();
                        File.Move(partial, destination, true);
                    }
                    return state.PendingFile;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                { errors.Add("BackupTargetMissing"); return copied; }
            }
            // FailedAt keeps the earliest failure time across repeated failing runs.
            if (errors.Count > 0) state = state with
            {
                Error = "BackupTargetMissing",
                FailedAt = state.FailedAt ?? DateTimeOffset.UtcNow
            };
            else if (settings.Drive is not null || settings.Usb is not null)
                state = state with { LastSuccessfulCopy = state.Created, FailedAt = null };
            Write(StatePath, state);
            // Keep only the newest copies in the local cache.
            foreach (var old in Directory.EnumerateFiles(Cache, "*.tpbackup")
                .OrderByDescending(File.GetLastWriteTimeUtc).Skip(settings.KeepCopies))
                File.Delete(old);
        }
        return state;
    }

    /// <summary>
    /// Column 6 holds minor units, so 1250 becomes "12.50"; other columns use invariant formatting,
    /// and a database NULL becomes an empty string.
    /// </summary>
    private static string Cell(SqliteDataReader rows, int i) =>
        i == 6 ? ((decimal)rows.GetInt64(i) / 100m).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : Convert.ToString(rows.GetValue(i), System.Globalization.CultureInfo.InvariantCulture) ?? "";
}
