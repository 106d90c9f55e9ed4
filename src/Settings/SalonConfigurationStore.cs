/*
 * Stores salon-wide settings in two single-row tables. Wallet limit, force-stop refund and
 * revision live in typed columns, while display and remote-access fields are kept as a JSON copy
 * of the whole record. Read merges both tables. Save validates the input, requires an owner
 * session to change any remote-access field, checks that the referenced media files exist, then
 * updates both tables and writes an event in one transaction guarded by the revision. Media is
 * imported into content-addressed files named by their SHA-256 hash.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Settings;
/// <summary>
/// The positional values map to salon_configuration columns, and the init properties are restored
/// from the JSON payload.
/// </summary>
public sealed record SalonConfiguration(int SharedWalletAccountLimit=2,bool RefundUnusedMinutesAfterForceStop=false,long Revision=1){public string? InformationBackground{get;init;}public string[] InformationSlides{get;init;}=[];public int SlideSeconds{get;init;}=8;public Guid RemoteDataVersion{get;init;}public string RemoteDataAccess{get;init;}="none";public bool RemoteOwnerEnabled{get;init;}public string RemoteOwnerEmail{get;init;}="";}
/// <summary>
/// The session callback may be null, in which case any change to a remote-access field is refused.
/// </summary>
public sealed class SalonConfigurationStore(string connectionString,Func<LocalSession?>? session=null)
{
    /// <summary>
    /// Safe to call on every start, because INSERT OR IGNORE leaves existing rows untouched. The
    /// seed values are limit 2, no refund, revision 1 and an empty display payload.
    /// </summary>
    public static void Ensure(SqliteConnection db){using var c=db.CreateCommand();c.CommandText="""
    CREATE TABLE IF NOT EXISTS salon_configuration(singleton INTEGER PRIMARY KEY CHECK(singleton=1),
        shared_wallet_limit INTEGER NOT NULL CHECK(shared_wallet_limit BETWEEN 2 AND 5),
        force_stop_refund INTEGER NOT NULL CHECK(force_stop_refund IN (0,1)),revision INTEGER NOT NULL);
    INSERT OR IGNORE INTO salon_configuration VALUES(1,2,0,1);
    CREATE TABLE IF NOT EXISTS salon_display_configuration(singleton INTEGER PRIMARY KEY CHECK(singleton=1),payload TEXT NOT NULL);
    INSERT OR IGNORE INTO salon_display_configuration VALUES(1,'{}');
    """;c.ExecuteNonQuery();}
    public SalonConfiguration Read()
    {
        using var db=new SqliteConnection(connectionString);db.Open();
        using var command=db.CreateCommand();
        command.CommandText="SELECT shared_wallet_limit,force_stop_refund,revision FROM salon_configuration WHERE singleton=1";
        using var reader=command.ExecuteReader();
        if(!reader.Read()){throw new ClientException("StorageError");}
        var result=new SalonConfiguration(reader.GetInt32(0),reader.GetBoolean(1),reader.GetInt64(2));
        reader.Close();
        command.CommandText="SELECT payload FROM salon_display_configuration WHERE singleton=1";
        // A JSON null payload falls back to a record with default values.
        var display=JsonSerializer.Deserialize<SalonConfiguration>((string)command.ExecuteScalar()!)??new();
        // Only the display and remote fields are taken from JSON. The column values always win
        // over their copies in the payload.
        return result with { InformationBackground = display.InformationBackground, InformationSlides = display.InformationSlides, SlideSeconds = display.SlideSeconds, RemoteDataVersion = display.RemoteDataVersion, RemoteDataAccess = display.RemoteDataAccess, RemoteOwnerEnabled = display.RemoteOwnerEnabled, RemoteOwnerEmail = display.RemoteOwnerEmail };
    }
    public void Save(SalonConfiguration value,string actor)
    {
        if(value.RemoteDataAccess is not ("none" or "read" or "write")){throw new ClientException("SalonConfigurationInvalid");}
        if(value.InformationSlides is null || value.InformationSlides.Length > 30 || value.SlideSeconds is < 3 or > 60 || value.SharedWalletAccountLimit is < 2 or > 5 || string.IsNullOrWhiteSpace(actor) || actor.Length > 150){throw new ClientException("SalonConfigurationInvalid");}
        if (value.RemoteOwnerEmail is null || value.RemoteOwnerEmail.Length > 254 || (value.RemoteOwnerEmail.Length > 0 && (!System.Net.Mail.MailAddress.TryCreate(value.RemoteOwnerEmail, out var address) || address.Address != value.RemoteOwnerEmail)))
        {
            throw new ClientException("RemoteOwnerEmailInvalid");
        }
        var current = Read();
        if (value.RemoteDataAccess != current.RemoteDataAccess || value.RemoteOwnerEnabled != current.RemoteOwnerEnabled || value.RemoteOwnerEmail != current.RemoteOwnerEmail)
        {
            var actorSession = session?.Invoke();
            if (actorSession is null || !actorSession.IsOwner)
            {
                throw new ClientException("ManagementOnly");
            }
        }
        // Any client-supplied version is ignored. A new Guid is issued only when access, owner
        // email or owner flag changes, and otherwise the current value is kept.
        value = value with { RemoteDataVersion = value.RemoteDataAccess != current.RemoteDataAccess || value.RemoteOwnerEmail != current.RemoteOwnerEmail || value.RemoteOwnerEnabled != current.RemoteOwnerEnabled ? Guid.NewGuid() : current.RemoteDataVersion };
        // MediaPath also rejects malformed ids before the file check runs.
        foreach (var id in value.InformationSlides.Append(value.InformationBackground).Where(id=>id is not null))
            if (!File.Exists(MediaPath(id!))) throw new ClientException("SalonConfigurationInvalid");
        using var db=new SqliteConnection(connectionString);db.Open();using var transaction=db.BeginTransaction();using var command=db.CreateCommand();
        command.Transaction=transaction;
        // The revision condition makes a stale save update no rows. The early throw then leaves
        // the transaction uncommitted, so it rolls back.
        command.CommandText="UPDATE salon_configuration SET shared_wallet_limit=$limit,force_stop_refund=$refund,revision=revision+1 WHERE singleton=1 AND revision=$revision";
        command.Parameters.AddWithValue("$limit",value.SharedWalletAccountLimit);command.Parameters.AddWithValue("$refund",value.RefundUnusedMinutesAfterForceStop);command.Parameters.AddWithValue("$revision",value.Revision);
        if(command.ExecuteNonQuery()!=1){throw new ClientException("SalonConfigurationChanged");}
        command.Parameters.Clear();
        command.CommandText="UPDATE salon_display_configuration SET payload=$payload WHERE singleton=1";
        // The full record, positional fields included, is serialized here.
        command.Parameters.AddWithValue("$payload",JsonSerializer.Serialize(value));command.ExecuteNonQuery();
        command.Parameters.Clear();
        command.CommandText="INSERT INTO events(action,actor,occurred_at) VALUES('SalonConfigurationSaved',$actor,$now)";
        command.Parameters.AddWithValue("$actor",actor);command.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));command.ExecuteNonQuery();transaction.Commit();
    }
    public string MediaPath(string id)
    {
        if(id.Length!=64||id.Any(c=>!char.IsAsciiHexDigit(c))){throw new ClientException("SalonConfigurationInvalid");}
        var builder=new SqliteConnectionStringBuilder(connectionString);
        // The file sits beside the database file. For example, a database at data/salon.db maps id
        // X to data/images/information/x.img, with the id in lowercase.
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(builder.DataSource))!,"images","information",id.ToLowerInvariant()+".img");
    }
    public string ImportMedia(byte[] bytes)
    {
        if(bytes.Length<8||bytes.Length>10*1024*1024){throw new ClientException("SalonConfigurationInvalid");}
        // The id is derived from the content, so importing identical bytes twice yields the same
        // file.
        var id=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
        var path=MediaPath(id);Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a temporary file and then moving it means the final name only appears once
        // the content is complete.
        if(!File.Exists(path)){var tmp=path+".tmp";File.WriteAllBytes(tmp,bytes);File.Move(tmp,path,true);}
        return id;
    }
}
