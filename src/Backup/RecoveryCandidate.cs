/*
 * Holds a verified restore in its work directory and turns it into a scheduled restore.
 * AuthenticateOwner must succeed against the restored owner account before Schedule will run.
 * Schedule writes the key, backup settings and markers into the data, edits the database, hashes
 * it, moves the data beside the target and publishes the plan file. Dispose zeroes the key and
 * deletes the work root, which after Schedule no longer contains the moved data.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RalvaTec.Local.Backup;

public sealed class RecoveryCandidate:IDisposable
{
    /// <summary>
    /// Reset at the start of every AuthenticateOwner call, so a failed retry revokes an earlier
    /// success.
    /// </summary>
    bool authenticated;

    internal string Root{get;}
    internal string Data=>Path.Combine(Root,"data");
    internal byte[] Key{get;}

    public RecoveryPreview Preview{get;}

    internal RecoveryCandidate(string root,byte[] key,RecoveryPreview preview)
    {
        Root=root;
        Key=key;
        Preview=preview;
    }

    public bool AuthenticateOwner(string username,string password)
    {
        authenticated=false;
        if(password.Length is<1 or>128)
            return false;

        using var connection=BackupRecovery.OpenReadOnly(Path.Combine(Data,"salon.db"));
        using var command=connection.CreateCommand();
        command.CommandText="SELECT normalized_username,password_salt,password_hash,iterations FROM accounts WHERE id=1";
        using var reader=command.ExecuteReader();
        if(!reader.Read())
            return false;

        var iterations=reader.GetInt32(3);
        // Iteration counts outside 100000 to 1000000 are refused before PBKDF2 runs, which bounds
        // the work one attempt can cause.
        if(iterations is<100000 or>1000000)
            return false;

        // The username is trimmed and upper-cased, so " alice " matches a stored "ALICE". The
        // 32-byte PBKDF2-SHA256 result is then compared in fixed time with the stored hash.
        authenticated=string.Equals(
            username.Trim().ToUpperInvariant(),
            reader.GetString(0),
            StringComparison.Ordinal)
            && CryptographicOperations.FixedTimeEquals(
                (byte[])reader[2],
                Rfc2898DeriveBytes.Pbkdf2(
                    password,
                    (byte[])reader[1],
                    iterations,
                    HashAlgorithmName.SHA256,
                    32));
        return authenticated;
    }

    Workforce.LocalSession Session()=>new(null,Preview.OwnerName,true,0,false,false);

    public void Schedule(
        string targetDirectory,
        BackupSettings? settings=null,
        string? continuationFolder=null,
        bool cloud=false)
    {
        if(!authenticated)
            throw new Storage.ClientException("InvalidCredentials");

        // The full path makes PendingPath here match the path ApplyPending computes.
        var safeTarget=Path.GetFullPath(targetDirectory);
        settings??=new();
        if(File.Exists(BackupRecovery.PendingPath(safeTarget)))
            throw new Storage.ClientException("RecoveryAlreadyPending");

        // A continuation folder is registered through a BackupStore and set as the Drive or Usb
        // target, depending on cloud, with backups enabled.
        if(continuationFolder!=null)
        {
            var store=new BackupStore(
                "",
                safeTarget,
                Session);
            var target=store.RegisterTarget(continuationFolder);
            settings=cloud
                ?settings with{Drive=target,Enabled=true}
                :settings with{Usb=target,Enabled=true};
        }
        settings=settings with{RecoveryKeyExported=true};

        File.WriteAllBytes(Path.Combine(Data,"backup-recovery.key"),Key);
        File.WriteAllText(
            Path.Combine(Data,"backup-settings.json"),
            JsonSerializer.Serialize(settings));
        File.WriteAllText(
            Path.Combine(Data,"recovery-needs-online"),
            Preview.InstallationId.ToString());

        // File.Copy does not overwrite, and the archive rules admit no monitors.json into the
        // data, so the target's profile lands in a free slot.
        var monitorProfile=Path.Combine(safeTarget,"monitors.json");
        if(File.Exists(monitorProfile))
            File.Copy(monitorProfile,Path.Combine(Data,"monitors.json"));


        var builder=new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource=Path.Combine(Data,"salon.db"),
            Pooling=false
        };
        using(var connection=new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString()))
        {

            connection.Open();
            using var command=connection.CreateCommand();
            // Unfinished USB commands become Interrupted, pending cancellations go to
            // RecoveryReview, and the scheduling is logged as an event.
            command.CommandText=
@"UPDATE usb_session_commands SET state='Interrupted',error='RecoveredFromBackup' WHERE state NOT IN('Completed','Rejected');
UPDATE usb_preparation_cancellations SET state='RecoveryReview';
UPDATE usb_manual_commands SET state='Interrupted' WHERE state IN('Reserved','Sending');
INSERT INTO events(action,actor,occurred_at) VALUES('BackupRecoveryScheduled',$actor,$now);";
            command.Parameters.AddWithValue("$actor",Preview.OwnerName);
            command.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
            command.ExecuteNonQuery();
        }

        // Only top-level files are restricted, because EnumerateFiles does not descend into
        // images.
        if(!OperatingSystem.IsWindows())
            foreach(var item in Directory.EnumerateFiles(Data))
                File.SetUnixFileMode(
                    item,
                    UnixFileMode.UserRead|UnixFileMode.UserWrite);

        // These names carry the prefixes ApplyPending and CancelPending require.
        var restoredData=safeTarget+".restore-data-"+Guid.NewGuid().ToString("N");
        var before=safeTarget+".before-restore-"
            +DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")
            +"-"+Guid.NewGuid().ToString("N");
        string databaseHash;
        // The hash is taken after every database edit, so ApplyPending compares against the final
        // file.
        using(var stream=File.OpenRead(Path.Combine(Data,"salon.db")))
            databaseHash=Convert.ToHexString(SHA256.HashData(stream));
        Directory.Move(Data,restoredData);
        try
        {
            var pending=BackupRecovery.PendingPath(safeTarget);
            var staged=pending+".tmp";
            // Writing to a temporary file and then moving without overwrite makes the plan appear
            // whole. A plan that appeared in the meantime makes the move throw, and the data is
            // moved back.
            File.WriteAllText(
                staged,
                JsonSerializer.Serialize(new RecoveryPlan(
                    restoredData,
                    before,
                    databaseHash)));
            File.Move(staged,pending,overwrite:false);
        }
        catch
        {
            Directory.Move(restoredData,Data);
            throw;
        }
    }

    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(Key);
        if(Directory.Exists(Root))
            Directory.Delete(Root,true);
    }
}

public sealed record RecoveryPreview(
    string Salon,
    Guid InstallationId,
    Guid LicenseId,
    DateTimeOffset Created,
    string OwnerName);

/// <summary>
/// Staged is the directory to move in, Safety is where the current data goes, and DatabaseHash is
/// the uppercase hex SHA-256 of the staged salon.db.
/// </summary>
public sealed record RecoveryPlan(
    string Staged,
    string Safety,
    string DatabaseHash);
