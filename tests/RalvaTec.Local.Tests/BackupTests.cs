/*
 * Exercises the backup feature through a test salon: settings and targets, the recovery key,
 * manual and scheduled runs that copy encrypted archives to two sibling folders, the customer CSV
 * export, archive sealing, staged restores and owner alerts. Most tests build a TestSalon and wrap
 * it in Siblings, so the folders and files named after the data folder are removed afterwards.
 * Tests that run a backup call Ready first, because a run is refused until the recovery key is
 * exported and confirmed and the targets are saved. Failures are checked by the Code of
 * ClientException, or by exception type and message.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Backup;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Tests;

public class BackupTests
{
    /// <summary>Removes what the tests and the jobs leave beside the data folder: targets, plans, staged and safety folders.</summary>
    sealed class Siblings(string dir) : IDisposable
    {
        public void Dispose()
        {
            // Pooled SQLite connections keep the database files open; clearing the pools first
            // lets the folders beside the data folder be deleted.
            SqliteConnection.ClearAllPools();
            // Matches every entry in the parent folder whose name is the data folder's name plus a
            // dot, such as .drive, .usb, .restore-data-1 and the pending plan file.
            foreach (var d in Directory.GetDirectories(Path.GetDirectoryName(dir)!, Path.GetFileName(dir) + ".*")) Directory.Delete(d, true);
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(dir)!, Path.GetFileName(dir) + ".*")) File.Delete(f);
        }
    }

    static string Folder(string path) => Directory.CreateDirectory(path).FullName;

    /// <summary>
    /// Counts only files with the .tpbackup extension, so the marker file in a target is not
    /// counted.
    /// </summary>
    static int Archives(string folder) => Directory.GetFiles(folder, "*.tpbackup").Length;

    /// <summary>Key exported and confirmed, backups enabled onto the sibling folders .drive and .usb.</summary>
    static void Ready(TestSalon salon, int keep = 30)
    {
        // Order matters: SaveSettings with backups enabled is refused with BackupKeyRequired until
        // the key has been exported and confirmed, as SettingsTargetsAndRecoveryKey checks.
        var b = salon.Store.Backup;
        b.ExportRecoveryKey();
        b.ConfirmRecoveryKeyExport();
        b.SaveSettings(new(true, b.RegisterTarget(Folder(salon.Directory + ".drive")), b.RegisterTarget(Folder(salon.Directory + ".usb")), keep));
    }

    [Fact]
    public void SettingsTargetsAndRecoveryKey()
    {
        using var salon = new TestSalon();
        using var _ = new Siblings(salon.Directory);
        var (b, dir) = (salon.Store.Backup, salon.Directory);
        // The defaults are: disabled, no targets, keep 30 copies, 30 minutes before closing, and
        // the key not yet exported.
        Assert.Equal(new BackupSettings(false, null, null, 30, 30, false), b.ReadSettings());
        var folder = Folder(dir + ".drive");
        var target = b.RegisterTarget(folder);
        // Registering a target writes its token into a marker file in that folder;
        // ManualRunCopiesToBothTargets overwrites this file to make a target look like another
        // medium.
        Assert.Equal(target.Token, File.ReadAllText(Path.Combine(folder, ".ralvatec-backup-target")));
        // Registering the same folder again returns an equal target, so the existing token is
        // reused.
        Assert.Equal(target, b.RegisterTarget(folder));
        Assert.Equal("BackupTargetMissing", Assert.Throws<ClientException>(() => b.RegisterTarget(dir + ".none")).Code);
        // The data folder itself and any folder under it are refused as targets.
        foreach (var inside in new[] { dir, Folder(Path.Combine(dir, "sub")) })
            Assert.Equal("BackupInvalid", Assert.Throws<ClientException>(() => b.RegisterTarget(inside)).Code);
        Assert.Equal("BackupKeyRequired", Assert.Throws<ClientException>(() => b.SaveSettings(new(true, target))).Code);
        // The exported flag can't be set through SaveSettings; it stays false until
        // ConfirmRecoveryKeyExport is called.
        b.SaveSettings(new(RecoveryKeyExported: true));
        Assert.False(b.ReadSettings().RecoveryKeyExported);
        // The key is 32 bytes, and a second export returns the same bytes, so exporting does not
        // change the key.
        var key = b.ExportRecoveryKey();
        Assert.Equal(32, key.Length);
        Assert.Equal(key, b.ExportRecoveryKey());
        b.ConfirmRecoveryKeyExport();
        Assert.True(b.ReadSettings().RecoveryKeyExported);
        // The refused cases are: keep 1 copy, keep 366 copies, 121 minutes before closing, enabled
        // without a target, and the same target in both slots.
        foreach (var bad in new BackupSettings[] { new(KeepCopies: 1), new(KeepCopies: 366), new(MinutesBeforeClosing: 121), new(true), new(false, target, target) })
            Assert.Equal("BackupInvalid", Assert.Throws<ClientException>(() => b.SaveSettings(bad)).Code);
        b.SaveSettings(new(true, target, KeepCopies: 2));
        // KeepCopies 2 is accepted; the unset second target and the default minutes come back as
        // null and 30.
        Assert.Equal(new BackupSettings(true, target, null, 2, 30, true), b.ReadSettings());
        Assert.Equal(salon.Store.ReadInstallation().Id, b.RecoveryInstallation());
        // A key file of 31 bytes, one short of the 32 that export produced, is treated as no key,
        // so ExistingRecoveryKey refuses with BackupKeyRequired.
        File.WriteAllBytes(Path.Combine(dir, "backup-recovery.key"), new byte[31]);
        Assert.Equal("BackupKeyRequired", Assert.Throws<ClientException>(() => b.ExistingRecoveryKey()).Code);
        // With no session, and with a staff session that isn't the owner, each action listed is
        // refused with OwnerRequired, including a manual run.
        foreach (var other in new LocalSession?[] { null, new(Guid.NewGuid(), "staff", false) })
        {
            salon.Session = other;
            foreach (var call in new Action[] { () => b.SaveSettings(new()), () => b.RegisterTarget(folder), () => b.ExportRecoveryKey(), b.ConfirmRecoveryKeyExport,
                () => b.ExportCustomersCsv(), () => b.RecoveryInstallation(), () => b.RunAsync(true).GetAwaiter().GetResult() })
                Assert.Equal("OwnerRequired", Assert.Throws<ClientException>(call).Code);
        }
    }

    [Fact]
    public async Task ManualRunCopiesToBothTargets()
    {
        using var salon = new TestSalon();
        using var _ = new Siblings(salon.Directory);
        var b = salon.Store.Backup;
        string cache = Path.Combine(salon.Directory, "backup-cache"), drive = salon.Directory + ".drive", usb = salon.Directory + ".usb";
        // A run before setup fails, and the failure is still written to the state with a time, so
        // health can report it.
        Assert.Equal("BackupKeyRequired", (await Assert.ThrowsAsync<ClientException>(() => b.RunAsync(true))).Code);
        Assert.Equal("BackupFailed", b.ReadState().Error);
        Assert.NotNull(b.ReadState().FailedAt);
        // keep: 2 limits the cache to two archives; the last assertion of this test relies on
        // that.
        Ready(salon, keep: 2);
        var state = await b.RunAsync(true);
        Assert.Equal((1, 1, 1), (Archives(cache), Archives(drive), Archives(usb)));
        // A clean run names the new archive as copied to both targets, clears the error and sets
        // the last successful copy to its creation time.
        Assert.Equal((state.PendingFile, state.PendingFile, null, state.Created, null), (state.DriveCopied, state.UsbCopied, state.Error, state.LastSuccessfulCopy, state.FailedAt));
        Assert.Equal(state, b.ReadState());
        // The overwritten marker makes the USB folder look like a different medium, so its copy is
        // skipped with BackupTargetMissing, while the cache and the drive still get the second
        // archive.
        File.WriteAllText(Path.Combine(usb, ".ralvatec-backup-target"), "another medium");
        state = await b.RunAsync(true);
        Assert.Equal(("BackupTargetMissing", 2, 2, 1), (state.Error, Archives(cache), Archives(drive), Archives(usb)));
        var failedAt = state.FailedAt!.Value;
        // No hours are saved, so nothing falls due: the scheduled tick only retries the copies and keeps the first failure time.
        state = await b.RunAsync();
        Assert.Equal(("BackupTargetMissing", failedAt), (state.Error, state.FailedAt));
        // The error id is the first failure time in Unix milliseconds, so retries of the same
        // failure keep the same id.
        var health = b.ReportHealth("Critical");
        Assert.Equal(("BackupTargetMissing", failedAt.ToUnixTimeMilliseconds().ToString(), "Critical"), (health.BackupError, health.BackupErrorId, health.CriticalCode));
        // A second run while one is going stands down with the current state; a large image keeps the first one busy.
        File.WriteAllBytes(Path.Combine(salon.Directory, "images", "large.bin"), RandomNumberGenerator.GetBytes(8 << 20));
        // This run is not awaited, so the next call starts while the run is still working through
        // the 8 MiB image.
        var first = b.RunAsync(true);
        // The overlapping call returns the state as it stood and starts no run.
        Assert.Equal(state, await b.RunAsync(true));
        await first;
        // The cache stays at the keep count of two, while the drive holds all three copies made.
        Assert.Equal((2, 3), (Archives(cache), Archives(drive)));
    }

    [Fact]
    public async Task ScheduledRunFollowsSavedOpeningHours()
    {
        using var salon = new TestSalon();
        using var _ = new Siblings(salon.Directory);
        var b = salon.Store.Backup;
        // A morning at 10:00; the scheduled runs below pass times later the same day, 19:00 and
        // 20:00.
        var day = new DateTime(2025, 6, 11, 10, 0, 0);
        // With the default hours there is no next run; after every day is opened, one falls due at
        // 17:30 that day.
        Assert.Null(b.NextScheduled(day));
        var week = salon.Store.Workforce.ReadHours();
        salon.Store.Workforce.SaveHours(week with { Days = [.. week.Days.Select(d => d with { Closed = false })] });
        Assert.Equal(day.Date.AddHours(17.5), b.NextScheduled(day));
        var empty = b.ReadState();
        // A passed slot with backups disabled returns the state unchanged and doesn't even create
        // the cache folder.
        Assert.Equal(empty, await b.RunAsync(false, day.AddHours(9)));
        Assert.False(Directory.Exists(Path.Combine(salon.Directory, "backup-cache")));
        var health = b.ReportHealth();
        Assert.Equal((false, null), (health.BackupEnabled, health.LastBackup));
        // While backups are disabled, NextBackup is reported as no later than now.
        Assert.True(health.NextBackup <= DateTimeOffset.Now);
        Ready(salon);
        // Once backups are enabled, the 19:00 tick runs the 17:30 slot it has passed and records
        // that slot as ScheduledFor.
        var state = await b.RunAsync(false, day.AddHours(9));
        Assert.Equal((day.Date.AddHours(17.5), 1), (state.ScheduledFor, Archives(salon.Directory + ".usb")));
        // At 20:00 the same slot is already done, so nothing runs and no second archive appears.
        Assert.Equal(state, await b.RunAsync(false, day.AddHours(10)));
        Assert.Equal(1, Archives(salon.Directory + ".usb"));
        health = b.ReportHealth();
        Assert.Equal((true, state.Created), (health.BackupEnabled, health.LastBackup));
        Assert.True(health.NextBackup > DateTimeOffset.Now);
        // A truncated settings file makes the scheduled run throw the JSON error, and the failure
        // is still recorded in the state.
        File.WriteAllText(Path.Combine(salon.Directory, "backup-settings.json"), "{");
        await Assert.ThrowsAsync<JsonException>(() => b.RunAsync(false, day.AddHours(10)));
        Assert.Equal("BackupFailed", b.ReadState().Error);
    }

    [Fact]
    public void CustomerCsvExport()
    {
        using var salon = new TestSalon();
        // Four customers: one whose name looks like a formula, one with quotes in the name, a
        // plain one, and a service customer whose row must not appear in the export.
        foreach (var (id, first, last, money, service) in new[] { ("b", "=1+1", "Zed", 12345, 0), ("a", "Say \"hi\"", "Zed", 0, 0), ("c", "Ann", "Adams", 5, 0), ("s", "Service", "Zzz", 0, 1) })
            salon.Sql("INSERT INTO customers(id,first_name,last_name,phone,email,language,search_text,minute_balance,money_balance_minor,is_staff,staff_monthly_limit," +
                "staff_remaining,staff_period,note,created_by,created_at,updated_by,updated_at,is_service) VALUES($id,$f,$l,'1','e','en','',7,$m,0,0,0,'','','t','t','t','t',$s)",
                ("$id", id), ("$f", first), ("$l", last), ("$m", money), ("$s", service));
        var csv = salon.Store.Backup.ExportCustomersCsv();
        // Fields are separated by semicolons, and a CRLF follows the header.
        Assert.StartsWith("First name;Last name;Phone;Email;Language;Minutes;Money balance;Inactive;Nickname\r\n", csv);
        // Rows come ordered by last name, then first name. A leading = gets an apostrophe, inner
        // quotes are doubled, and money_balance_minor is shown with two decimals, e.g. 12345 as
        // 123.45.
        Assert.EndsWith(""""
            "Ann";"Adams";"1";"e";"en";"7";"0.05";"0";""
            "'=1+1";"Zed";"1";"e";"en";"7";"123.45";"0";""
            "Say ""hi""";"Zed";"1";"e";"en";"7";"0.00";"0";""

            """".ReplaceLineEndings(), csv);
    }

    [Fact]
    public void ArchiveRoundTripAndTampering()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        string plain = Path.Combine(dir, "plain"), sealedFile = Path.Combine(dir, "sealed"), back = Path.Combine(dir, "back");
        var key = RandomNumberGenerator.GetBytes(32);
        // The sizes 0, 5 and 1 MiB cover an empty file, a tiny one and a large one.
        foreach (var size in new[] { 0, 5, 1 << 20 })
        {
            var data = RandomNumberGenerator.GetBytes(size);
            File.WriteAllBytes(plain, data);
            // Deleting the outputs first means each round starts without the previous size's
            // files.
            File.Delete(sealedFile);
            File.Delete(back);
            BackupArchive.Encrypt(plain, sealedFile, key);
            BackupArchive.Decrypt(sealedFile, back, key);
            Assert.Equal(data, File.ReadAllBytes(back));
        }
        // The sealed file from the last round, 1 MiB, is the base for every tampering case below.
        var good = File.ReadAllBytes(sealedFile);
        Exception? Decrypt(byte[] bytes)
        {
            File.Delete(back);
            File.WriteAllBytes(sealedFile, bytes);
            return Record.Exception(() => BackupArchive.Decrypt(sealedFile, back, key));
        }
        var flipped = good.ToArray();
        // A single flipped bit inside the sealed data must fail authentication.
        flipped[30] ^= 1;
        Assert.IsAssignableFrom<CryptographicException>(Decrypt(flipped));
        // No partial output is left behind when decryption fails.
        Assert.False(File.Exists(back));
        Assert.Equal("Unexpected backup data", Assert.IsType<InvalidDataException>(Decrypt([.. good, 0])).Message);
        // Replacing the first nine bytes with a different header is refused as an unsupported
        // backup.
        Assert.Equal("Unsupported backup", Assert.IsType<InvalidDataException>(Decrypt([.. "TPBACKUP2"u8, .. good[9..]])).Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void ScheduleSkipsClosedDays()
    {
        // Days 0 to 4 are open from minute 540 to 1080, that is 9:00 to 18:00; days 5 and 6 are
        // closed, and the results show they are Saturday and Sunday.
        var week = new OpeningWeek(0, [.. Enumerable.Range(0, 7).Select(d => new OpeningDay(d, d >= 5, 540, 1080))]);
        var closed = week with { Days = [.. week.Days.Select(d => d with { Closed = true })] };
        var none = new HolidayHours(0, []);
        var saturday = new DateTime(2025, 6, 14, 12, 0, 0);
        // From Saturday noon, the latest due slot is Friday's closing at 18:00 less 30 minutes,
        // 17:30, and the next one is Monday's; closed days are skipped in both directions.
        Assert.Equal(new DateTime(2025, 6, 13, 17, 30, 0), BackupSchedule.LatestDue(saturday, week, none, -30));
        Assert.Equal(new DateTime(2025, 6, 16, 17, 30, 0), BackupSchedule.NextDue(saturday, week, none, -30));
        // With every day closed there is no slot in either direction, so both calls return null.
        Assert.Null(BackupSchedule.LatestDue(saturday, closed, none, 0));
        Assert.Null(BackupSchedule.NextDue(saturday, closed, none, 0));
    }

    [Fact]
    public void PendingRestoreIsAppliedOnOpenOrCancelled()
    {
        using var salon = new TestSalon();
        using var _ = new Siblings(salon.Directory);
        var dir = salon.Directory;
        // The staged copy, the safety folder for the current data and the plan file all sit beside
        // the data folder, so Siblings removes them.
        string staged = dir + ".restore-data-1", safety = dir + ".before-restore-1", plan = BackupRecovery.PendingPath(dir);
        Directory.CreateDirectory(staged);
        // The staged database is copied before the Live row is added, so Live() shows which data
        // is in place: 0 for the staged copy, 1 for the earlier data.
        salon.Sql("VACUUM INTO $p", ("$p", Path.Combine(staged, "salon.db")));
        salon.Sql("INSERT INTO events(action,actor,occurred_at) VALUES('Live','t','t')");
        // The plan carries this SHA-256 of the staged database; a plan with a different hash is
        // refused before any swap.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(staged, "salon.db"))));
        void Plan(string h, string? from = null) => File.WriteAllText(plan, JsonSerializer.Serialize(new RecoveryPlan(from ?? staged, safety, h)));
        object? Live() => salon.Sql("SELECT count(*) FROM events WHERE action='Live'");
        Plan("00");
        Assert.Equal("Recovery staging has changed", Assert.Throws<InvalidDataException>(() => BackupRecovery.ApplyPending(dir)).Message);
        // A staging path other than the data folder's sibling is refused.
        Plan(hash, Path.Combine(dir, "..", "elsewhere"));
        Assert.Throws<InvalidDataException>(() => BackupRecovery.ApplyPending(dir));
        Plan(hash);
        // Holding client.lock exclusively makes the restore refuse with AlreadyRunning.
        using (new FileStream(Path.Combine(dir, "client.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            Assert.Equal("AlreadyRunning", Assert.Throws<ClientException>(() => BackupRecovery.ApplyPending(dir)).Code);
        // While a startup guard is held, a second guard and a cancellation are refused as well.
        using (BackupRecovery.StartupGuard(dir))
            foreach (var call in new Action[] { () => BackupRecovery.StartupGuard(dir), () => BackupRecovery.CancelPending(dir) })
                Assert.Equal("AlreadyRunning", Assert.Throws<ClientException>(call).Code);
        // Clearing the pools releases the test's own handles on salon.db before the folders are
        // swapped.
        SqliteConnection.ClearAllPools();
        // Opening a store applies the pending plan: the staged data, without the Live row, is in
        // place, the plan is gone, and the old data is kept in the safety folder.
        new SalonStore(dir, () => salon.Session);
        Assert.Equal((0L, false, true), (Live(), File.Exists(plan), Directory.Exists(safety)));
        // A plan left after a finished swap is only removed.
        Plan(hash);
        BackupRecovery.ApplyPending(dir);
        Assert.False(File.Exists(plan));
        SqliteConnection.ClearAllPools();
        // Moving the current data back to the staging path and writing the plan again sets up a
        // cancellation.
        Directory.Move(dir, staged);
        Plan(hash);
        // Cancelling brings back the data that has the Live row, and renames the plan with a
        // .cancelled- suffix instead of deleting it.
        BackupRecovery.CancelPending(dir);
        Assert.Equal((1L, false), (Live(), File.Exists(plan)));
        Assert.Single(Directory.GetFiles(Path.GetDirectoryName(dir)!, Path.GetFileName(plan) + ".cancelled-*"));
    }

    [Fact]
    public async Task PrepareStopsAtTheLicenceCheck()
    {
        using var salon = new TestSalon();
        using var _ = new Siblings(salon.Directory);
        var dir = salon.Directory;
        Ready(salon);
        // A real archive from a manual run, together with its matching key, gets as far as the
        // licence check.
        var archive = (await salon.Store.Backup.RunAsync(true)).PendingFile!;
        var key = salon.Store.Backup.ExportRecoveryKey();
        // Never activated: the lease is NULL, so the check ends before any licence could be verified.
        Assert.Contains("NULL", Assert.Throws<InvalidOperationException>(() => BackupRecovery.Prepare(dir, archive, key)).Message);
        // A 31-byte key is refused by its length with RecoveryInvalidKey.
        Assert.Equal("RecoveryInvalidKey", Assert.Throws<ClientException>(() => BackupRecovery.Prepare(dir, archive, new byte[31])).Code);
        // A 32-byte key that isn't the exported one fails during decryption.
        Assert.IsAssignableFrom<CryptographicException>(Record.Exception(() => BackupRecovery.Prepare(dir, archive, new byte[32])));
        string zip = dir + ".drive/bad.zip", bad = dir + ".drive/bad.tpbackup";
        // Each archive is sealed with the right key but has entries that Prepare refuses: a path
        // into the parent folder, a backslash, two names that differ only by case, an unexpected
        // file, and a folder entry.
        foreach (var names in new string[][] { ["../x"], ["images\\x"], ["salon.db", "SALON.DB"], ["notes.txt"], ["images/"] })
        {
            File.Delete(zip);
            File.Delete(bad);
            using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) foreach (var name in names) z.CreateEntry(name);
            BackupArchive.Encrypt(zip, bad, key);
            Assert.Throws<InvalidDataException>(() => BackupRecovery.Prepare(dir, bad, key));
        }
        // Each refused attempt removes its temporary recovery-check folder.
        Assert.Empty(Directory.GetDirectories(Path.GetDirectoryName(dir)!, Path.GetFileName(dir) + ".recovery-check-*"));
    }

    [Fact]
    public void OwnerAlertsCaptureOncePerMaintenanceCycle()
    {
        using var salon = new TestSalon();
        var alerts = salon.Store.OwnerAlerts;
        salon.ConfigureBeds();
        // Bed 1's service time is past its limit, so a lamp alert is due.
        salon.Sql("UPDATE bed_maintenance SET service_seconds=7200,limit_seconds=3600 WHERE bed_number=1");
        alerts.CaptureLampLimits();
        // Capturing twice in the same maintenance cycle adds only one alert.
        alerts.CaptureLampLimits();
        var lamp = Assert.Single(alerts.Pending());
        Assert.Equal(("System", "lamps"), (lamp.Sender, lamp.Kind));
        Assert.Contains("Bed 1 (#1)", lamp.Body);
        // A maintenance reset for bed 1 starts a new cycle, so the next capture adds a second
        // alert.
        salon.Sql("INSERT INTO maintenance_events(bed_number,action,actor,occurred_at,reason,before_seconds,after_seconds,details) VALUES(1,'MaintenanceReset','t','t','',0,0,'')");
        alerts.CaptureLampLimits();
        Assert.Equal(2, alerts.Pending().Count);
        // Ten old unsent rows are added, the first keyed service: and the others note:, on top of
        // the two lamp alerts.
        for (var i = 1; i <= 10; i++)
            salon.Sql("INSERT INTO owner_alert_outbox VALUES($key,$id,'s','b',$at,NULL)", ("$key", (i == 1 ? "service:" : "note:") + i), ("$id", Guid.NewGuid().ToString()), ("$at", $"2000-01-{i:00}"));
        var pending = alerts.Pending();
        // Twelve rows are unsent, but Pending returns ten, oldest first; a service: key reads as
        // kind service and a note: key as kind message.
        Assert.Equal((10, "service", "message"), (pending.Count, pending[0].Kind, pending[1].Kind));
        object? SentAt() => salon.Sql("SELECT sent_at FROM owner_alert_outbox WHERE id=$id", ("$id", pending[0].Id.ToString()));
        // Acknowledging sets sent_at; a second acknowledge leaves that value as it was, and the
        // alert no longer appears in Pending.
        alerts.Acknowledge(pending[0].Id);
        var sent = Assert.IsType<string>(SentAt());
        alerts.Acknowledge(pending[0].Id);
        Assert.Equal(sent, SentAt());
        Assert.DoesNotContain(alerts.Pending(), a => a.Id == pending[0].Id);
    }

    [Fact]
    public void IdentifierSearchReadsTicketNumbers()
    {
        // Text that starts with # after trimming counts as a ticket search. Anything after the #
        // that isn't a number that fits, including -1, a space or an overflow, gives 0. Text
        // without # is not found.
        foreach (var (text, found, number) in new (string, bool, long)[] { ("#42", true, 42), (" #7 ", true, 7), ("#", true, 0), ("#0", true, 0), ("#-1", true, 0),
            ("#abc", true, 0), ("# 5", true, 0), ("#99999999999999999999", true, 0), ("42", false, 0) })
            Assert.Equal((found, number), (IdentifierSearch.Number(text, out var n), n));
    }
}
