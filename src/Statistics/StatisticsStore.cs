/*
 * Keeps per-bed usage and maintenance counters in SQLite and reports salon statistics for a date
 * window. Each public method first checks the session through Actor, then opens its own connection
 * and works in one transaction. Configure and Reset treat the revision column as an optimistic
 * concurrency token via Counters and log each change through Audit, which History reads back.
 * RecordSession inserts a session and grows the lifetime and service counters that Read reports.
 */
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts;
using RalvaTec.Local.Licensing;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Statistics;

public sealed class StatisticsStore(string connectionString, Func<LocalSession?> session)
{
    /// <summary>
    /// Can run repeatedly: tables and index are created only if missing, and INSERT OR IGNORE gives
    /// each existing bed a default bed_maintenance row without touching rows already present.
    /// </summary>
    internal static void Ensure(SqliteConnection db)
    {
        using var c = db.CreateCommand(); c.CommandText = """
CREATE TABLE IF NOT EXISTS bed_maintenance(bed_number INTEGER PRIMARY KEY REFERENCES beds(number),revision INTEGER NOT NULL DEFAULT 1,
    lifetime_seconds INTEGER NOT NULL DEFAULT 0 CHECK(lifetime_seconds>=0),service_seconds INTEGER NOT NULL DEFAULT 0 CHECK(service_seconds>=0),
    limit_seconds INTEGER NOT NULL DEFAULT 0 CHECK(limit_seconds>=0),warning_seconds INTEGER NOT NULL DEFAULT 180000 CHECK(warning_seconds>=0),reset_by TEXT,reset_at TEXT);
INSERT OR IGNORE INTO bed_maintenance(bed_number) SELECT number FROM beds;
CREATE TABLE IF NOT EXISTS tanning_sessions(id TEXT PRIMARY KEY,bed_number INTEGER NOT NULL REFERENCES beds(number),
    started INTEGER NOT NULL,ended INTEGER NOT NULL CHECK(ended>started),actor TEXT NOT NULL);
CREATE INDEX IF NOT EXISTS tanning_sessions_bed_time ON tanning_sessions(bed_number,started,ended);
CREATE TABLE IF NOT EXISTS maintenance_events(id INTEGER PRIMARY KEY,bed_number INTEGER NOT NULL REFERENCES beds(number),
    action TEXT NOT NULL,actor TEXT NOT NULL,occurred_at TEXT NOT NULL,reason TEXT NOT NULL,before_seconds INTEGER NOT NULL,after_seconds INTEGER NOT NULL,details TEXT NOT NULL);
PRAGMA user_version=9;
"""; c.ExecuteNonQuery();
    }

    /// <summary>
    /// SQLite turns foreign-key enforcement on per connection, so every connection opened here sets
    /// it.
    /// </summary>
    SqliteConnection Open()
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder(connectionString) { ForeignKeys = true }.ToString());
        db.Open();
        return db;
    }

    /// <summary>
    /// Returns the actor name written on changes; with owner set, a non-owner session gets
    /// ManagementOnly.
    /// </summary>
    string Actor(bool owner)
    {
        new WorkforceStore(connectionString, session, null).CheckSession();
        var active = session()!;
        if (owner && !active.IsOwner) throw new ClientException("ManagementOnly");
        return active.Actor;
    }

    static (long From, long To) Range(DateOnly from, DateOnly to)
    {
        // to may not precede from, the span is capped at 3660 days, and DateOnly.MaxValue is
        // refused because AddDays(1) below would overflow it.
        if (to < from || to.DayNumber - from.DayNumber > 3660 || to == DateOnly.MaxValue) throw new ClientException("StatisticsRangeInvalid");
        // Half-open range in Unix seconds, from local midnight of from up to local midnight after
        // to; from equal to to covers one day, 86400 seconds unless a clock change falls in it.
        return (new DateTimeOffset(from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)).ToUnixTimeSeconds(),
                new DateTimeOffset(to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Local)).ToUnixTimeSeconds());
    }

    /// <summary>
    /// Owner-only; one transaction keeps all four queries reading the same state.
    /// </summary>
    public SalonStatistics Read(DateOnly from, DateOnly to)
    {
        Actor(owner: true); var (start, end) = Range(from, to); using var db = Open(); using var tx = db.BeginTransaction();
        using var c = db.CreateCommand(); c.Transaction = tx;
        // Usage is clipped to the window: a session from 100 to 300 with the window starting at
        // 200 adds 100 seconds. The inner join leaves out beds lacking a bed_maintenance row.
        c.CommandText = """
SELECT b.number,b.name,b.controller_id IS NOT NULL,m.revision,m.lifetime_seconds,m.service_seconds,m.limit_seconds,m.warning_seconds,
    COALESCE((SELECT SUM(MIN(s.ended,$end)-MAX(s.started,$start)) FROM tanning_sessions s WHERE s.bed_number=b.number AND s.started<$end AND s.ended>$start),0),
    (SELECT COUNT(*) FROM tanning_sessions s WHERE s.bed_number=b.number AND s.started<$end AND s.ended>$start),m.reset_by,m.reset_at
FROM beds b JOIN bed_maintenance m ON m.bed_number=b.number ORDER BY b.number;
""";
        c.Parameters.AddWithValue("$start", start); c.Parameters.AddWithValue("$end", end);
        var beds = new List<BedStatistics>();
        using (var r = c.ExecuteReader()) while (r.Read()) beds.Add(new(r.GetInt32(0), r.GetString(1), r.GetBoolean(2), r.GetInt64(3), r.GetInt64(4), r.GetInt64(5), r.GetInt64(6), r.GetInt64(7), r.GetInt64(8), r.GetInt64(9), r.IsDBNull(10) ? null : r.GetString(10), r.IsDBNull(11) ? null : DateTimeOffset.Parse(r.GetString(11), System.Globalization.CultureInfo.InvariantCulture)));
        c.CommandText = "SELECT count(*) FROM customers WHERE is_inactive=0"; var activeCustomers = Convert.ToInt32(c.ExecuteScalar());
        c.CommandText = "SELECT count(*) FROM customers WHERE julianday(created_at)>=julianday($from) AND julianday(created_at)<julianday($to)";
        // julianday compares these ISO 8601 bounds with created_at as instants.
        c.Parameters.AddWithValue("$from", DateTimeOffset.FromUnixTimeSeconds(start).ToString("O")); c.Parameters.AddWithValue("$to", DateTimeOffset.FromUnixTimeSeconds(end).ToString("O"));
        var newCustomers = Convert.ToInt32(c.ExecuteScalar());
        c.CommandText = "SELECT count(*) FROM employees WHERE active=1"; var employees = Convert.ToInt32(c.ExecuteScalar());
        tx.Commit(); return new SalonStatistics(beds, activeCustomers, newCustomers, employees);
    }

    /// <summary>
    /// Sets limit and warning thresholds and can add already-used seconds to both the lifetime and
    /// service counters.
    /// </summary>
    public void Configure(int bed, long revision, long limitSeconds, long warningSeconds, long addExistingSeconds, string reason)
    {
        var actor = Actor(true); reason = reason.Trim();
        // 3,600,000,000 seconds matches the most Hours returns; a warning above a nonzero limit is
        // refused, and adding seconds needs a non-empty reason, which may never exceed 500
        // characters.
        if (limitSeconds is < 0 or > 3600000000 || warningSeconds is < 0 or > 3600000000 || limitSeconds>0 && warningSeconds>limitSeconds
            || addExistingSeconds is < 0 or > 3600000000 || reason.Length>500 || addExistingSeconds>0 && reason.Length==0) throw new ClientException("MaintenanceInvalid");
        // Counters throws StatisticsChanged if the caller's revision is stale, so an outdated form
        // cannot overwrite newer settings.
        using var db=Open(); using var tx=db.BeginTransaction(); var before=Counters(db,tx,bed,revision); using var c=db.CreateCommand(); c.Transaction=tx;
        c.CommandText="UPDATE bed_maintenance SET revision=revision+1,limit_seconds=$limit,warning_seconds=$warning,lifetime_seconds=lifetime_seconds+$add,service_seconds=service_seconds+$add WHERE bed_number=$bed";
        c.Parameters.AddWithValue("$bed",bed);c.Parameters.AddWithValue("$limit",limitSeconds);c.Parameters.AddWithValue("$warning",warningSeconds);c.Parameters.AddWithValue("$add",addExistingSeconds);c.ExecuteNonQuery();
        // Old and new thresholds go into the JSON details that History reads back.
        Audit(db,tx,bed,"MaintenanceConfigured",actor,reason,before.Service,before.Service+addExistingSeconds,new{PreviousLimitSeconds=before.LimitSeconds,PreviousWarningSeconds=before.WarningSeconds,LimitSeconds=limitSeconds,WarningSeconds=warningSeconds,AddedExistingSeconds=addExistingSeconds});
        // Receives the open transaction and runs after the new thresholds are written.
        OwnerAlertStore.CaptureLampLimits(db, tx);
        tx.Commit();
    }

    /// <summary>
    /// Zeroes the service counter, keeping lifetime, once the bed's exact name is given as
    /// confirmation.
    /// </summary>
    public void Reset(int bed, long revision, string confirmation, string reason)
    {
        var actor=Actor(true); reason=reason.Trim(); if(reason.Length is < 1 or >500) throw new ClientException("MaintenanceReasonRequired");
        using var db=Open(); using var tx=db.BeginTransaction(); var before=Counters(db,tx,bed,revision); using var c=db.CreateCommand(); c.Transaction=tx;
        c.CommandText="SELECT name FROM beds WHERE number=$bed";c.Parameters.AddWithValue("$bed",bed);
        // Only the confirmation is trimmed; the ordinal compare is case-sensitive.
        if(!string.Equals(confirmation.Trim(),c.ExecuteScalar() as string,StringComparison.Ordinal))throw new ClientException("MaintenanceConfirmation");
        // reset_at is UTC ISO 8601 text; RecordSession parses it with strftime to count only
        // service time after the reset.
        c.CommandText="UPDATE bed_maintenance SET revision=revision+1,service_seconds=0,reset_by=$actor,reset_at=$now WHERE bed_number=$bed";
        c.Parameters.AddWithValue("$actor",actor);c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));c.ExecuteNonQuery();
        Audit(db,tx,bed,"MaintenanceReset",actor,reason,before.Service,0,new{before.Lifetime});tx.Commit();
    }

    /// <summary>
    /// Open to any logged-in actor; returns true when inserted and false when the same session is
    /// already stored.
    /// </summary>
    public bool RecordSession(Guid id, int bed, DateTimeOffset started, DateTimeOffset ended, Guid? customerId = null)
    {
        var actor=Actor(false); var start=started.ToUnixTimeSeconds(); var end=ended.ToUnixTimeSeconds();
        // Needs a non-empty id, a positive length of at most 24 hours, and an end no later than
        // one minute from now.
        if(id==Guid.Empty || start>=end || end-start>86400 || ended>DateTimeOffset.UtcNow.AddMinutes(1))throw new ClientException("StatisticsSessionInvalid");
        using var db=Open(); using var tx=db.BeginTransaction(); using var c=db.CreateCommand(); c.Transaction=tx;
        c.CommandText="SELECT bed_number,started,ended,customer_id FROM tanning_sessions WHERE id=$id"; c.Parameters.AddWithValue("$id",id.ToString());
        // A repeated id counts as a retry only when bed, whole-second times and customer all
        // match; anything else is rejected.
        using(var r=c.ExecuteReader()) if(r.Read()){
            if(r.GetInt32(0)==bed&&r.GetInt64(1)==start&&r.GetInt64(2)==end&&(r.IsDBNull(3)?null:r.GetString(3))==customerId?.ToString())return false; // retry after lost ACK
            throw new ClientException("StatisticsSessionInvalid");
        }
        c.Parameters.AddWithValue("$bed",bed);c.Parameters.AddWithValue("$start",start);c.Parameters.AddWithValue("$end",end);
        // The bed must exist and have a controller.
        c.CommandText="SELECT count(*) FROM beds WHERE number=$bed AND controller_id IS NOT NULL";if((long)c.ExecuteScalar()!=1)throw new ClientException("StatisticsSessionInvalid");
        // Half-open overlap test: a session starting exactly when the last one on that bed ended
        // is accepted.
        c.CommandText="SELECT count(*) FROM tanning_sessions WHERE bed_number=$bed AND started<$end AND ended>$start";if((long)c.ExecuteScalar()!=0)throw new ClientException("StatisticsSessionInvalid");
        if(customerId!=null){c.CommandText="SELECT count(*) FROM customers WHERE id=$customer AND is_inactive=0";c.Parameters.AddWithValue("$customer",customerId.Value.ToString());if((long)c.ExecuteScalar()!=1)throw new ClientException("StatisticsSessionInvalid");}
        else c.Parameters.AddWithValue("$customer",DBNull.Value);
        // Lifetime gains the full duration, service only the part after reset_at, with no reset
        // counting the whole session: a session from 1000 to 1600 with a reset at 1300 adds 300,
        // and a reset at 2000 gives MAX(0,-400), adding nothing.
        c.CommandText="INSERT INTO tanning_sessions(id,bed_number,started,ended,actor,customer_id,bed_name) VALUES($id,$bed,$start,$end,$actor,$customer,(SELECT name FROM beds WHERE number=$bed)); UPDATE bed_maintenance SET revision=revision+1,lifetime_seconds=lifetime_seconds+$duration,service_seconds=service_seconds+MAX(0,$end-MAX($start,COALESCE(CAST(strftime('%s',reset_at) AS INTEGER),$start))) WHERE bed_number=$bed";
        c.Parameters.AddWithValue("$actor",actor);c.Parameters.AddWithValue("$duration",end-start);c.ExecuteNonQuery();
        OwnerAlertStore.CaptureLampLimits(db, tx);
        tx.Commit();return true;
    }

    /// <summary>
    /// Owner-only; returns the 50 newest events, newest first.
    /// </summary>
    public IReadOnlyList<MaintenanceEvent> History(int bed)
    {
        Actor(true);using var db=Open();using var c=db.CreateCommand();
        c.CommandText="SELECT action,actor,occurred_at,reason,before_seconds,after_seconds,details FROM maintenance_events WHERE bed_number=$bed ORDER BY id DESC LIMIT 50";c.Parameters.AddWithValue("$bed",bed);
        using var r=c.ExecuteReader();var rows=new List<MaintenanceEvent>();
        // Limit and warning come from the details JSON when present; Reset events store only
        // Lifetime, so both are null for them.
        while(r.Read()){using var details=System.Text.Json.JsonDocument.Parse(r.GetString(6));rows.Add(new(r.GetString(0),r.GetString(1),DateTimeOffset.Parse(r.GetString(2),System.Globalization.CultureInfo.InvariantCulture),r.GetString(3),r.GetInt64(4),r.GetInt64(5),details.RootElement.TryGetProperty("LimitSeconds",out var l)?l.GetInt64():null,details.RootElement.TryGetProperty("WarningSeconds",out var w)?w.GetInt64():null));}
        return rows;
    }

    /// <summary>
    /// A missing row or a revision other than the caller's throws StatisticsChanged; otherwise the
    /// current counters are returned.
    /// </summary>
    static (long Lifetime,long Service,long LimitSeconds,long WarningSeconds) Counters(SqliteConnection db,SqliteTransaction tx,int bed,long revision)
    {
        using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="SELECT revision,lifetime_seconds,service_seconds,limit_seconds,warning_seconds FROM bed_maintenance WHERE bed_number=$bed";c.Parameters.AddWithValue("$bed",bed);
        using var r=c.ExecuteReader();if(!r.Read()||r.GetInt64(0)!=revision)throw new ClientException("StatisticsChanged");return(r.GetInt64(1),r.GetInt64(2),r.GetInt64(3),r.GetInt64(4));
    }
    /// <summary>
    /// Writes into the caller's transaction; details are serialized with the anonymous type's
    /// property names.
    /// </summary>
    static void Audit(SqliteConnection db,SqliteTransaction tx,int bed,string action,string actor,string reason,long before,long after,object details)
    {using var c=db.CreateCommand();c.Transaction=tx;c.CommandText="INSERT INTO maintenance_events(bed_number,action,actor,occurred_at,reason,before_seconds,after_seconds,details) VALUES($bed,$action,$actor,$now,$reason,$before,$after,$details)";
     c.Parameters.AddWithValue("$bed",bed);c.Parameters.AddWithValue("$action",action);c.Parameters.AddWithValue("$actor",actor);c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));c.Parameters.AddWithValue("$reason",reason);c.Parameters.AddWithValue("$before",before);c.Parameters.AddWithValue("$after",after);c.Parameters.AddWithValue("$details",System.Text.Json.JsonSerializer.Serialize(details));c.ExecuteNonQuery();}
    /// <summary>
    /// Converts hours to whole seconds, rejecting null, negatives, over 1,000,000 hours, or
    /// fractions of a second: 1.5 gives 5400, while 0.0001 gives 0.36 and is refused.
    /// </summary>
    public static long Hours(decimal? value)=>value is null or < 0 or > 1_000_000 || value.Value*3600m!=decimal.Truncate(value.Value*3600m)?throw new ClientException("MaintenanceInvalid"):(long)(value.Value*3600m);
}
