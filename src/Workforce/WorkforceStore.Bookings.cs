/*
 * Stores shift bookings and the proposals that precede them, in SQLite, and migrates the tables
 * behind both. A proposal is a row in work_booking_requests holding its BookingIntent as JSON.
 * Conflicting pending proposals are refused, and rejecting or cancelling one is checked against
 * its state and revision. Accepting one, and direct assignment, both go through
 * ApplyBookingIntent. Every decision increments the date's counter in work_calendar_revisions,
 * which ReadCalendar returns beside each day's shifts, bookings and leave. At start-up,
 * EnsurePlanningTables creates the first shape of work_bookings; EnsureCalendarAssignments then
 * rebuilds it and calls EnsureBookingConsent and EnsureWeeklyRoster.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore
{
    internal static void EnsureBookingConsent(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        command.CommandText = "PRAGMA table_info(work_bookings)";
        var columns = new HashSet<string>();
        using (var reader = command.ExecuteReader())
            while (reader.Read()) columns.Add(reader.GetString(1));
        foreach (var (name, type) in new[] {
            ("booking_id", "TEXT NOT NULL DEFAULT ''"), ("creator_id", "TEXT"),
            ("creator_name", "TEXT NOT NULL DEFAULT 'Legacy'"),
            ("booking_revision", "INTEGER NOT NULL DEFAULT 1"),
            ("assignment_mode", "TEXT NOT NULL DEFAULT 'Planned'"),
            ("custom_hours", "INTEGER")})
            if (!columns.Contains(name)) { command.CommandText = $"ALTER TABLE work_bookings ADD COLUMN {name} {type}"; command.ExecuteNonQuery(); }
        // The backfill must run before the unique index, because every row added with the ''
        // default would otherwise share one booking_id and the index creation would fail. Each id
        // is 16 random bytes as 32 lowercase hex characters.
        command.CommandText = """
        UPDATE work_bookings SET booking_id=lower(hex(randomblob(16))) WHERE booking_id='';
        CREATE UNIQUE INDEX IF NOT EXISTS work_booking_identity ON work_bookings(booking_id);
        CREATE TABLE IF NOT EXISTS work_booking_requests(id TEXT PRIMARY KEY,creator_id TEXT NOT NULL REFERENCES employees(id),creator_name TEXT NOT NULL,employee_id TEXT NOT NULL REFERENCES employees(id),date TEXT NOT NULL,intent TEXT NOT NULL,basis TEXT NOT NULL,state TEXT NOT NULL CHECK(state IN('Pending','Accepted','Rejected','Cancelled')),revision INTEGER NOT NULL DEFAULT 1,created_at TEXT NOT NULL,decided_by TEXT,decided_at TEXT);
        CREATE INDEX IF NOT EXISTS work_booking_requests_recipient ON work_booking_requests(employee_id,state,date);
        """;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Owners may always edit. Otherwise a Pending row (built by ProposedBooking) belongs to its
    /// creator, and any other row (built by Booking, always "Accepted") belongs to its assignee.
    /// </summary>
    public static bool CanEditBooking(LocalSession user,WorkBooking row)
        => user.IsOwner || (row.Confirmation=="Pending" ? row.CreatedByEmployeeId==user.EmployeeId : row.EmployeeId==user.EmployeeId);
    static bool CanEditProposal(LocalSession user,WorkBookingRequest request)
        => user.IsOwner||request.CreatorId==user.EmployeeId;
    /// <summary>
    /// Builds a session for the employee who created a proposal from their active employees row; an
    /// inactive or missing creator raises BookingAuthorUnavailable.
    /// </summary>
    static LocalSession BookingAuthor(SqliteConnection db,SqliteTransaction tx,Guid creator)
    {
        using var command=db.CreateCommand();command.Transaction=tx;
        command.CommandText="SELECT name,is_owner,revision,is_supervisor FROM employees WHERE id=$id AND active=1";command.Parameters.AddWithValue("$id",creator.ToString());
        using var reader=command.ExecuteReader();if(!reader.Read())throw new ClientException("BookingAuthorUnavailable");
        return new(creator,reader.GetString(0),reader.GetBoolean(1),reader.GetInt64(2),reader.GetBoolean(3),false);
    }
    /// <summary>
    /// Reads by position: 0, 1 and 3 as Guids, 5 as a yyyy-MM-dd date, 6 as BookingIntent JSON and
    /// 9 as the revision, so RequestColumns must keep that order.
    /// </summary>
    static WorkBookingRequest ReadRequest(SqliteDataReader r)
        => new(Guid.Parse(r.GetString(0)),Guid.Parse(r.GetString(1)),r.GetString(2),Guid.Parse(r.GetString(3)),r.GetString(4),
            DateOnly.ParseExact(r.GetString(5),"yyyy-MM-dd"),JsonSerializer.Deserialize<BookingIntent>(r.GetString(6)),
            r.GetString(7),r.GetString(8),r.GetInt64(9));
    /// <summary>
    /// The inner join drops a request whose employee row is gone, so such an id reads as null here.
    /// </summary>
    static WorkBookingRequest? FindBookingRequest(SqliteConnection db,SqliteTransaction tx,Guid id)
    {
        using var command=db.CreateCommand();command.Transaction=tx;
        command.CommandText=$"SELECT {RequestColumns} FROM work_booking_requests r JOIN employees e ON e.id=r.employee_id WHERE r.id=$id";
        command.Parameters.AddWithValue("$id",id.ToString());using var reader=command.ExecuteReader();return reader.Read()?ReadRequest(reader):null;
    }
    static WorkBookingRequest BookingRequest(SqliteConnection db,SqliteTransaction tx,Guid id)
        => FindBookingRequest(db,tx,id)??throw new ClientException("WorkforceChanged");
    /// <summary>
    /// Sorting by Id makes the same set of bookings serialize to the same text whatever order the
    /// caller passes them in. Each entry records the booking's revision along with its times.
    /// </summary>
    static string BookingBasis(IEnumerable<WorkBooking> rows)
        => JsonSerializer.Serialize(rows.OrderBy(b=>b.Id).Select(b=>new{b.Id,b.Revision,b.EmployeeId,b.Starts,b.Ends,b.Shift,b.Kind}));
    /// <summary>
    /// The filter is spliced into the SQL as text, and its values bind through the named
    /// parameters. Results come back by date and then by creation time.
    /// </summary>
    static List<WorkBookingRequest> Requests(SqliteConnection db,SqliteTransaction tx,string filter,params(string,object)[] parameters)
    {
        using var command=db.CreateCommand();command.Transaction=tx;
        command.CommandText=$"SELECT {RequestColumns} FROM work_booking_requests r JOIN employees e ON e.id=r.employee_id WHERE "+filter+" ORDER BY r.date,r.created_at";
        foreach(var (name,value)in parameters)command.Parameters.AddWithValue(name,value);using var reader=command.ExecuteReader();
        var result=new List<WorkBookingRequest>();while(reader.Read())result.Add(ReadRequest(reader));return result;
    }
    /// <summary>
    /// Shows a pending proposal as a booking: the request id stands in the booking-id slot, the
    /// overtime flag picks the kind, and a null Mode becomes the enum's default value.
    /// </summary>
    static WorkBooking ProposedBooking(WorkBookingRequest r)
        => new(r.EmployeeId,r.Employee,r.Date,r.Intent.Shift,r.Intent.Starts,r.Intent.Ends,
            r.Intent.Overtime?"Overtime":"Regular",r.Id,r.CreatorId,r.Creator,"Pending",r.Revision,r.Intent.Mode.GetValueOrDefault(),false);
    /// <summary>
    /// BETWEEN is inclusive at both ends, and yyyy-MM-dd strings sort in date order, so text
    /// comparison selects the right days.
    /// </summary>
    static IEnumerable<WorkBooking> PendingBookings(SqliteConnection db,SqliteTransaction tx,DateOnly start,DateOnly end)
        => Requests(db,tx,"r.state='Pending' AND r.date BETWEEN $start AND $end",("$start",start.ToString("yyyy-MM-dd")),("$end",end.ToString("yyyy-MM-dd"))).Select(ProposedBooking);
    public IReadOnlyList<WorkBookingRequest> ReadOwnBookingRequests()
    {
        using var db=Open();using var tx=db.BeginTransaction();var user=Current(db,tx,false);
        // Returns pending requests addressed to the user, plus the user's own proposals that are
        // pending or were rejected. Cancelled and accepted ones are omitted.
        return Requests(db,tx,"(r.employee_id=$employee AND r.state='Pending') OR (r.creator_id=$employee AND r.state IN('Pending','Rejected'))",("$employee",user.EmployeeId?.ToString()??""));
    }
    /// <summary>
    /// Refuses a new or edited intent that clashes with another pending proposal on the same date;
    /// exclude skips the proposal being edited. Intervals are half-open, so 480–720 and 720–900 do
    /// not overlap.
    /// </summary>
    static void CheckBookingReservations(SqliteConnection db,SqliteTransaction tx,BookingIntent intent,Guid? exclude)
    {
        foreach(var request in Requests(db,tx,"r.state='Pending' AND r.date=$date",("$date",intent.Date.ToString("yyyy-MM-dd"))))
        {
            if(request.Id==exclude)continue;var existing=request.Intent;
            var same=existing.Shift==intent.Shift;
            var overlap=existing.Starts<intent.Ends&&existing.Ends>intent.Starts;
            var planned=existing.Mode==CalendarAssignmentMode.Planned||intent.Mode==CalendarAssignmentMode.Planned;
            // Example: existing pending shift 1 480–720 Flexible vs new shift 1 720–900 Flexible
            // gives no overlap and no Planned side, so it passes. Make either side Planned and it
            // is refused. A different shift also clashes if it is for the same employee and
            // overlaps.
            if((same&&(overlap||planned))||(existing.Employee==intent.Employee&&overlap))
                throw new ClientException("BookingProposalPending");
        }
    }
    /// <summary>
    /// Inserts a new Pending request, or, when previous is given, rewrites it under the same id.
    /// The conflict branch increments revision and keeps state and created_at. The audit's
    /// before-image is the previous request's JSON, or null for a new one.
    /// </summary>
    void SaveBookingProposal(SqliteConnection db,SqliteTransaction tx,LocalSession user,BookingIntent intent,string basis,WorkBookingRequest? previous)
    {
        if(user.EmployeeId is not {} creator||intent.Employee is not {} employee)throw new ClientException("EmployeeInvalid");
        var id=previous?.Id??Guid.NewGuid();using var command=db.CreateCommand();command.Transaction=tx;
        command.CommandText="INSERT INTO work_booking_requests(id,creator_id,creator_name,employee_id,date,intent,basis,state,created_at) VALUES($id,$creator,$name,$employee,$date,$intent,$basis,'Pending',$now) ON CONFLICT(id) DO UPDATE SET creator_id=$creator,creator_name=$name,employee_id=$employee,date=$date,intent=$intent,basis=$basis,revision=revision+1";
        command.Parameters.AddWithValue("$id",id.ToString());command.Parameters.AddWithValue("$creator",creator.ToString());command.Parameters.AddWithValue("$name",user.Actor);
        command.Parameters.AddWithValue("$employee",employee.ToString());command.Parameters.AddWithValue("$date",intent.Date.ToString("yyyy-MM-dd"));command.Parameters.AddWithValue("$intent",JsonSerializer.Serialize(intent));
        command.Parameters.AddWithValue("$basis",basis);command.Parameters.AddWithValue("$now",workClock.GetUtcNow().ToString("O"));command.ExecuteNonQuery();
        Audit(db,tx,id.ToString(),"WorkBookingProposed",user.Actor,previous==null?null:JsonSerializer.Serialize(previous),JsonSerializer.Serialize(intent));
    }
    void SetBookingDecision(SqliteConnection db,SqliteTransaction tx,WorkBookingRequest request,string state,string actor)
    {
        using var command=db.CreateCommand();command.Transaction=tx;
        // The WHERE clause makes the decision conditional: if another writer has already changed
        // the state or revision, no row matches and WorkforceChanged is raised instead of
        // overwriting.
        command.CommandText="UPDATE work_booking_requests SET state=$state,revision=revision+1,decided_by=$actor,decided_at=$now WHERE id=$id AND state='Pending' AND revision=$revision";
        command.Parameters.AddWithValue("$state",state);command.Parameters.AddWithValue("$actor",actor);command.Parameters.AddWithValue("$now",workClock.GetUtcNow().ToString("O"));
        command.Parameters.AddWithValue("$id",request.Id.ToString());command.Parameters.AddWithValue("$revision",request.Revision);
        if(command.ExecuteNonQuery()!=1)throw new ClientException("WorkforceChanged");
        // The audit event becomes WorkBookingRejected or WorkBookingCancelled, recorded as a move
        // from Pending.
        Audit(db,tx,request.Id.ToString(),"WorkBooking"+state,actor,"Pending",state);
    }
    public void DecideWorkBooking(Guid id,long revision,bool accept)
    {
        // Acceptance is handed to ApplyBookingIntent with an all-default intent, plus the request
        // id and expected revision. Only rejection is handled below.
        if(accept){ApplyBookingIntent(new(default,0,0,0,default,0,false,false,default,default),id,revision);return;}
        using var connection=Open();using var transaction=connection.BeginTransaction();var user=Current(connection,transaction,false);
        // This check gives WorkforceChanged before the permission check; SetBookingDecision
        // repeats it inside its UPDATE.
        var request=BookingRequest(connection,transaction,id);if(request.State!="Pending"||request.Revision!=revision)throw new ClientException("WorkforceChanged");
        // Only the assignee may reject: unlike cancelling, owner status does not allow it.
        if(user.EmployeeId!=request.EmployeeId)throw new ClientException("BookingConfirmAssigneeOnly");
        // The date's calendar revision is bumped in the same transaction, so the rejection and the
        // counter change commit together.
        SetBookingDecision(connection,transaction,request,"Rejected",user.Actor);CalendarChanged(connection,transaction,request.Date);transaction.Commit();
    }
    public void CancelWorkBookingProposal(Guid id,long revision)
    {
        using var connection=Open();using var transaction=connection.BeginTransaction();var user=Current(connection,transaction,false);
        var request=BookingRequest(connection,transaction,id);if(request.State!="Pending"||request.Revision!=revision)throw new ClientException("WorkforceChanged");
        // Only the creator or an owner may withdraw a pending proposal; the assignee rejects
        // through DecideWorkBooking instead.
        if(!CanEditProposal(user,request))throw new ClientException("BookingLocked");
        SetBookingDecision(connection,transaction,request,"Cancelled",user.Actor);CalendarChanged(connection,transaction,request.Date);transaction.Commit();
    }

    /// <summary>
    /// A table without a starts column has the first shape from EnsurePlanningTables. It is rebuilt
    /// in its own transaction, so the rename, copy and drop apply together or not at all.
    /// </summary>
    internal static void EnsureCalendarAssignments(SqliteConnection db)
    {
        using (var command=db.CreateCommand())
        {
            command.CommandText="PRAGMA table_info(work_bookings)";
            var columns=new HashSet<string>();
            using(var reader=command.ExecuteReader())while(reader.Read())columns.Add(reader.GetString(1));
            if(!columns.Contains("starts"))
            {
                using var retypeTx=db.BeginTransaction();command.Transaction=retypeTx;
                // Copied rows get starts and ends of -1, which Booking reads as "use the shift's
                // window". The key widens from (date, shift) so that several people and intervals
                // fit in one shift.
                command.CommandText="""
                ALTER TABLE work_bookings RENAME TO work_bookings_legacy;
                CREATE TABLE work_bookings(date TEXT NOT NULL,shift INTEGER NOT NULL CHECK(shift IN(1,2)),employee_id TEXT NOT NULL REFERENCES employees(id),starts INTEGER NOT NULL DEFAULT -1,ends INTEGER NOT NULL DEFAULT -1,kind TEXT NOT NULL DEFAULT 'Regular' CHECK(kind IN('Regular','Overtime')),PRIMARY KEY(date,shift,starts,kind,employee_id));
                INSERT INTO work_bookings(date,shift,employee_id) SELECT date,shift,employee_id FROM work_bookings_legacy;
                DROP TABLE work_bookings_legacy;
                """;
                // Clearing Transaction lets the same command run the remaining statements after
                // the rebuild transaction has been committed.
                command.ExecuteNonQuery();retypeTx.Commit();command.Transaction=null;
            }
            command.CommandText="""
            CREATE TABLE IF NOT EXISTS work_calendar_revisions(date TEXT PRIMARY KEY,revision INTEGER NOT NULL,dirty INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS work_calendar_sync(singleton INTEGER PRIMARY KEY CHECK(singleton=1),since_date TEXT NOT NULL,last_utc TEXT NOT NULL DEFAULT '');
            """;command.ExecuteNonQuery();
            command.CommandText="PRAGMA table_info(attendance_entries)";columns.Clear();
            using(var reader=command.ExecuteReader())while(reader.Read())columns.Add(reader.GetString(1));
            if(!columns.Contains("calendar_source")){command.CommandText="ALTER TABLE attendance_entries ADD COLUMN calendar_source TEXT";command.ExecuteNonQuery();}
            command.CommandText="PRAGMA table_info(work_calendar_sync)";columns.Clear();
            using(var reader=command.ExecuteReader())while(reader.Read())columns.Add(reader.GetString(1));
            // CREATE TABLE IF NOT EXISTS leaves an older work_calendar_sync as it is, so a missing
            // last_utc column has to be added separately.
            if(!columns.Contains("last_utc")){command.CommandText="ALTER TABLE work_calendar_sync ADD COLUMN last_utc TEXT NOT NULL DEFAULT ''";command.ExecuteNonQuery();}
            // Runs after the rebuild, because it inspects and alters the columns of the new
            // work_bookings.
            EnsureBookingConsent(db);
            EnsureWeeklyRoster(db);
            // The partial index lets any number of entries have a NULL calendar_source, but each
            // non-null source may appear on only one attendance entry.
            command.CommandText="CREATE UNIQUE INDEX IF NOT EXISTS attendance_calendar_source ON attendance_entries(calendar_source) WHERE calendar_source IS NOT NULL";
            command.ExecuteNonQuery();
        }
    }
    /// <summary>
    /// Leave, the first shape of work_bookings (EnsureCalendarAssignments rebuilds it) and the
    /// per-day shift rules; runs before EnsureLeaveEmail.
    /// </summary>
    internal static void EnsurePlanningTables(SqliteConnection db)
    {
        using var command=db.CreateCommand();
        // If work_bookings has already been rebuilt, IF NOT EXISTS leaves it unchanged. The first
        // shape's key allows one employee per date and shift.
        command.CommandText="""
        CREATE TABLE IF NOT EXISTS employee_leave(id TEXT PRIMARY KEY,employee_id TEXT NOT NULL REFERENCES employees(id),starts TEXT NOT NULL,ends TEXT NOT NULL,note TEXT NOT NULL,status TEXT NOT NULL CHECK(status IN('Pending','Approved','Rejected','Cancelled')),decision_reason TEXT NOT NULL DEFAULT '');
        CREATE TABLE IF NOT EXISTS work_bookings(date TEXT NOT NULL,shift INTEGER NOT NULL CHECK(shift IN(1,2)),employee_id TEXT NOT NULL REFERENCES employees(id),PRIMARY KEY(date,shift));
        CREATE TABLE IF NOT EXISTS work_day_rules(date TEXT PRIMARY KEY,payload TEXT NOT NULL);
        """;
        command.ExecuteNonQuery();
    }
    static void EnsureWeeklyRoster(SqliteConnection db)
    {
        using var command=db.CreateCommand();
        // Roster versions are ordered by their integer id and carry an effective_from date;
        // weekly_roster_applied records which version was applied to each date.
        command.CommandText="""
        CREATE TABLE IF NOT EXISTS weekly_roster_versions(id INTEGER PRIMARY KEY,effective_from TEXT NOT NULL,payload TEXT NOT NULL,actor TEXT NOT NULL,author_id TEXT);
        CREATE TABLE IF NOT EXISTS weekly_roster_applied(date TEXT PRIMARY KEY,version INTEGER NOT NULL);
        """;
        command.ExecuteNonQuery();
    }
    /// <summary>
    /// Column positions follow the SELECT in DayBookings: 0 is the employee id and 7 the booking
    /// id. A -1 start or end takes the shift window's time, or 0 if the day has no such shift.
    /// Confirmation is always Accepted here.
    /// </summary>
    static WorkBooking Booking(SqliteDataReader r,WorkDay day)
    {
        var shift=day.Shifts.FirstOrDefault(s=>s.Number==r.GetInt32(3));
        int sourceStarts=r.GetInt32(4),sourceEnds=r.GetInt32(5);
        int starts=sourceStarts<0?shift?.Starts??0:sourceStarts;int ends=sourceEnds<0?shift?.Ends??0:sourceEnds;
        var id=Guid.Parse(r.GetString(0));
        string name=r.GetString(1);DateOnly date=DateOnly.ParseExact(r.GetString(2),"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);
        int shiftNumber=r.GetInt32(3);string kind=r.GetString(6);Guid booking=Guid.Parse(r.GetString(7));
        Guid? creator=r.IsDBNull(8)?null:Guid.Parse(r.GetString(8));string creatorName=r.GetString(9);
        string confirmation="Accepted",mode=r.GetString(11);long revision=r.GetInt64(10);
        // A non-null custom_hours decides durable. Otherwise, with window 480–960, a Regular
        // Planned row stored as -1/-1 or 480/960 is not durable, but 480/720 is. Enum.Parse throws
        // on a mode that is not a member.
        bool durable=!r.IsDBNull(12)?r.GetBoolean(12):kind!="Regular"||mode!="Planned"||
            (sourceStarts>=0
                &&!(sourceStarts==shift?.Starts&&sourceEnds==shift?.Ends));
        return new(id,name,date,shiftNumber,starts,ends,kind,booking,creator,creatorName,
            confirmation,revision,Enum.Parse<CalendarAssignmentMode>(mode),durable);
    }
    static List<WorkBooking> DayBookings(SqliteConnection db,SqliteTransaction tx,DateOnly date)
    {
        // The day is loaded first so Booking can resolve -1 times against that day's shift
        // windows.
        var day=Day(db,tx,date);using var command=db.CreateCommand();command.Transaction=tx;
        command.CommandText="SELECT b.employee_id,e.name,b.date,b.shift,b.starts,b.ends,b.kind,b.booking_id,b.creator_id,b.creator_name,b.booking_revision,b.assignment_mode,b.custom_hours FROM work_bookings b JOIN employees e ON e.id=b.employee_id WHERE b.date=$date ORDER BY b.shift,b.starts,b.employee_id";
        command.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));var result=new List<WorkBooking>();
        using var reader=command.ExecuteReader();while(reader.Read())result.Add(Booking(reader,day));return result;
    }
    /// <summary>
    /// Sweeps accepted Regular bookings for that day in start order, extending the covered point.
    /// Window 480–960 with 480–720 and 700–960 gives 480→720→960, so covered. With 480–600 and
    /// 650–960, the gap at 600 returns false. A missing shift is never covered.
    /// </summary>
    public static bool IsShiftCovered(WorkDay day,IEnumerable<WorkBooking> bookings,int shift)
    {
        var window=day.Shifts.SingleOrDefault(s=>s.Number==shift);if(window is null)return false;
        int needed=window.Starts;foreach(var booking in bookings.Where(b=>b.Date==day.Date&&b.Kind=="Regular"&&b.Confirmation=="Accepted").OrderBy(b=>b.Starts))
        {if(needed>=window.Ends)return true;if(booking.Starts>needed)return false;needed=Math.Max(needed,booking.Ends);}
        return needed>=window.Ends;
    }
    /// <summary>
    /// A date that has never changed has no row and reads as revision 0.
    /// </summary>
    static long CalendarRevision(SqliteConnection db,SqliteTransaction tx,DateOnly date)
    {
        using var command=db.CreateCommand();command.Transaction=tx;
        command.CommandText="SELECT revision FROM work_calendar_revisions WHERE date=$date";
        command.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
        return Convert.ToInt64(command.ExecuteScalar()??0);
    }
    /// <summary>
    /// Each day's shifts, bookings and revision from <paramref name="from"/> to <paramref name="to"/>,
    /// and the leave rows overlapping that range; any signed-in session may read it.
    /// </summary>
    public EmployeeCalendar ReadCalendar(DateOnly from,DateOnly to)
    {
        using var db=Open();using var tx=db.BeginTransaction();Current(db,tx,false);
        var days=new List<WorkDay>();var bookings=new List<WorkBooking>();var revisions=new Dictionary<DateOnly,long>();
        // The range includes both ends; when from is after to, every list comes back empty.
        for(var date=from;date<=to;date=date.AddDays(1)){days.Add(Day(db,tx,date));bookings.AddRange(DayBookings(db,tx,date));revisions[date]=CalendarRevision(db,tx,date);}
        using var command=db.CreateCommand();command.Transaction=tx;
        // The two comparisons keep every leave row that overlaps the range at any point, including
        // one that starts before from or ends after to.
        command.CommandText="SELECT l.id,l.employee_id,e.name,l.starts,l.ends,l.note,l.status,l.decision_reason FROM employee_leave l JOIN employees e ON e.id=l.employee_id WHERE l.starts<=$to AND l.ends>=$from ORDER BY l.starts,l.id";
        command.Parameters.AddWithValue("$from",from.ToString("yyyy-MM-dd"));command.Parameters.AddWithValue("$to",to.ToString("yyyy-MM-dd"));
        var leave=new List<LeaveRequest>();using var reader=command.ExecuteReader();
        while(reader.Read())leave.Add(new(Guid.Parse(reader.GetString(0)),Guid.Parse(reader.GetString(1)),reader.GetString(2),DateOnly.ParseExact(reader.GetString(3),"yyyy-MM-dd"),
            DateOnly.ParseExact(reader.GetString(4),"yyyy-MM-dd"),reader.GetString(5),reader.GetString(6),reader.GetString(7)));
        return new(days,bookings,leave,revisions);
    }
    static void CalendarChanged(SqliteConnection db,SqliteTransaction tx,DateOnly date)
    {
        using var command=db.CreateCommand();command.Transaction=tx;
        // A date's first change starts its revision at 1, and each later change adds 1; both set
        // dirty.
        command.CommandText="INSERT INTO work_calendar_revisions(date,revision,dirty) VALUES($date,1,1) ON CONFLICT(date) DO UPDATE SET revision=revision+1,dirty=1";
        command.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));command.ExecuteNonQuery();
    }
    public void AssignCalendarInterval(DateOnly date,int shift,int starts,int ends,Guid? employee,
        long expectedRevision,bool overtime=false,bool customHours=false,
        CalendarAssignmentMode? mode=default,Guid? editBooking=null)
    {
        // Packs the arguments into a BookingIntent and applies it with no request id and revision
        // 0, in contrast to accepting a proposal in DecideWorkBooking.
        ApplyBookingIntent(new(date,shift,starts,ends,employee,expectedRevision,overtime,customHours,mode,editBooking),null,0);
    }
}
