/*
 * Checks an encrypted backup and stages, applies or cancels its restore beside a data directory.
 * Prepare decrypts and unpacks the archive into a private sibling work directory. It checks the
 * manifest, database, license, owner account, images and bed count there, then hands the directory
 * and a copy of the key to a RecoveryCandidate. A plan file written later next to the directory is
 * read by ApplyPending, which moves the current data aside and the staged data in. CancelPending
 * undoes a half-finished swap and retires the plan.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts.Management;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Backup;

public static class BackupRecovery
{
    /// <summary>
    /// The plan file sits next to the directory, not inside it, so it stays put when the directory
    /// is moved: "/srv/salon" gives "/srv/salon.restore.json".
    /// </summary>
    public static string PendingPath(string directory) => Path.GetFullPath(directory) + ".restore.json";

    /// <summary>
    /// Pooling is off so that no pooled connection keeps the file open after disposal.
    /// </summary>
    internal static SqliteConnection OpenReadOnly(string file)
    {
        var connection = new SqliteConnection(
            new SqliteConnectionStringBuilder { DataSource = file, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
        connection.Open();
        return connection;
    }

    public static RecoveryCandidate Prepare(string targetDirectory, string archivePath, byte[] key, Guid? expectedInstallation = null)
    {
        if (key.Length != 32) throw new ClientException("RecoveryInvalidKey");
        // The limit is the 32 GiB extraction cap (32L << 30) plus 2 GiB (2L << 30), checked before
        // any decryption work.
        if (new FileInfo(archivePath).Length > (32L << 30) + (2L << 30)) throw new InvalidDataException();
        var directory = Path.GetFullPath(targetDirectory);
        Directory.CreateDirectory(Path.GetDirectoryName(directory)!);
        // The work directory is a sibling of the target with a random suffix, so it stays on the
        // same volume. That lets later Directory.Move calls rename it instead of failing across
        // volumes.
        var work = directory + ".recovery-check-" + Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(work);
        // On Unix, only the owner can enter the directory that will hold decrypted data.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            var payload = Path.Combine(work, "payload.zip");
            BackupArchive.Decrypt(archivePath, payload, key);
            var data = Path.Combine(work, "data");
            Directory.CreateDirectory(data);
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(data, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // Names are compared case-insensitively, so "salon.db" and "Salon.db" count as
            // duplicates.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long bytes = 0;
            using (var zip = ZipFile.OpenRead(payload))
            {
                if (zip.Entries.Count > 100000) throw new InvalidDataException();
                foreach (var entry in zip.Entries)
                {
                    var name = entry.FullName;
                    // The manifest is capped at 1 MiB because it is later read whole into a
                    // string.
                    if (name == "manifest.json" && entry.Length > 1024 * 1024) throw new InvalidDataException();
                    // An entry is accepted only if it is unique, uses forward slashes, is
                    // relative, has no "." or ".." segment or colon, names a file, and is
                    // salon.db, manifest.json or under images/. For example, "images/beds/a.png"
                    // passes and "images/../salon.db" fails.
                    if (!names.Add(name) || name.Contains('\\') || name.StartsWith('/') ||
                        name.Split('/').Any(p => p is "." or ".." || p.Contains(':')) ||
                        name is not ("salon.db" or "manifest.json") && !name.StartsWith("images/", StringComparison.Ordinal) ||
                        name.EndsWith('/')) throw new InvalidDataException();
                    // checked makes a sum that overflows throw instead of wrapping past the 32 GiB
                    // cap.
                    checked { bytes += entry.Length; }
                    if (bytes > 32L << 30) throw new InvalidDataException();
                    var output = Path.Combine(data, name.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                    using var input = entry.Open();
                    // CreateNew makes the copy throw rather than overwrite an existing file.
                    using var target = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    var buffer = new byte[81920];
                    long written = 0;
                    int read;
                    // The declared entry length is not trusted. The copy stops as soon as more
                    // bytes arrive than declared, and a shorter stream is rejected afterwards.
                    while ((read = input.Read(buffer)) > 0)
                    {
                        written += read;
                        if (written > entry.Length) throw new InvalidDataException();
                        target.Write(buffer, 0, read);
                    }
                    if (written != entry.Length) throw new InvalidDataException();
                }
            }
            // A missing manifest or database, or a missing JSON property, throws. The catch below
            // then removes the work directory.
            using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(data, "manifest.json")));
            if (document.RootElement.GetProperty("Version").GetInt32() != 1 || document.RootElement.GetProperty("Application").GetString() != "RalvaTec")
                throw new InvalidDataException();
            var when = document.RootElement.GetProperty("CreatedUtc").GetDateTimeOffset();
            using var database = OpenReadOnly(Path.Combine(data, "salon.db"));
            using var check = database.CreateCommand();
            check.CommandText = "PRAGMA integrity_check";
            // integrity_check returns the single value "ok" only when the database is sound.
            if ((string?)check.ExecuteScalar() != "ok") throw new InvalidDataException();
            check.CommandText = "PRAGMA foreign_key_check";
            // foreign_key_check returns one row per violation, so any row rejects the archive.
            using (var reader = check.ExecuteReader()) if (reader.Read()) throw new InvalidDataException();
            check.CommandText = "SELECT id,public_key,lease FROM installation WHERE singleton=1";
            Guid id;
            string key2;
            SignedLicense lease;
            using (var reader = check.ExecuteReader())
            {
                if (!reader.Read()) throw new InvalidDataException();
                id = Guid.Parse(reader.GetString(0));
                key2 = reader.GetString(1);
                lease = JsonSerializer.Deserialize<SignedLicense>(reader.GetString(2)) ?? throw new InvalidDataException();
            }
            // The claims come from the lease's base64 payload. A null result from Verify means the
            // lease does not check out against the stored key and id.
            var claims = JsonSerializer.Deserialize<LicenseClaims>(Convert.FromBase64String(lease.Payload)) ?? throw new InvalidDataException();
            if (LicenseVerifier.Verify(lease, key2, id, claims.IssuedAt) is null) throw new InvalidDataException();
            // A valid archive from another installation gets its own client error, distinct from
            // corrupt data.
            if (expectedInstallation != null && id != expectedInstallation) throw new ClientException("DifferentInstallation");
            check.CommandText = "SELECT username FROM accounts WHERE id=1";
            var username = check.ExecuteScalar() as string ?? throw new InvalidDataException();
            check.CommandText = "SELECT image_id FROM beds WHERE image_id IS NOT NULL";
            using (var reader = check.ExecuteReader())
                while (reader.Read())
                {
                    var image = reader.GetString(0);
                    // Each bed image id must be 64 hex characters with a matching
                    // images/beds/<id>.png. The hex check also keeps the id from adding path
                    // segments.
                    if (image.Length != 64 || image.Any(c => !char.IsAsciiHexDigit(c)) || !File.Exists(Path.Combine(data, "images", "beds", image + ".png"))) throw new InvalidDataException();
                }
            check.CommandText = "SELECT payload FROM salon_display_configuration WHERE singleton=1";
            // The configuration row is optional. When present, its slide list is required, and
            // every slide and a non-null background must exist as images/information/<id>.img.
            if (check.ExecuteScalar() is string payloadText)
            {
                var value = JsonSerializer.Deserialize<RalvaTec.Local.Settings.SalonConfiguration>(payloadText) ?? throw new InvalidDataException();
                if (value.InformationSlides is null) throw new InvalidDataException();
                foreach (var image in value.InformationSlides.Append(value.InformationBackground).Where(v => v is not null))
                    if (image!.Length != 64 || image.Any(c => !char.IsAsciiHexDigit(c)) || !File.Exists(Path.Combine(data, "images", "information", image + ".img"))) throw new InvalidDataException();
            }
            check.CommandText = "SELECT count(*) FROM beds";
            // SQLite returns COUNT as a long, and the restore demands exactly 16 beds.
            if ((long)check.ExecuteScalar()! != 16) throw new InvalidDataException();
            // The key is copied so the candidate can zero its own copy on disposal. The work
            // directory now belongs to the candidate.
            return new RecoveryCandidate(work, key.ToArray(), new RecoveryPreview(claims.SalonName, id, claims.LicenseId, when, username));
        }
        catch
        {
            // Any failure, including a partial extraction or a client error, removes the whole
            // work directory before rethrowing.
            Directory.Delete(work, true);
            throw;
        }
    }

    /// <summary>
    /// Holds a sibling .restore.lock file open with FileShare.None. A second holder gets an
    /// IOException, reported as AlreadyRunning. The lock lasts until the returned stream is
    /// disposed.
    /// </summary>
    public static IDisposable StartupGuard(string directory)
    {
        var path = Path.GetFullPath(directory);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try { return new FileStream(path + ".restore.lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new ClientException("AlreadyRunning"); }
    }

    public static void CancelPending(string directory)
    {
        var path = Path.GetFullPath(directory);
        using var guard = StartupGuard(path);
        var pending = PendingPath(path);
        if (!File.Exists(pending)) return;
        RecoveryPlan? plan = null;
        // An unreadable plan is still cancelled. It only loses the chance to restore the safety
        // copy.
        try { plan = JsonSerializer.Deserialize<RecoveryPlan>(File.ReadAllText(pending)); } catch (JsonException) { }
        // The safety copy is moved back only when the data directory is missing and the plan's
        // safety path is a sibling with the expected prefix. That is the state left by an apply
        // that moved the data aside but did not finish.
        if (!Directory.Exists(path) && plan is not null && Path.GetDirectoryName(Path.GetFullPath(plan.Safety)) == Path.GetDirectoryName(path) && plan.Safety.StartsWith(path + ".before-restore-", StringComparison.Ordinal) && Directory.Exists(plan.Safety)) Directory.Move(plan.Safety, path);
        // The plan is renamed with a unique suffix rather than deleted, so ApplyPending no longer
        // finds it.
        File.Move(pending, pending + ".cancelled-" + Guid.NewGuid().ToString("N"));
    }

    public static void ApplyPending(string directory)
    {
        var path = Path.GetFullPath(directory);
        var pending = PendingPath(path);
        if (!File.Exists(pending)) return;
        var plan = JsonSerializer.Deserialize<RecoveryPlan>(File.ReadAllText(pending)) ?? throw new InvalidDataException();
        var parent = Path.GetDirectoryName(path)!;
        // Both plan paths must be siblings of the directory carrying the expected prefixes, so an
        // edited plan cannot direct moves elsewhere.
        if (Path.GetDirectoryName(Path.GetFullPath(plan.Staged)) != parent || Path.GetDirectoryName(Path.GetFullPath(plan.Safety)) != parent ||
            !plan.Staged.StartsWith(path + ".restore-data-", StringComparison.Ordinal) || !plan.Safety.StartsWith(path + ".before-restore-", StringComparison.Ordinal))
            throw new InvalidDataException();
        if (!Directory.Exists(plan.Staged))
        {
            // With staging gone but both the directory and the safety copy present, the swap
            // already completed, so only the plan file is removed.
            if (Directory.Exists(path) && Directory.Exists(plan.Safety)) { File.Delete(pending); return; }
            throw new InvalidDataException("Recovery staging is missing");
        }
        // The hash must equal the one recorded when the restore was scheduled.
        using (var stream = File.OpenRead(Path.Combine(plan.Staged, "salon.db")))
            if (Convert.ToHexString(SHA256.HashData(stream)) != plan.DatabaseHash) throw new InvalidDataException("Recovery staging has changed");
        using (var source = OpenReadOnly(Path.Combine(plan.Staged, "salon.db")))
        using (var command = source.CreateCommand())
        {
            command.CommandText = "PRAGMA integrity_check";
            if ((string?)command.ExecuteScalar() != "ok") throw new InvalidDataException();
        }
        if (Directory.Exists(path))
        {
            // Opening client.lock exclusively fails while another process holds it. The lock is
            // released at once, before the move.
            try { using (new FileStream(Path.Combine(path, "client.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { } }
            catch (IOException) { throw new ClientException("AlreadyRunning"); }
            if (Directory.Exists(plan.Safety)) throw new InvalidDataException("Recovery safety copy already exists");
            Directory.Move(path, plan.Safety);
        }
        // If moving the staged data in fails, the original directory is moved back from the safety
        // copy.
        try { Directory.Move(plan.Staged, path); File.Delete(pending); }
        catch { if (!Directory.Exists(path) && Directory.Exists(plan.Safety)) Directory.Move(plan.Safety, path); throw; }
    }
}
