/*
 * Keeps a leave request, its email-queue row, its decision and the audit entry in one transaction.
 * It searches customers that can be linked to an employee and links one. It feeds the leave emails
 * and marks each as queued once sent. It works out each day's shifts from the weekly hours, the
 * holiday hours and any stored day rule. When opening hours change, CaptureOpeningSchedule must
 * read the affected days, bookings and pending requests beforehand, in the same transaction.
 * UpdateOpeningSchedule then compares them with the new hours, rebuilds shifts where it can and
 * rewrites the bookings and requests.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts;
using RalvaTec.Contracts.Management;
using RalvaTec.Local.Customers;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore
{
    /// <summary>
    /// Rejects reversed ranges, spans whose day numbers differ by more than 365 (so at most 366
    /// days), notes over 500 characters before trimming, and years outside 1900–2199. Owners and
    /// sessions without an employee id cannot request leave.
    /// </summary>
    public void RequestLeave(DateOnly from, DateOnly to, string note)
    { if(from>to || to.DayNumber-from.DayNumber>365 || note.Length>500 || from.Year<1900 || to.Year>2199) throw new ClientException("ScheduleInvalid"); using var db=Open(); using var tx=db.BeginTransaction(); var session=Current(db,tx); if(session.IsOwner || session.EmployeeId is null) throw new ClientException("InvalidCredentials"); using var c=db.CreateCommand(); c.Transaction=tx; c.Parameters.AddWithValue("$employee",session.EmployeeId.ToString()); c.Parameters.AddWithValue("$start",from.ToString("yyyy-MM-dd")); c.Parameters.AddWithValue("$end",to.ToString("yyyy-MM-dd"));
      // Dates are stored as yyyy-MM-dd text, so BETWEEN on strings follows date order. Only
      // pending or approved attendance entries with no calendar_source block the request.
      c.CommandText="SELECT count(*) FROM attendance_entries WHERE employee_id=$employee AND date BETWEEN $start AND $end AND status IN('Pending','Approved') AND calendar_source IS NULL"; if((long)c.ExecuteScalar()!>0) throw new ClientException("ScheduleLeaveConflict");
      // Two inclusive ranges overlap when each starts no later than the other ends. For example,
      // existing leave over days 10–12 and a request for days 12–15 share day 12 and conflict.
      c.CommandText="SELECT count(*) FROM employee_leave WHERE employee_id=$employee AND starts<=$end AND ends>=$start AND status IN('Pending','Approved')"; if((long)c.ExecuteScalar()!>0) throw new ClientException("ScheduleLeaveConflict");
      // The same command is reused, so $employee, $start and $end are still bound. The note is
      // stored trimmed, while the length check above counted the untrimmed text.
      var id=Guid.NewGuid(); c.Parameters.AddWithValue("$id",id.ToString()); c.Parameters.AddWithValue("$note",note.Trim()); c.CommandText="INSERT INTO employee_leave(id,employee_id,starts,ends,note,status) VALUES($id,$employee,$start,$end,$note,'Pending')"; c.ExecuteNonQuery();
      // The outbox row is written in the same transaction, so a committed request always has a
      // queued email entry. The audit entry has no previous value and records the dates with the
      // trimmed note.
      c.CommandText="INSERT INTO leave_email_outbox(request_id) VALUES($id)";c.ExecuteNonQuery();Audit(db,tx,id.ToString(),"LeaveRequested",session.Actor,null,JsonSerializer.Serialize(new{from,to,note=note.Trim()})); tx.Commit(); }
    /// <summary>
    /// Management means the owner, or a supervisor deciding someone else's leave. Anyone else may
    /// only cancel their own pending request. Only pending requests change, except that management
    /// may cancel an approved one. Approval re-reads the stored range and fails if it now holds any
    /// work booking or any pending or approved attendance entry, whatever its calendar_source. The
    /// reason must be 1–500 characters after trimming.
    /// </summary>
    public void DecideLeave(Guid id,string status,string reason)
    { if(status is not("Approved" or "Rejected" or "Cancelled") || reason.Trim().Length is<1 or>500) throw new ClientException("ScheduleReasonRequired"); using var db=Open(); using var tx=db.BeginTransaction(); var session=Current(db,tx); using var c=db.CreateCommand();c.Transaction=tx;c.Parameters.AddWithValue("$id",id.ToString())
      ;c.CommandText="SELECT employee_id,status,starts,ends FROM employee_leave WHERE id=$id"; string employee,current,start,end; using(var r=c.ExecuteReader()){if(!r.Read()) throw new ClientException("WorkforceChanged");employee=r.GetString(0);current=r.GetString(1);start=r.GetString(2);end=r.GetString(3);} bool management=session.IsOwner || (session.IsSupervisor && employee!=session.EmployeeId.ToString()); if(!management && !(status=="Cancelled" && employee==session.EmployeeId.ToString() && current=="Pending")) throw new ClientException("ManagementOnly"); if(current!="Pending" && !(management && current=="Approved" && status=="Cancelled")) throw new ClientException("WorkforceChanged"); if(status=="Approved")
      {c.Parameters.AddWithValue("$employee",employee);c.Parameters.AddWithValue("$start",start);c.Parameters.AddWithValue("$end",end)
      ;c.CommandText="SELECT (SELECT count(*) FROM work_bookings WHERE employee_id=$employee AND date BETWEEN $start AND $end) + (SELECT count(*) FROM attendance_entries WHERE employee_id=$employee AND date BETWEEN $start AND $end AND status IN('Pending','Approved'))"; if((long)c.ExecuteScalar()!>0) throw new ClientException("ScheduleLeaveConflict");} c.Parameters.AddWithValue("$status",status);c.Parameters.AddWithValue("$reason",reason.Trim());c.CommandText="UPDATE employee_leave SET status=$status,decision_reason=$reason WHERE id=$id";c.ExecuteNonQuery();Audit(db,tx,id.ToString(),"LeaveDecision",session.Actor,current,JsonSerializer.Serialize(new{status,reason=reason.Trim()})); tx.Commit(); }
    public IReadOnlyList<EmploymentCustomer> FindEmploymentCustomers(string search)
    {
        // The search is cut to 200 characters before normalizing, then split on whitespace into at
        // most 12 terms. An empty search gives no terms, so only the base filters apply.
        Owner();var terms=CustomerStore.NormalizeSearch(search[..Math.Min(search.Length,200)]).Split((char[]?)null,StringSplitOptions.RemoveEmptyEntries).Take(12).ToArray();
        // These base filters match the conditions LinkEmploymentCustomer checks again when it
        // writes. Only customers not yet tied to an employee or owner account, and neither service
        // nor inactive, are offered.
        using var db=Open();using var c=db.CreateCommand();var parts=new List<string>{"employee_id IS NULL","owner_account_id IS NULL","is_service=0","is_inactive=0"};
        // Every term must match, because the parts are joined with AND. A term matches as a
        // substring of either search column, or as the exact customer number.
        for(var i=0;i<terms.Length;i++){parts.Add($"(instr(search_text,$q{i})>0 OR instr(nickname_search,$q{i})>0 OR CAST(number AS TEXT)=$q{i})");c.Parameters.AddWithValue("$q"+i,terms[i]);}
        // Only the numbered $q parameters carry user text into the SQL. Results are sorted by name
        // without case, then by number, and capped at 50.
        c.CommandText="SELECT id,revision,number,first_name,last_name,phone,email,nickname FROM customers WHERE "+string.Join(" AND ",parts)+" ORDER BY first_name COLLATE NOCASE,last_name COLLATE NOCASE,number LIMIT 50";
        var result=new List<EmploymentCustomer>();using var r=c.ExecuteReader();while(r.Read())result.Add(new(Guid.Parse(r.GetString(0)),r.GetInt64(1),r.GetInt64(2),r.GetString(3),r.GetString(4),r.GetString(5),r.GetString(6),r.GetString(7)));return result;
    }
    static void LinkEmploymentCustomer(SqliteConnection db,SqliteTransaction tx,Guid employee,Guid customer,long? revision)
    {
        // The link relies on the revision the caller read. Without one, the link is refused before
        // any query runs.
        if(revision is null)throw new ClientException("CustomerChanged");using var c=db.CreateCommand();c.Transaction=tx;
        // The eligibility filters are repeated in the WHERE clause, so a customer that was edited,
        // linked or deactivated after the search matches no row.
        c.CommandText="UPDATE customers SET employee_id=$employee WHERE id=$id AND revision=$revision AND employee_id IS NULL AND owner_account_id IS NULL AND is_service=0 AND is_inactive=0";
        c.Parameters.AddWithValue("$employee",employee.ToString());c.Parameters.AddWithValue("$id",customer.ToString());c.Parameters.AddWithValue("$revision",revision);
        // Exactly one row must change. Otherwise the caller sees CustomerChanged and its
        // transaction is not committed here.
        if(c.ExecuteNonQuery()!=1)throw new ClientException("CustomerChanged");
    }
    /// <summary>
    /// Creates the outbox and queues every request already pending. INSERT OR IGNORE against the
    /// primary key keeps a second run from adding duplicates. It then sets user_version to 15.
    /// </summary>
    internal static void EnsureLeaveEmail(SqliteConnection db){using var c=db.CreateCommand();c.CommandText="CREATE TABLE IF NOT EXISTS leave_email_outbox(request_id TEXT PRIMARY KEY REFERENCES employee_leave(id),queued_at TEXT);\nINSERT OR IGNORE INTO leave_email_outbox(request_id) SELECT id FROM employee_leave WHERE status='Pending';\nPRAGMA user_version=15;";c.ExecuteNonQuery();}
    /// <summary>
    /// Returns at most 20 unsent requests that are still pending, ordered by start date and then
    /// id. The recipient is a supervisor email from the scalar subquery, excluding the requester.
    /// With several active supervisors, the query does not order which one is taken.
    /// </summary>
    internal IReadOnlyList<LeaveNotificationRequest> PendingLeaveEmails(){using var db=Open();using var c=db.CreateCommand();c.CommandText="SELECT l.id,e.name,l.starts,l.ends,(SELECT email FROM employees WHERE is_supervisor=1 AND active=1 AND id<>l.employee_id) FROM leave_email_outbox o\nJOIN employee_leave l ON l.id=o.request_id JOIN employees e ON e.id=l.employee_id\nWHERE o.queued_at IS NULL AND l.status='Pending' ORDER BY l.starts,l.id LIMIT 20;";
        // Stored dates are parsed with the exact yyyy-MM-dd format. A missing supervisor email
        // leaves the recipient null, so the fallback below can fill it.
        var rows=new List<LeaveNotificationRequest>();using(var r=c.ExecuteReader())while(r.Read())rows.Add(new(string.Empty,Guid.Parse(r.GetString(0)),r.GetString(1),DateOnly.ParseExact(r.GetString(2),"yyyy-MM-dd",CultureInfo.InvariantCulture),DateOnly.ParseExact(r.GetString(3),"yyyy-MM-dd",CultureInfo.InvariantCulture),r.IsDBNull(4)?null:r.GetString(4),null));
        // Co-owner addresses are owner rows with no owner account, active, with non-blank email. A
        // value is kept only when MailAddress parses it and the parsed address equals the stored
        // text. Duplicates are dropped ignoring case.
        c.CommandText="SELECT email FROM employees WHERE is_owner=1 AND owner_account_id IS NULL AND active=1 AND length(trim(email))>0 ORDER BY name,id";var coOwners=new List<string>();using(var r=c.ExecuteReader())while(r.Read()){var value=r.GetString(0);if(System.Net.Mail.MailAddress.TryCreate(value,out var parsed)&&parsed.Address==value&&!coOwners.Contains(value,StringComparer.OrdinalIgnoreCase))coOwners.Add(value);}
        // Only rows without a supervisor recipient fall back. One co-owner becomes RecipientEmail,
        // several become RecipientEmails, and with none the row keeps a null recipient.
        return rows.Select(row=>row.RecipientEmail is null&&coOwners.Count>0?(coOwners.Count==1?row with{RecipientEmail=coOwners[0]}:row with{RecipientEmails=coOwners.ToArray()}):row).ToArray();
    }
    /// <summary>
    /// Sets a UTC round-trip timestamp, so PendingLeaveEmails skips this request from then on. An
    /// unknown id updates nothing.
    /// </summary>
    internal void LeaveEmailAccepted(Guid request){using var db=Open();using var c=db.CreateCommand();c.CommandText="UPDATE leave_email_outbox SET queued_at=$now WHERE request_id=$id";c.Parameters.AddWithValue("$now",DateTimeOffset.UtcNow.ToString("O"));c.Parameters.AddWithValue("$id",request.ToString());c.ExecuteNonQuery();}
    /// <summary>
    /// The day's shifts, read inside the caller's transaction: a stored day rule wins; otherwise the
    /// resolved opening, split at the second shift start when the day has two shifts and one is set.
    /// </summary>
    static WorkDay Day(SqliteConnection db, SqliteTransaction? tx, DateOnly date)
    {
        var (opening, shifts, second) = ResolveOpening(db, tx, date);
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT payload FROM work_day_rules WHERE date=$date";
        c.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
        // A stored rule replaces the opening hours completely for that date.
        if (c.ExecuteScalar() is string rule)
        {
            var custom = JsonSerializer.Deserialize<List<WorkShift>>(rule)!;
            // An empty rule list marks the day closed, and Custom is true either way. The holiday
            // still comes from the resolved opening.
            return new(date, custom.Count == 0, opening.Holiday, custom, true);
        }
        if (opening.Closed) return new(date, true, opening.Holiday, [], false);
        // A second start is used only with a shift count of 2. For example, opening 540–1080 with
        // split 780 gives shift 1 540–780 and shift 2 780–1080. With no split, one shift covers
        // the whole window.
        return new(date, false, opening.Holiday, shifts == 2 && second is { } split ? [new WorkShift(1, opening.Opens, split), new WorkShift(2, split, opening.Closes)] : [new WorkShift(1, opening.Opens, opening.Closes)], false);
    }
    /// <summary>
    /// The day's single opening window, ignoring day rules; kept even when the day is closed.
    /// </summary>
    static WorkDay OpeningWithoutOverride(SqliteConnection db, SqliteTransaction? tx, DateOnly date)
    {
        var (opening, _, _) = ResolveOpening(db, tx, date);
        // Shifts[0] of this result is the window UpdateOpeningSchedule uses as the bound for
        // shifts and requests.
        return new(date, opening.Closed, opening.Holiday, [new WorkShift(1, opening.Opens, opening.Closes)], false);
    }
    /// <summary>
    /// Unsaved hours use the defaults of ReadHours and ReadHolidayHours. Shift count and second
    /// start come from the holiday entry when it overrides the week, else from the weekday.
    /// </summary>
    static (EffectiveOpening Opening, int ShiftCount, int? SecondShiftStarts) ResolveOpening(SqliteConnection db, SqliteTransaction? tx, DateOnly date)
    {
        using var c = db.CreateCommand();
        c.Transaction = tx;
        c.CommandText = "SELECT (SELECT payload FROM opening_hours WHERE singleton=1),(SELECT payload FROM holiday_hours WHERE singleton=1)";
        using var r = c.ExecuteReader();
        r.Read();
        // With no saved week, days 0–6 are open 540–1080 with a shift count of 2 but no second
        // start. Day therefore still yields a single shift.
        var week = r.IsDBNull(0) ? Enumerable.Range(0, 7).Select(day => new OpeningDay(day, true, 540, 1080, 2, null, null, null)).ToList() : JsonSerializer.Deserialize<List<OpeningDay>>(r.GetString(0))!;
        // With no saved holiday hours, every SalonHoliday value gets both flags set, 540–1080 and
        // a shift count of 2.
        var holidays = r.IsDBNull(1) ? Enum.GetValues<SalonHoliday>().Select(x => new HolidayOpening(x, true, true, 540, 1080, 2, null)).ToList() : JsonSerializer.Deserialize<List<HolidayOpening>>(r.GetString(1))!;
        var opening = OpeningCalendar.Resolve(date, new(0, week), new(0, holidays));
        // A holiday entry supplies its own shift settings only when it does not use the weekly
        // hours.
        if (holidays.FirstOrDefault(x => x.Holiday == opening.Holiday && !x.UseWeeklyHours) is { } holiday) return (opening, holiday.ShiftCount, holiday.SecondShiftStarts);
        // Maps DayOfWeek to Monday-based indices: Sunday 0 becomes 6, Monday 1 becomes 0. Single
        // throws if the stored week lacks that day or holds it twice.
        var weekday = week.Single(x => x.Day == ((int)date.DayOfWeek + 6) % 7);
        return (opening, weekday.ShiftCount, weekday.SecondShiftStarts);
    }
    static List<OpeningScheduleDay> CaptureOpeningSchedule(SqliteConnection db, SqliteTransaction tx)
    {
        using var c = db.CreateCommand();
        c.Transaction = tx;
        // Covers every date that has a booking, a day rule or a pending booking request. UNION
        // removes repeats.
        c.CommandText = "SELECT date FROM work_bookings UNION SELECT date FROM work_day_rules UNION SELECT date FROM work_booking_requests WHERE state='Pending' ORDER BY date";
        var dates = new List<DateOnly>();
        using (var r = c.ExecuteReader())
            while (r.Read())
                dates.Add(DateOnly.ParseExact(r.GetString(0), "yyyy-MM-dd"));
        // These values must be read before the hours are written, in the same transaction.
        // UpdateOpeningSchedule compares them with what Day and OpeningWithoutOverride return
        // afterwards.
        return dates.Select(d => new OpeningScheduleDay(Day(db, tx, d), OpeningWithoutOverride(db, tx, d), DayBookings(db, tx, d), Requests(db, tx, "r.state='Pending' AND r.date=$date", ("$date", d.ToString("yyyy-MM-dd"))))).ToList();
    }

    void UpdateOpeningSchedule(
        SqliteConnection db,
        SqliteTransaction tx,
        List<OpeningScheduleDay> snapshots,
        string actor
    )
    {
        // Today comes from the local date of workClock. It decides which dates are frozen and
        // which are reworked.
        var today = DateOnly.FromDateTime(workClock.GetLocalNow().Date);
        foreach (var snapshot in snapshots)
        {
            var previousDay = snapshot.Day;
            var date = previousDay.Date;
            var day = Day(db, tx, date);
            var opening = OpeningWithoutOverride(db, tx, date);
            // The opening window is compared as well as the resulting day. A day fixed by a rule
            // still counts as changed when its bounding hours move.
            var changed =
                previousDay.Closed != day.Closed
                || !previousDay.Shifts.SequenceEqual(day.Shifts)
                || snapshot.Opening.Closed != opening.Closed
                || !snapshot.Opening.Shifts.SequenceEqual(opening.Shifts);
            if (!changed)
                continue;
            // Days up to and including today keep their previous shifts, stored as a rule; their
            // bookings and pending requests are left as they are and none of the checks below
            // apply.
            if (date <= today)
            {
                using var historic = db.CreateCommand();
                historic.Transaction = tx;
                historic.CommandText =
                    "INSERT INTO work_day_rules(date,payload) VALUES($date,$payload) ON CONFLICT(date) DO UPDATE SET payload=$payload";
                historic.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
                historic.Parameters.AddWithValue(
                    "$payload",
                    JsonSerializer.Serialize(previousDay.Shifts)
                );
                historic.ExecuteNonQuery();
                continue;
            }
            // A future date whose opening is now closed cannot keep bookings or pending requests,
            // even when a day rule would keep it open.
            if (opening.Closed && (snapshot.Bookings.Count > 0 || snapshot.Requests.Count > 0))
                throw new ClientException("ScheduleBooked");
            // A day that already had its own rule must keep every shift inside the new single
            // opening window.
            if (
                previousDay.Custom
                && day.Shifts.Any(shift =>
                    shift.Starts < opening.Shifts[0].Starts || shift.Ends > opening.Shifts[0].Ends
                )
            )
                throw new ClientException("ScheduleBooked");
            // Shift numbers still used by bookings or pending requests that the new day no longer
            // defines.
            var missingNumbers = snapshot
                .Bookings.Select(row => row.Shift)
                .Concat(snapshot.Requests.Select(row => row.Intent.Shift))
                .Where(number => !day.Shifts.Any(shift => shift.Number == number))
                .ToHashSet();
            if (missingNumbers.Count > 0)
            {
                var retained = previousDay.Shifts.ToList();
                // Only a missing shift 2 can be rebuilt, and only when the previous day does not
                // already have one; its hours span the earliest start and latest end of the
                // bookings and pending requests that still use it.
                foreach (
                    var number in missingNumbers.Where(candidate =>
                        candidate == 2 && !retained.Any(shift => shift.Number == 2)
                    )
                )
                {
                    var rows = snapshot
                        .Bookings.Where(row => row.Shift == number)
                        .Select(row => (row.Starts, row.Ends))
                        .Concat(
                            snapshot.Requests.Where(row => row.Intent.Shift == number)
                                .Select(row => (row.Intent.Starts, row.Intent.Ends))
                        )
                        .ToArray();
                    // For example, shift 2 bookings at 800–900 and a request at 850–1000 rebuild
                    // shift 2 as 800–1000.
                    retained.Add(
                        new WorkShift(number, rows.Min(row => row.Starts), rows.Max(row => row.Ends))
                    );
                }
                retained = retained.OrderBy(shift => shift.Starts).ToList();
                // After sorting by start, there must be exactly shift 1 then shift 2. Shift 2 must
                // start strictly inside the new window, otherwise nothing can be split.
                if (
                    retained.Count != 2
                    || retained[0].Number != 1
                    || retained[1].Number != 2
                    || retained[1].Starts <= opening.Shifts[0].Starts
                    || retained[1].Starts >= opening.Shifts[0].Ends
                )
                    throw new ClientException("ScheduleBooked");
                // Only the rebuilt start is kept as the boundary. With window 540–1080 and
                // boundary 800, the rule stored is 540–800 and 800–1080.
                var boundary = retained[1].Starts;
                retained =
                    [
                        new WorkShift(1, opening.Shifts[0].Starts, boundary),
                        new WorkShift(2, boundary, opening.Shifts[0].Ends),
                    ];
                using var split = db.CreateCommand();
                split.Transaction = tx;
                split.CommandText =
                    "INSERT INTO work_day_rules(date,payload) VALUES($date,$payload) ON CONFLICT(date) DO UPDATE SET payload=$payload";
                split.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
                split.Parameters.AddWithValue("$payload", JsonSerializer.Serialize(retained));
                split.ExecuteNonQuery();
                // Re-read so the day reflects the rule just written.
                day = Day(db, tx, date);
            }
            // Bookings on shift 2 move to shift 1 when the day has no shift 2.
            var bookings = snapshot
                .Bookings.Select(row =>
                    row.Shift != 2 || day.Shifts.Any(shift => shift.Number == 2)
                        ? row
                        : row with
                        {
                            Shift = 1,
                        }
                )
                .ToList();
            foreach (var row in bookings)
            {
                // Every pair is checked with OverlapsRule. A single overlap fails the whole update
                // before any booking is written.
                if (
                    bookings.Any(other =>
                        other.Id != row.Id
                        && row.OverlapsRule(
                            other.EmployeeId,
                            other.Shift,
                            other.Starts,
                            other.Ends
                        )
                    )
                )
                    throw new ClientException("AttendanceOverlap");
            }
            WriteBookings(db, tx, date, bookings);
            foreach (var request in snapshot.Requests)
            {
                var intent = request.Intent;
                // Each pending request must still point at a shift that exists.
                var current = day.Shifts.SingleOrDefault(shift => shift.Number == intent.Shift);
                if (current is null)
                    throw new ClientException("ScheduleBooked");
                // Requests on a rebuilt shift keep their own times, because the rebuilt boundary
                // may differ from the hours they asked for.
                if (missingNumbers.Contains(intent.Shift))
                    intent = intent with
                    {
                        CustomHours = true,
                    };
                // Only planned requests without custom hours or overtime follow the shift's
                // current hours.
                if (
                    !intent.CustomHours
                    && !intent.Overtime
                    && intent.Mode == CalendarAssignmentMode.Planned
                )
                    intent = intent with
                    {
                        Starts = current.Starts,
                        Ends = current.Ends,
                    };
                // Outside overtime, a request must stay within the opening window after any
                // adjustment above.
                if (
                    !intent.Overtime
                    && (
                        intent.Starts < opening.Shifts[0].Starts
                        || intent.Ends > opening.Shifts[0].Ends
                    )
                )
                    throw new ClientException("ScheduleBooked");
                // The stored basis lists the bookings, by id, the request was made against; it is
                // rebuilt from the rewritten bookings with the same ids, and the revision is
                // raised.
                using var anchorBasis = JsonDocument.Parse(request.Basis);
                var anchoredIds = anchorBasis
                    .RootElement.EnumerateArray()
                    .Select(row => row.GetProperty("Id").GetGuid())
                    .ToHashSet();
                // Bookings dropped from the rewrite fall out of the basis, because only ids still
                // present are kept.
                var basis = BookingBasis(bookings.Where(row => anchoredIds.Contains(row.Id)));
                using var update = db.CreateCommand();
                update.Transaction = tx;
                update.CommandText =
                    "UPDATE work_booking_requests SET intent=$intent,basis=$basis,revision=revision+1 WHERE id=$id";
                update.Parameters.AddWithValue("$intent", JsonSerializer.Serialize(intent));
                update.Parameters.AddWithValue("$basis", basis);
                update.Parameters.AddWithValue("$id", request.Id.ToString());
                update.ExecuteNonQuery();
            }
            // Frozen dates skip this step; each changed future date gets its own notice and audit
            // entry, with the snapshot as the old value and the new day and bookings as the new
            // one.
            CalendarChanged(db, tx, date);
            Audit(
                db,
                tx,
                date.ToString("yyyy-MM-dd"),
                "CalendarOpeningHoursUpdated",
                actor,
                JsonSerializer.Serialize(snapshot),
                JsonSerializer.Serialize(new { day, bookings })
            );
        }
    }
}
