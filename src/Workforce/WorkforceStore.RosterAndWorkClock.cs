/*
 * Records weekly roster versions and turns them into dated shift bookings, upgrades the employee
 * and attendance tables in place, and runs clock-in and clock-out for the signed-in employee. The
 * injected TimeProvider is the one source of "today" and "now" for the roster date checks, the
 * materialization cut-offs and the clock times. SaveWeeklyRoster and MaterializeWeeklyRoster work
 * inside a connection and transaction supplied by the caller. ReadWorkClock and EndCurrentWork
 * each open their own connection via Open and commit their own transaction. Ensure and
 * EnsureWorkClock are static schema upgrades that check for existing columns first, so they can be
 * run again.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore
{
    /// <summary>
    /// A caller can pass a fixed TimeProvider to pin the local date and minute used for roster and
    /// attendance decisions. Without one, the system clock and local time zone are used.
    /// </summary>
    public WorkforceStore(string connectionString, Func<LocalSession?> session, TimeProvider? attendanceClock = null)
    {
        this.connectionString = connectionString;
        sessionProvider = session;
        workClock = attendanceClock ?? TimeProvider.System;
    }

    private void SaveWeeklyRoster(SqliteConnection db, SqliteTransaction tx, OpeningWeek input, DateOnly effective, string actor)
    {
        // The effective date must fall between today and two years from today, inclusive.
        // Yesterday is rejected, and so is any date more than two years ahead.
        var today = DateOnly.FromDateTime(workClock.GetLocalNow().Date);
        if (effective < today || effective > today.AddYears(2)) throw new ClientException("WeeklyRosterDateInvalid");
        var authorSession = Current(db, tx, true);
        foreach (var day in input.Days)
        {
            // The same employee may fill both slots only on closed days or one-shift days. On an
            // open two-shift day that pairing is rejected.
            if (!day.Closed && day.ShiftCount == 2 && day.FirstEmployeeId is { } one && day.SecondEmployeeId == one) throw new ClientException("WeeklyRosterDuplicate");
            // OfType drops unset slots. Each set id must match exactly one active employee, and
            // closed days are checked as well.
            foreach (var id in new[] { day.FirstEmployeeId, day.SecondEmployeeId }.OfType<Guid>())
            {
                using var check = db.CreateCommand();
                check.Transaction = tx;
                check.CommandText = "SELECT count(*) FROM employees WHERE id=$id AND active=1";
                check.Parameters.AddWithValue("$id", id.ToString());
                if ((long)check.ExecuteScalar()! != 1) throw new ClientException("EmployeeInvalid");
            }
        }
        // The same serialized string is stored as the version payload and written as the audit's
        // after-value.
        var payload = JsonSerializer.Serialize(input.Days);
        using var insert = db.CreateCommand();
        insert.Transaction = tx;
        insert.CommandText = "INSERT INTO weekly_roster_versions(effective_from,payload,actor,author_id) VALUES($from,$payload,$actor,$author)";
        insert.Parameters.AddWithValue("$from", effective.ToString("yyyy-MM-dd"));
        insert.Parameters.AddWithValue("$payload", payload);
        insert.Parameters.AddWithValue("$actor", actor);
        // With no employee on the author session, author_id is stored as NULL.
        insert.Parameters.AddWithValue("$author", (object?)authorSession.EmployeeId?.ToString() ?? DBNull.Value);
        insert.ExecuteNonQuery();
        // This re-derives bookings from the effective date through twelve months later, inside the
        // same transaction as the insert.
        MaterializeWeeklyRoster(db, tx, effective, effective.AddMonths(12));
        Audit(db, tx, effective.ToString("yyyy-MM-dd"), "WeeklyRosterUpdated", actor, null, payload);
    }

    private void MaterializeWeeklyRoster(SqliteConnection db, SqliteTransaction tx, DateOnly start, DateOnly end)
    {
        using var read = db.CreateCommand();
        read.Transaction = tx;
        // Versions are ordered by effective date, then insertion id. LastOrDefault below therefore
        // picks the newest version in force on each date, and when two share a date the one saved
        // later wins.
        read.CommandText = "SELECT id,effective_from,payload,actor,author_id FROM weekly_roster_versions ORDER BY effective_from,id";
        var versions = new List<WeeklyRosterVersion>();
        using (var reader = read.ExecuteReader()) while (reader.Read()) versions.Add(new WeeklyRosterVersion(reader.GetInt64(0), DateOnly.ParseExact(reader.GetString(1), "yyyy-MM-dd"), JsonSerializer.Deserialize<OpeningDay[]>(reader.GetString(2))!, reader.GetString(3), reader.IsDBNull(4) ? null : Guid.Parse(reader.GetString(4))));
        if (versions.Count == 0) return;
        var today = DateOnly.FromDateTime(workClock.GetLocalNow().Date);
        // Past dates are never rewritten. The loop starts no earlier than today, even when a
        // caller asks for an earlier start.
        if (start < today) start = today;
        for (var date = start; date <= end; date = date.AddDays(1))
        {
            var version = versions.LastOrDefault(v => v.From <= date);
            // Dates before the earliest version get no applied marker at all.
            if (version is null) continue;
            read.Parameters.Clear();
            read.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
            read.CommandText = "SELECT version FROM weekly_roster_applied WHERE date=$date";
            // weekly_roster_applied remembers the version last applied to each date. A date
            // already processed for the winning version is skipped, even if its bookings changed
            // since.
            if (read.ExecuteScalar() is long applied && applied == version.Id) continue;
            var day = Day(db, tx, date);
            var raw = DayBookings(db, tx, date);
            read.CommandText = "SELECT count(*) FROM work_booking_requests WHERE date=$date AND state='Pending'";
            var pending = (long)read.ExecuteScalar()! > 0;
            // Only plain days are rewritten: open, not custom, no pending booking requests, and
            // every existing booking Planned without custom hours. Other days still fall through
            // to the applied marker below, so this version will not revisit them later.
            if (!day.Closed && !day.Custom && !pending && !raw.Any(b => b.CustomHours || b.Mode is not CalendarAssignmentMode.Planned))
            {
                // DayOfWeek counts from Sunday=0, and the roster counts from Monday. (1+6)%7 maps
                // Monday to 0, and (0+6)%7 maps Sunday to 6. Single throws unless the payload has
                // exactly one entry for that weekday.
                var definition = version.Days.Single(d => d.Day == ((int)date.DayOfWeek + 6) % 7);
                var rows = new List<WorkBooking>();
                foreach (var shift in day.Shifts)
                {
                    var current = raw.Where(b => b.Shift == shift.Number).ToArray();
                    // On today, a shift whose start minute has passed keeps its current bookings.
                    // With a shift starting at 540 and the clock at 615, that shift is left as is.
                    if (date == today && shift.Starts <= (int)workClock.GetLocalNow().TimeOfDay.TotalMinutes) { rows.AddRange(current); continue; }
                    var id = shift.Number == 1 ? definition.FirstEmployeeId : definition.SecondEmployeeId;
                    // An empty slot in the roster produces no booking, so any existing planned
                    // booking for that shift is dropped from the new list.
                    if (id is not { } employee) continue;
                    using var employeeCommand = db.CreateCommand();
                    employeeCommand.Transaction = tx;
                    employeeCommand.CommandText = "SELECT name FROM employees WHERE id=$id AND active=1";
                    employeeCommand.Parameters.AddWithValue("$id", employee.ToString());
                    if (employeeCommand.ExecuteScalar() is not string name) continue;
                    // The command still carries $id from the name lookup, and $date is added to
                    // it. Pending or approved leave covering the date keeps the shift's current
                    // bookings untouched.
                    employeeCommand.CommandText = "SELECT count(*) FROM employee_leave WHERE employee_id=$id AND starts<=$date AND ends>=$date AND status IN('Pending','Approved')";
                    employeeCommand.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
                    if ((long)employeeCommand.ExecuteScalar()! > 0) { rows.AddRange(current); continue; }
                    // An existing booking with the same employee and times is reused, so its id
                    // survives. Otherwise a new Accepted, Planned booking is created and credited
                    // to the version's author and actor.
                    var preserved = current.SingleOrDefault(b => b.EmployeeId == employee && b.Starts == shift.Starts && b.Ends == shift.Ends);
                    rows.Add(preserved ?? new WorkBooking(employee, name, date, shift.Number, shift.Starts, shift.Ends, "Regular", Guid.NewGuid(), version.Author, version.Actor, "Accepted", 1, CalendarAssignmentMode.Planned, false));
                }
                // The element-wise comparison uses WorkBooking's equality. Bookings are written,
                // the calendar is signalled and an audit row is added only when the list actually
                // changed.
                if (!raw.SequenceEqual(rows)) { WriteBookings(db, tx, date, rows); CalendarChanged(db, tx, date); Audit(db, tx, date.ToString("yyyy-MM-dd"), "WeeklyRosterApplied", version.Actor, JsonSerializer.Serialize(raw), JsonSerializer.Serialize(rows)); }
            }
            // The upsert records the version for this date whether or not the day was rewritten.
            read.Parameters.Clear(); read.CommandText = "INSERT INTO weekly_roster_applied(date,version) VALUES($date,$version) ON CONFLICT(date) DO UPDATE SET version=$version"; read.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); read.Parameters.AddWithValue("$version", version.Id); read.ExecuteNonQuery();
        }
    }

    internal static void EnsureWorkClock(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        // The cast assumes attendance_entries already exists, since its CREATE statement is read
        // from sqlite_master.
        command.CommandText = "SELECT sql FROM sqlite_master WHERE name='attendance_entries'";
        var sql = (string)command.ExecuteScalar()!;
        // A rebuild is needed when the table still has the strict ends>starts check, or a kind
        // check without 'Overtime'. SQLite cannot alter a CHECK constraint in place.
        if (sql.Contains("ends>starts", StringComparison.Ordinal) || (sql.Contains("attendance_kind", StringComparison.Ordinal) && !sql.Contains("'Overtime'", StringComparison.Ordinal)))
        {
            using var migrate = db.BeginTransaction(); command.Transaction = migrate;
            // Everything from the first '(' on is the column list and constraints. These are
            // reused under a new table name, with zero-length entries now allowed.
            var definition = sql[sql.IndexOf('(')..].Replace("ends>starts", "ends>=starts", StringComparison.Ordinal);
            if (!definition.Contains("'Overtime'", StringComparison.Ordinal)) definition = definition.Replace("'Support'", "'Support','Overtime'", StringComparison.Ordinal);
            command.CommandText = "CREATE TABLE attendance_entries_upgrade " + definition;
            command.ExecuteNonQuery();
            // SELECT * works because the new table has the same columns in the same order. Copy,
            // drop and rename commit together.
            command.CommandText = "INSERT INTO attendance_entries_upgrade SELECT * FROM attendance_entries; DROP TABLE attendance_entries; ALTER TABLE attendance_entries_upgrade RENAME TO attendance_entries;";
            command.ExecuteNonQuery();
            migrate.Commit();
            // The command is reused after the commit, so it must no longer point at the finished
            // transaction.
            command.Transaction = null;
        }
        command.CommandText = "PRAGMA table_info(attendance_entries)";
        var columns = new HashSet<string>();
        // Column 1 of table_info is the column name.
        using (var reader = command.ExecuteReader()) while (reader.Read()) columns.Add(reader.GetString(1));
        if (!columns.Contains("attendance_kind"))
        {
            // Databases that get the column here receive the full kind list directly. Rows that
            // replace someone become Cover and all others default to Regular.
            command.CommandText = "ALTER TABLE attendance_entries ADD COLUMN attendance_kind TEXT NOT NULL DEFAULT 'Regular' CHECK(attendance_kind IN('Regular','Cover','Support','Overtime')); UPDATE attendance_entries SET attendance_kind='Cover' WHERE replaces_id IS NOT NULL;";
            command.ExecuteNonQuery();
        }
        if (!columns.Contains("clock_started_at"))
        {
            command.CommandText = "ALTER TABLE attendance_entries ADD COLUMN clock_started_at TEXT; ALTER TABLE attendance_entries ADD COLUMN clock_ended_at TEXT;";
            command.ExecuteNonQuery();
        }
        // This stamps schema version 17 after the attendance upgrades.
        command.CommandText = "CREATE INDEX IF NOT EXISTS attendance_employee_date ON attendance_entries(employee_id,date,starts); CREATE INDEX IF NOT EXISTS attendance_replaces_date ON attendance_entries(replaces_id,date,starts); PRAGMA user_version=17;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// The plan looks at bookings covering the minute, where Starts&lt;=minute&lt;Ends. For a
    /// 540–780 booking, minute 780 is already outside. If the employee has one, they are scheduled.
    /// Otherwise the first Regular booking names the person being covered, if any.
    /// </summary>
    private static (bool ScheduledNow, Guid? ReplacesId, string? ReplacedName) ClockPlan(SqliteConnection db,SqliteTransaction tx,DateOnly date,int minute,Guid employee)
    {
        var rows=DayBookings(db,tx,date).Where(b=>b.Starts<=minute && b.Ends>minute).ToArray();
        if(rows.Any(b=>b.EmployeeId==employee)) return(true,null,null);
        var covered=rows.FirstOrDefault(b=>b.Kind=="Regular");
        return covered is null?(false,null,null):(false,covered.EmployeeId,covered.Name);
    }

    public WorkClockState ReadWorkClock()
    {
        using var db=Open(); using var tx=db.BeginTransaction(); var session=Current(db,tx,false);
        // With no employee on the session, an empty state is returned and the transaction is
        // rolled back on dispose.
        if(session.EmployeeId is null) return new(null,null,false,null,0);
        using var command=db.CreateCommand(); command.Transaction=tx; command.CommandText=$"SELECT {AttendanceColumns} FROM attendance_entries WHERE employee_id=$employee AND status='Pending' AND ends IS NULL"; command.Parameters.AddWithValue("$employee",session.EmployeeId.ToString());
        // An open entry is pending with no end. Only the first matching row is read.
        AttendanceEntry? open=null; using(var reader=command.ExecuteReader()) if(reader.Read()) open=ReadAttendance(reader);
        var local=workClock.GetLocalNow(); var plan=ClockPlan(db,tx,DateOnly.FromDateTime(local.Date),(int)local.TimeOfDay.TotalMinutes,session.EmployeeId.Value);
        // The reused command keeps $employee for the count of pending booking requests.
        command.CommandText="SELECT count(*) FROM work_booking_requests WHERE employee_id=$employee AND state='Pending'"; var bookings=Convert.ToInt32(command.ExecuteScalar()); tx.Commit();
        return new(session.EmployeeId,open,plan.ScheduledNow,plan.ReplacedName,bookings);
    }

    public Guid StartCurrentWork(string? kind=null,Guid? operationId=null)
    {
        var now=workClock.GetUtcNow();
        var local=workClock.GetLocalNow();
        // The local date and minute-of-day locate the entry. The UTC instant is passed alongside
        // as the clock-in moment.
        return StartAttendanceCore(DateOnly.FromDateTime(local.Date),(int)local.TimeOfDay.TotalMinutes,"",null,null,operationId,kind,now);
    }

    public bool EndCurrentWork()
    {
        using var db=Open(); using var tx=db.BeginTransaction(); var session=Current(db,tx,false);
        if(session.EmployeeId is null) throw new ClientException("EmployeeInvalid");
        using var command=db.CreateCommand(); command.Transaction=tx; command.CommandText=$"SELECT {AttendanceColumns} FROM attendance_entries WHERE employee_id=$employee AND status='Pending' AND ends IS NULL"; command.Parameters.AddWithValue("$employee",session.EmployeeId.ToString());
        // With no open entry the method returns false, and the uncommitted transaction is
        // discarded.
        AttendanceEntry open; using(var reader=command.ExecuteReader()) { if(!reader.Read()) return false; open=ReadAttendance(reader); }
        var now=workClock.GetUtcNow(); var local=workClock.GetLocalNow();
        // Entries without a recorded clock-in get their start rebuilt from date plus Starts
        // minutes in the local zone. A local time that does not exist in that zone throws
        // ArgumentException and turns into a review request.
        DateTimeOffset start; try { start=open.ClockStartedAt ?? new(TimeZoneInfo.ConvertTimeToUtc(open.Date.ToDateTime(TimeOnly.MinValue).AddMinutes(open.Starts),workClock.LocalTimeZone)); } catch(ArgumentException) { throw new ClientException("WorkClockReviewRequired"); }
        // A start in the future, or more than 24 hours before now, is not closed automatically.
        if(now<start || now-start>TimeSpan.FromHours(24)) throw new ClientException("WorkClockReviewRequired");
        // Clocking out on a later local day caps the end at 1440, midnight of the entry's date. A
        // start at 1320 closed after midnight ends at 1440.
        var end=DateOnly.FromDateTime(local.Date)==open.Date ? (int)local.TimeOfDay.TotalMinutes : 1440;
        // An end equal to the start is allowed, matching the relaxed ends>=starts check.
        if(end<open.Starts) throw new ClientException("AttendanceTimeInvalid");
        // Only Cover entries pass their replaced employee into the overlap check. The entry's own
        // id is excluded from it.
        CheckActualOverlap(db,tx,open.EmployeeId,open.Kind=="Cover"?open.ReplacesId:null,open.Date,open.Starts,end,open.Id);
        // coalesce keeps an existing clock-in time. Closing auto-approves the entry with an empty
        // reason and bumps its revision.
        command.CommandText="UPDATE attendance_entries SET ends=$end,clock_started_at=coalesce(clock_started_at,$start),clock_ended_at=$now,status='Approved',decided_by=$actor,decided_at=$now,decision_reason='',revision=revision+1 WHERE id=$id";
        command.Parameters.AddWithValue("$actor",session.Actor); command.Parameters.AddWithValue("$end",end); command.Parameters.AddWithValue("$start",start.ToString("O")); command.Parameters.AddWithValue("$now",now.ToString("O")); command.Parameters.AddWithValue("$id",open.Id.ToString());
        command.ExecuteNonQuery();
        Audit(db,tx,open.Id.ToString(),"AttendanceEnded",session.Actor,null,JsonSerializer.Serialize(new{clockedOutAt=now,kind=open.Kind})); tx.Commit(); return true;
    }

    internal static void Ensure(SqliteConnection db)
    {
        using var command = db.CreateCommand();
        // CREATE IF NOT EXISTS and INSERT OR IGNORE make this rerunnable. Each singleton table is
        // seeded once with revision 1 and never reset afterwards.
        command.CommandText = """
CREATE TABLE IF NOT EXISTS employees(id TEXT PRIMARY KEY,revision INTEGER NOT NULL DEFAULT 1,
    name TEXT NOT NULL,username TEXT NOT NULL,normalized_username TEXT NOT NULL UNIQUE,phone TEXT NOT NULL,email TEXT NOT NULL,
    active INTEGER NOT NULL CHECK(active IN(0,1)),salt BLOB NOT NULL,password_hash BLOB NOT NULL,iterations INTEGER NOT NULL,
    failed_attempts INTEGER NOT NULL DEFAULT 0,locked_until TEXT,updated_by TEXT NOT NULL,updated_at TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS payroll_settings(singleton INTEGER PRIMARY KEY CHECK(singleton=1),revision INTEGER NOT NULL,mode TEXT NOT NULL CHECK(mode IN('Weekly','Monthly')),week_day INTEGER NOT NULL CHECK(week_day BETWEEN 0 AND 6),month_day INTEGER NOT NULL CHECK(month_day BETWEEN 1 AND 31));
INSERT OR IGNORE INTO payroll_settings VALUES(1,1,'Monthly',0,1);
CREATE TABLE IF NOT EXISTS opening_hours(singleton INTEGER PRIMARY KEY CHECK(singleton=1),revision INTEGER NOT NULL,payload TEXT);
INSERT OR IGNORE INTO opening_hours(singleton,revision) VALUES(1,1);
CREATE TABLE IF NOT EXISTS workforce_events(id INTEGER PRIMARY KEY,entity_id TEXT NOT NULL,action TEXT NOT NULL,actor TEXT NOT NULL,
    occurred_at TEXT NOT NULL,before_payload TEXT,after_payload TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS holiday_hours(singleton INTEGER PRIMARY KEY CHECK(singleton=1),revision INTEGER NOT NULL,payload TEXT);
INSERT OR IGNORE INTO holiday_hours(singleton,revision) VALUES(1,1);
PRAGMA user_version=8;
""";
        command.ExecuteNonQuery();
        // This one column snapshot also serves the checks further down, because those columns are
        // only added inside their own branches.
        command.CommandText = "PRAGMA table_info(employees)";
        var employeeColumns = new HashSet<string>();
        using (var employeeReader = command.ExecuteReader())
            while (employeeReader.Read())
                employeeColumns.Add(employeeReader.GetString(1));
        if (!employeeColumns.Contains("can_adjust_shop_stock"))
        {
            command.CommandText = "ALTER TABLE employees ADD COLUMN can_adjust_shop_stock INTEGER NOT NULL DEFAULT 0 CHECK(can_adjust_shop_stock IN(0,1))";
            command.ExecuteNonQuery();
        }
        command.CommandText = "PRAGMA table_info(employees)";
        var hasOwnerFlag = false;
        using (var flagReader = command.ExecuteReader())
            while (flagReader.Read())
                if (flagReader.GetString(1) == "is_owner") hasOwnerFlag = true;
        if (!hasOwnerFlag)
        {
            command.CommandText = "ALTER TABLE employees ADD COLUMN is_owner INTEGER NOT NULL DEFAULT 0 CHECK(is_owner IN(0,1))";
            command.ExecuteNonQuery();
        }
        command.CommandText = "PRAGMA table_info(employees)";
        var hasSupervisorFlag = false;
        using (var flagReader = command.ExecuteReader())
            while (flagReader.Read())
                if (flagReader.GetString(1) == "is_supervisor") hasSupervisorFlag = true;
        if (!hasSupervisorFlag)
        {
            command.CommandText = "ALTER TABLE employees ADD COLUMN is_supervisor INTEGER NOT NULL DEFAULT 0 CHECK(is_supervisor IN(0,1))";
            command.ExecuteNonQuery();
        }
        // Owners are made non-supervisors who can adjust stock, and supervisors can also adjust
        // stock. The partial unique index allows at most one active supervisor, and creating it
        // fails if more than one remains.
        command.CommandText = "UPDATE employees SET is_supervisor=0,can_adjust_shop_stock=1,revision=revision+1 WHERE is_owner=1 AND (is_supervisor=1 OR can_adjust_shop_stock=0); UPDATE employees SET can_adjust_shop_stock=1,revision=revision+1 WHERE is_supervisor=1 AND can_adjust_shop_stock=0; DROP INDEX IF EXISTS one_salon_supervisor; CREATE UNIQUE INDEX one_salon_supervisor ON employees(is_supervisor) WHERE is_supervisor=1 AND active=1";
        command.ExecuteNonQuery();
        if (!employeeColumns.Contains("owner_account_id"))
        {
            command.CommandText = "ALTER TABLE employees ADD COLUMN owner_account_id INTEGER REFERENCES accounts(id); CREATE UNIQUE INDEX employee_owner_account ON employees(owner_account_id) WHERE owner_account_id IS NOT NULL";
            command.ExecuteNonQuery();
        }
        if (!employeeColumns.Contains("must_change_password"))
        {
            command.CommandText = "ALTER TABLE employees ADD COLUMN must_change_password INTEGER NOT NULL DEFAULT 0";
            command.ExecuteNonQuery();
        }
        if (!employeeColumns.Contains("deleted"))
        {
            command.CommandText = "ALTER TABLE employees ADD COLUMN deleted INTEGER NOT NULL DEFAULT 0";
            command.ExecuteNonQuery();
        }
        EnsureEmployeeCustomers(db);
        EnsureOwnerCustomer(db, null);
    }

    /// <summary>
    /// Each call opens a new connection that the caller owns and must dispose.
    /// </summary>
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connectionString);
        db.Open();
        return db;
    }
}
