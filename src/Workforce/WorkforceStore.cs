/*
 * Stores attendance entries in SQLite and handles starting and ending a worked period. Minutes
 * count from midnight, dates are stored as yyyy-MM-dd text, and timestamps are round-trip "O"
 * strings. To start an entry, the code checks the time and reason, picks the worker from the
 * current session, and may take the kind from the clock plan. It then looks up the planned
 * booking, checks leave and overlaps, inserts a Pending row and writes an audit event. To end an
 * entry, the code reloads the row, checks its revision, and approves it with the real end. Each
 * public call does all its reads and writes in one transaction that it commits at the end.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore
{
    /// <summary>
    /// The column order here must match the positional indexes 0 to 22 in ReadAttendance; inserting
    /// or moving a column shifts every read after it.
    /// </summary>
    const string AttendanceColumns="id,revision,employee_id,employee_name,date,starts,ends,replaces_id,replaces_name,shift,planned_starts,planned_ends,reason,status,decision_reason,created_by,created_at,decided_by,decided_at,attendance_kind,clock_started_at,clock_ended_at,calendar_source";
    /// <summary>
    /// The r and e prefixes mean any query using this list must alias the request table as r and
    /// join employees as e.
    /// </summary>
    const string RequestColumns="r.id,r.creator_id,r.creator_name,r.employee_id,e.name,r.date,r.intent,r.basis,r.state,r.revision";
    readonly TimeProvider workClock;string dataDirectory=null!;string connectionString=null!;Func<LocalSession?> sessionProvider=null!;

    /// <summary>
    /// This migration first writes a completion event for every Pending row that already has an
    /// end, then approves those rows. The INSERT must run before the UPDATE, because the UPDATE
    /// removes the Pending status that the INSERT selects on. Both statements run in one
    /// transaction, so either both apply or neither does.
    /// </summary>
    internal static void EnsureAutomaticCompletion(SqliteConnection db)
    {
        using var tx=db.BeginTransaction();
        using var c=db.CreateCommand();
        c.Transaction=tx;
        c.CommandText="""
INSERT INTO workforce_events(entity_id,action,actor,occurred_at,before_payload,after_payload)
SELECT id,'AttendanceCompletedAutomatically','System',$now,'{"Status":"Pending"}','{"Status":"Approved"}' FROM attendance_entries WHERE status='Pending' AND ends IS NOT NULL;
UPDATE attendance_entries SET status='Approved',decided_by='System',decided_at=$now,decision_reason='',revision=revision+1 WHERE status='Pending' AND ends IS NOT NULL;
PRAGMA user_version=20;
""";
        // The same UTC value is used for the event time and the decision time, so the two records
        // agree.
        c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
        c.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// The CHECK clauses allow starts from 0 to 1439 and ends above starts up to 1440. A null ends
    /// marks an entry that is still open, and every new row begins as Pending with revision 1.
    /// </summary>
    internal static void EnsureAttendance(SqliteConnection db)
    {
        using var c=db.CreateCommand();
        c.CommandText="""
CREATE TABLE IF NOT EXISTS attendance_entries (
    id TEXT PRIMARY KEY, revision INTEGER NOT NULL DEFAULT 1, employee_id TEXT NOT NULL REFERENCES employees(id),
    employee_name TEXT NOT NULL, date TEXT NOT NULL, starts INTEGER NOT NULL CHECK(starts>=0 AND starts<1440),
    ends INTEGER CHECK(ends>starts AND ends<=1440), replaces_id TEXT REFERENCES employees(id), replaces_name TEXT NOT NULL DEFAULT '',
    shift INTEGER, planned_starts INTEGER, planned_ends INTEGER, reason TEXT NOT NULL,
    status TEXT NOT NULL DEFAULT 'Pending' CHECK(status IN('Pending','Approved','Rejected','Cancelled')),
    decision_reason TEXT NOT NULL DEFAULT '', created_by TEXT NOT NULL, created_at TEXT NOT NULL, decided_by TEXT, decided_at TEXT);
CREATE INDEX IF NOT EXISTS attendance_employee_date ON attendance_entries(employee_id,date,starts);
CREATE INDEX IF NOT EXISTS attendance_replaces_date ON attendance_entries(replaces_id,date,starts);
PRAGMA user_version=16;
""";
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Each column is read by its position in AttendanceColumns, and nullable columns become null
    /// through IsDBNull. The last argument is true only when calendar_source has a value.
    /// </summary>
    static AttendanceEntry ReadAttendance(SqliteDataReader r)=>new(
        Guid.Parse(r.GetString(0)),r.GetInt64(1),Guid.Parse(r.GetString(2)),r.GetString(3),
        DateOnly.ParseExact(r.GetString(4),"yyyy-MM-dd",CultureInfo.InvariantCulture),r.GetInt32(5),
        r.IsDBNull(6)?null:r.GetInt32(6),r.IsDBNull(7)?null:Guid.Parse(r.GetString(7)),r.GetString(8),
        r.IsDBNull(9)?null:r.GetInt32(9),r.IsDBNull(10)?null:r.GetInt32(10),r.IsDBNull(11)?null:r.GetInt32(11),
        r.GetString(12),r.GetString(13),r.GetString(14),r.GetString(15),
        DateTimeOffset.Parse(r.GetString(16),CultureInfo.InvariantCulture),r.IsDBNull(17)?null:r.GetString(17),
        r.IsDBNull(18)?null:DateTimeOffset.Parse(r.GetString(18),CultureInfo.InvariantCulture),r.GetString(19),
        r.IsDBNull(20)?null:DateTimeOffset.Parse(r.GetString(20),CultureInfo.InvariantCulture),
        r.IsDBNull(21)?null:DateTimeOffset.Parse(r.GetString(21),CultureInfo.InvariantCulture),!r.IsDBNull(22));

    /// <summary>
    /// Reads the row inside the caller's transaction, so it sees that transaction's own writes. An
    /// unknown id is reported as WorkforceChanged, the same error a stale revision gets.
    /// </summary>
    static AttendanceEntry Attendance(SqliteConnection db,SqliteTransaction tx,Guid id)
    {
        using var c=db.CreateCommand();c.Transaction=tx;
        c.CommandText=$"SELECT {AttendanceColumns} FROM attendance_entries WHERE id=$id";c.Parameters.AddWithValue("$id",id.ToString());
        using var r=c.ExecuteReader();if(!r.Read())throw new ClientException("WorkforceChanged");return ReadAttendance(r);
    }

    /// <summary>
    /// Uses the machine's local clock, not workClock. A minute at or before the current minute is
    /// accepted today; for example, at 09:30 the limit is 570, so 571 is rejected. Only end minutes
    /// may be 1440.
    /// </summary>
    static void ValidateActualDate(DateOnly date,int minute,bool end=false)
    {
        var today=DateOnly.FromDateTime(DateTime.Now);
        if(date.Year<1900||date>today||minute<0||minute>(end?1440:1439)||(date==today&&minute>(int)DateTime.Now.TimeOfDay.TotalMinutes))throw new ClientException("AttendanceTimeInvalid");
    }

    static void CheckActualOverlap(SqliteConnection db,SqliteTransaction tx,Guid employee,Guid? replaces,DateOnly date,int start,int end,Guid exclude)
    {
        using var c=db.CreateCommand();c.Transaction=tx;
        // Entries overlap when start is before the other end and end is after the other start. An
        // open end counts as 1440. The check covers the worker's own entries, entries where
        // someone covers them, and, if a replaced person is given, that person's entries that the
        // calendar did not make (the sync cuts those around the cover) and covers of them.
        // An empty $replaces turns that last branch off.
        c.CommandText="""
SELECT count(*) FROM attendance_entries WHERE id<>$id AND date=$date AND status IN('Pending','Approved')
  AND starts<$end AND coalesce(ends,1440)>$start
  AND (employee_id=$employee OR (replaces_id=$employee AND attendance_kind='Cover')
    OR ($replaces<>'' AND ((employee_id=$replaces AND calendar_source IS NULL) OR (replaces_id=$replaces AND attendance_kind='Cover'))));
""";
        // $id excludes the entry being checked, so ending an open entry does not collide with its
        // own row.
        c.Parameters.AddWithValue("$id",exclude.ToString());c.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
        c.Parameters.AddWithValue("$employee",employee.ToString());c.Parameters.AddWithValue("$replaces",replaces?.ToString()??"");
        c.Parameters.AddWithValue("$start",start);c.Parameters.AddWithValue("$end",end);
        if((long)c.ExecuteScalar()!>0)throw new ClientException("AttendanceOverlap");
    }

    /// <summary>
    /// Passes no kind and no clock start, so the kind is taken from whether a replaced person is
    /// given.
    /// </summary>
    public Guid StartAttendance(DateOnly date,int starts,string reason,Guid? replaces=null,Guid? employee=null,Guid? operationId=null)
        =>StartAttendanceCore(date,starts,reason,replaces,employee,operationId,null,null);
    Guid StartAttendanceCore(DateOnly date,int starts,string reason,Guid? replaces,Guid? employee,Guid? operationId,string? kind,DateTimeOffset? clockStart)
    {
        // The reason is trimmed before the length check, so surrounding whitespace neither counts
        // toward 500 nor satisfies the reason requirement later.
        ValidateActualDate(date,starts);reason=reason.Trim();
        if(reason.Length>500||reason.Any(char.IsControl))throw new ClientException("AttendanceReasonRequired");
        using var db=Open();using var tx=db.BeginTransaction();
        var actor=Current(db,tx);
        // An owner works for the given employee. With no employee given, a clock start falls back
        // to the owner's own employee id, and anything else fails. A non-owner is always their own
        // employee.
        var worker=actor.IsOwner?employee??(clockStart is null?null:actor.EmployeeId)??throw new ClientException("EmployeeInvalid"):actor.EmployeeId!.Value;
        if(!actor.IsOwner&&employee is not null&&employee!=worker)throw new ClientException("ManagementOnly");
        if(clockStart is not null)
        {
            var plan=ClockPlan(db,tx,date,starts,worker);
            // When the clock plan finds the worker booked now, the start is stored as Regular, and a
            // kind chosen by the caller is rejected as stale.
            if(plan.ScheduledNow)
            {
                if(kind is not null)throw new ClientException("WorkforceChanged");kind="Regular";
            }
            else
            {
                // When the worker is not scheduled now, the caller must pick a kind. Cover needs a
                // replaced person from the plan, and Overtime drops any replaced person. The
                // chosen kind also becomes the reason.
                if(kind is not ("Cover" or "Support" or "Overtime"))throw new ClientException("WorkStartChoiceRequired");
                if(kind=="Cover")_=plan.ReplacesId??throw new ClientException("WorkCoverUnavailable");
                replaces=kind=="Overtime"?null:plan.ReplacesId;reason=kind;
            }
        }
        kind??=replaces is null?"Regular":"Cover";
        if(kind is not("Regular"or"Cover"or"Support"or"Overtime"))throw new ClientException("WorkforceChanged");
        // Checked after the kind is settled, because the clock plan may have replaced the caller's
        // value.
        if(replaces==worker)throw new ClientException("AttendanceReplacementInvalid");
        using var resolve=db.CreateCommand();resolve.Transaction=tx;
        resolve.Parameters.AddWithValue("$employee",worker.ToString());resolve.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
        resolve.CommandText="SELECT name FROM employees WHERE id=$employee AND active=1";
        var name=resolve.ExecuteScalar() as string??throw new ClientException("EmployeeInvalid");
        // A supplied operation id makes retries idempotent. Resending the same start returns the
        // existing id, while the same id with different details fails as WorkforceChanged.
        var id=operationId??Guid.NewGuid();if(id==Guid.Empty)throw new ClientException("WorkforceChanged");
        resolve.Parameters.AddWithValue("$id",id.ToString());
        resolve.CommandText="SELECT count(*) FROM attendance_entries WHERE id=$id";
        if((long)resolve.ExecuteScalar()!>0)
        {
            var existing=Attendance(db,tx,id);
            if(existing.EmployeeId!=worker||existing.Date!=date||existing.Starts!=starts||existing.ReplacesId!=replaces||existing.Reason!=reason||existing.Kind!=kind)
                throw new ClientException("WorkforceChanged");
            return id;
        }
        // Each employee may have only one open Pending entry at a time.
        resolve.CommandText="SELECT count(*) FROM attendance_entries WHERE employee_id=$employee AND ends IS NULL AND status='Pending'";
        if((long)resolve.ExecuteScalar()!>0)throw new ClientException("AttendanceAlreadyStarted");
        // The comparison is done on text, which works because yyyy-MM-dd sorts in date order.
        resolve.CommandText="SELECT count(*) FROM employee_leave WHERE employee_id=$employee AND starts<=$date AND ends>=$date AND status='Approved'";
        if((long)resolve.ExecuteScalar()!>0)throw new ClientException("ScheduleLeaveConflict");
        // Support or overtime without a replaced person has no planned booking, so Guid.Empty
        // matches no booking row and leaves shift null. Otherwise the booking looked up belongs to
        // the replaced person when there is one, and to the worker when there isn't; of several,
        // one still running at the start minute comes first.
        var planned=kind is "Support" or "Overtime"&&replaces is null?Guid.Empty:replaces??worker;
        resolve.Parameters.AddWithValue("$planned",planned.ToString());resolve.Parameters.AddWithValue("$minute",starts);
        // ORDER BY b.ends<=$minute puts bookings not yet finished (0) before finished ones (1).
        // For bookings 360–600 and 720–1080 at minute 700, the 720 booking wins.
        resolve.CommandText="SELECT b.shift,e.name FROM work_bookings b JOIN employees e ON e.id=b.employee_id WHERE b.date=$date AND b.employee_id=$planned ORDER BY b.ends<=$minute,b.starts";
        int? shift=null;var replacedName="";
        using(var r=resolve.ExecuteReader()) if(r.Read()){shift=r.GetInt32(0);replacedName=r.GetString(1);}
        // A replacement needs a booking for the replaced person on that date.
        if(replaces is not null&&shift is null)throw new ClientException("AttendanceReplacementInvalid");
        var planning=Day(db,tx,date).Shifts.SingleOrDefault(s=>s.Number==shift);
        // A reason is required for a cover, and for any entry that matches no planned shift.
        if(replaces is not null||planning is null)
        {
            if(reason.Length==0)throw new ClientException("AttendanceReasonRequired");
        }
        if(planning is null)shift=null;
        // A cover must start inside the planned shift: at or after its start and before its end.
        if(replaces is not null&&(planning is null||starts>=planning.Ends||starts<planning.Starts))throw new ClientException("AttendanceReplacementInvalid");
        // An open entry is treated as running until 1440, so it blocks the rest of the day. The
        // replaced person's entries are checked only for Cover.
        CheckActualOverlap(db,tx,worker,kind=="Cover"?replaces:null,date,starts,1440,id);
        resolve.Parameters.AddWithValue("$name",name);
        resolve.Parameters.AddWithValue("$starts",starts);
        resolve.Parameters.AddWithValue("$replaces",replaces?.ToString()??(object)DBNull.Value);
        resolve.Parameters.AddWithValue("$replacesName",replaces is null?"":replacedName);
        resolve.Parameters.AddWithValue("$shift",shift??(object)DBNull.Value);
        resolve.Parameters.AddWithValue("$plannedStart",planning?.Starts??(object)DBNull.Value);
        resolve.Parameters.AddWithValue("$plannedEnd",planning?.Ends??(object)DBNull.Value);
        resolve.Parameters.AddWithValue("$reason",reason);resolve.Parameters.AddWithValue("$actor",actor.Actor);
        resolve.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));
        resolve.Parameters.AddWithValue("$kind",kind);
        resolve.Parameters.AddWithValue("$clockStart",clockStart?.ToString("O")??(object)DBNull.Value);
        // ends, status and revision are left out, so the row starts open, Pending and at revision
        // 1.
        resolve.CommandText="INSERT INTO attendance_entries(id,employee_id,employee_name,date,starts,replaces_id,replaces_name,shift,planned_starts,planned_ends,reason,created_by,created_at,attendance_kind,clock_started_at) VALUES($id,$employee,$name,$date,$starts,$replaces,$replacesName,$shift,$plannedStart,$plannedEnd,$reason,$actor,$now,$kind,$clockStart)";
        resolve.ExecuteNonQuery();
        Audit(db,tx,id.ToString(),"AttendanceStarted",actor.Actor,null,JsonSerializer.Serialize(new{Employee=worker,Date=date,Starts=starts,ReplacesId=replaces,Reason=reason,Shift=shift,Planning=planning,Kind=kind,ClockStart=clockStart}));
        tx.Commit();return id;
    }
    /// <summary>
    /// Uses the caller's revision for optimistic concurrency: a revision that no longer matches the
    /// row fails as WorkforceChanged.
    /// </summary>
    public void EndAttendance(Guid id,long revision,int ends,string reason="")
    {
        using var db=Open();using var tx=db.BeginTransaction();var actor=Current(db,tx);
        var entry=Attendance(db,tx,id);
        if(!actor.IsOwner&&entry.EmployeeId!=actor.EmployeeId)throw new ClientException("ManagementOnly");
        if(entry.Revision!=revision||entry.Ends is not null||entry.Status!="Pending")throw new ClientException("WorkforceChanged");
        ValidateActualDate(entry.Date,ends,true);
        if(ends<=entry.Starts)throw new ClientException("AttendanceTimeInvalid");
        // Because && binds tighter than ||, only owners must give a non-blank reason, while anyone
        // is refused a trimmed reason over 500 characters.
        if(actor.IsOwner&&string.IsNullOrWhiteSpace(reason)||reason.Trim().Length>500)throw new ClientException("AttendanceReasonRequired");
        // The overlap check is repeated with the real end, which can clear entries that the
        // open-ended check at start had counted.
        CheckActualOverlap(db,tx,entry.EmployeeId,entry.Kind=="Cover"?entry.ReplacesId:null,entry.Date,entry.Starts,ends,id);
        DateTimeOffset? clockEnd=null;
        if(entry.ClockStartedAt is not null)
        {
            try
            {
                // Builds midnight plus the end minutes in workClock's zone and converts it to UTC;
                // an end of 1440 becomes the next midnight. A local time that the zone cannot
                // convert raises ArgumentException, which is reported as AttendanceTimeInvalid.
                clockEnd=new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(entry.Date.ToDateTime(TimeOnly.MinValue).AddMinutes(ends),workClock.LocalTimeZone));
            }
            catch(ArgumentException){throw new ClientException("AttendanceTimeInvalid");}
            if(clockEnd<entry.ClockStartedAt)throw new ClientException("AttendanceTimeInvalid");
        }
        using var resolve=db.CreateCommand();resolve.Transaction=tx;
        resolve.Parameters.AddWithValue("$id",id.ToString());resolve.Parameters.AddWithValue("$ends",ends);
        resolve.Parameters.AddWithValue("$clockEnd",clockEnd?.ToString("O")??(object)DBNull.Value);
        resolve.Parameters.AddWithValue("$completionActor",actor.Actor);
        resolve.Parameters.AddWithValue("$completionTime",DateTimeOffset.UtcNow.ToString("O"));
        // Ending an entry approves it at once, with the acting user recorded as the decider. The
        // revision bump makes any other caller holding the old revision fail.
        resolve.CommandText="UPDATE attendance_entries SET ends=$ends,clock_ended_at=$clockEnd,status='Approved',decided_by=$completionActor,decided_at=$completionTime,decision_reason='',revision=revision+1 WHERE id=$id";
        resolve.ExecuteNonQuery();
        // The end reason is kept only in the audit payload; the row's decision_reason is cleared.
        Audit(db,tx,id.ToString(),"AttendanceEnded",actor.Actor,JsonSerializer.Serialize(entry),JsonSerializer.Serialize(new{Ends=ends,Reason=reason.Trim()}));
        tx.Commit();
    }
}
