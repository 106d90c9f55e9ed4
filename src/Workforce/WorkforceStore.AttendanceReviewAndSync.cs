/*
 * Reviews attendance entries kept in SQLite and keeps calendar-driven entries in step with the
 * work bookings. DecideAttendance changes one entry's status under an optimistic revision check.
 * The read methods return a three-month window, filtered to what the current session may see.
 * SynchronizeScheduledAttendance, which ReadAutomaticWorkClock also runs, refuses to go on if the
 * clock has moved backwards, picks the dates that need work and runs SyncWorkDay for each inside
 * one transaction, then records where it got to in work_calendar_sync. SyncWorkDay closes overdue
 * manual clock-ins, turns the unclaimed parts of each booking into System entries keyed by a
 * calendar_source string, and cancels keyed entries that no longer match a slice.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore {
    public void DecideAttendance(Guid id, long revision, string status, string reason) {
        // A reason made only of whitespace trims to zero length and is rejected, as is one longer
        // than 500 characters after trimming.
        if (status is not "Approved" and not "Rejected" and not "Cancelled" || reason.Trim().Length is < 1 or > 500) throw new ClientException("ScheduleReasonRequired");
        using var db = Open(); using var tx = db.BeginTransaction();
        var session = Current(db, tx, writer: false); var row = Attendance(db, tx, id);
        // A non-owner may act only on their own entry and only to cancel it.
        if (!session.IsOwner && (row.EmployeeId != session.EmployeeId || status != "Cancelled")) throw new ClientException("ManagementOnly");
        // An owner approving an entry that is already approved at the same revision returns
        // without writing, so a repeated approval is harmless.
        if (session.IsOwner && row.Revision == revision && row.Status == "Approved" && status == "Approved") return;
        // Since && binds tighter than ||, a stale revision always fails. Otherwise only Pending
        // entries can be decided, except that an owner may reject or cancel an approved one. A
        // non-owner can therefore cancel only a pending entry.
        if (row.Revision != revision || row.Status != "Pending" && !(session.IsOwner && row.Status == "Approved" && status is "Cancelled" or "Rejected")) throw new ClientException("WorkforceChanged");
        if (status == "Approved" && !row.Ends.HasValue) throw new ClientException("AttendanceEndRequired");
        // Only an approval is checked for overlap. For a Cover entry, the id of the person being
        // replaced is passed as well.
        if (status == "Approved") CheckActualOverlap(db, tx, row.EmployeeId, row.Kind == "Cover" ? row.ReplacesId : null, row.Date, row.Starts, row.Ends!.Value, id);
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        // Bumping the revision makes any caller still holding the old value fail with
        // WorkforceChanged.
        cmd.CommandText = "UPDATE attendance_entries SET status=$status,decision_reason=$reason,decided_by=$actor,decided_at=$now,revision=revision+1 WHERE id=$id";
        cmd.Parameters.AddWithValue("$id", id.ToString()); cmd.Parameters.AddWithValue("$status", status); cmd.Parameters.AddWithValue("$reason", reason.Trim()); cmd.Parameters.AddWithValue("$actor", session.Actor); cmd.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        // The audit records the row as it was before the update, together with the decision. The
        // commit comes last, so the update and its audit persist together or not at all.
        cmd.ExecuteNonQuery(); Audit(db, tx, id.ToString(), "AttendanceDecision", session.Actor, JsonSerializer.Serialize(row), JsonSerializer.Serialize(new { status, reason = reason.Trim() })); tx.Commit();
    }

    /// <summary>
    /// Covers the three calendar months starting with firstMonth's month. For example, any day in
    /// November gives the first of November through the last day of January. The day of firstMonth
    /// is ignored.
    /// </summary>
    private static void AttendancePeriod(DateOnly firstMonth, out DateOnly start, out DateOnly end) {
        if (firstMonth.Year < 1900 || firstMonth.Year > 2198) throw new ClientException("ScheduleInvalid");
        start = new DateOnly(firstMonth.Year, firstMonth.Month, 1); end = start.AddMonths(3).AddDays(-1);
    }

    /// <summary>
    /// The total is counted first, then one page of up to 50 rows is read, newest first. Both reads
    /// run in one transaction, so the count and the page come from the same state.
    /// </summary>
    public AttendancePage ReadAttendance(DateOnly firstMonth, int page = 1, bool ownOnly = false) {
        AttendancePeriod(firstMonth, out var start, out var end);
        using var db = Open(); using var tx = db.BeginTransaction(); var session = Current(db, tx, writer: false);
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        // Microsoft.Data.Sqlite binds the bool as 1 or 0, which the $owner=1 test relies on.
        // ownOnly lets an owner see only their own rows.
        cmd.Parameters.AddWithValue("$start", start.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$end", end.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$employee", session.EmployeeId?.ToString() ?? ""); cmd.Parameters.AddWithValue("$owner", session.IsOwner && !ownOnly);
        cmd.CommandText = "SELECT count(*) FROM attendance_entries WHERE date BETWEEN $start AND $end AND ($owner=1 OR employee_id=$employee)";
        // The requested page is clamped to the pages that exist. For example, a total of 120 gives
        // 3 pages, so a request for page 9 becomes page 3 with offset 100. A total of 0 still
        // gives page 1.
        var total = Convert.ToInt32(cmd.ExecuteScalar()); page = Math.Clamp(page, 1, Math.Max(1, (total + 49) / 50)); cmd.Parameters.AddWithValue("$offset", (page - 1) * 50);
        cmd.CommandText = $"SELECT {AttendanceColumns} FROM attendance_entries WHERE date BETWEEN $start AND $end AND ($owner=1 OR employee_id=$employee) ORDER BY date DESC,starts DESC,id LIMIT 50 OFFSET $offset";
        var rows = new List<AttendanceEntry>(); using (var r = cmd.ExecuteReader()) while (r.Read()) rows.Add(ReadAttendance(r));
        tx.Commit(); return new AttendancePage(rows, total, page);
    }

    /// <summary>
    /// Lists pending entries with no end, meaning clock-ins still running, oldest first.
    /// </summary>
    public IReadOnlyList<AttendanceEntry> ReadOpenAttendance(bool ownOnly = false) {
        using var db = Open(); using var cmd = db.CreateCommand();
        var session = Current(db, null, writer: false);
        cmd.CommandText = $"SELECT {AttendanceColumns} FROM attendance_entries WHERE status='Pending' AND ends IS NULL AND ($owner=1 OR employee_id=$employee) ORDER BY date,starts,id"; cmd.Parameters.AddWithValue("$employee", session.EmployeeId?.ToString() ?? ""); cmd.Parameters.AddWithValue("$owner", session.IsOwner && !ownOnly);
        using var r = cmd.ExecuteReader(); var rows = new List<AttendanceEntry>(); while (r.Read()) rows.Add(ReadAttendance(r)); return rows;
    }

    public AttendanceSummary ReadAttendanceSummary(DateOnly firstMonth, bool ownOnly = false) {
        AttendancePeriod(firstMonth, out var start, out var end);
        using var db = Open(); using var cmd = db.CreateCommand(); var session = Current(db, null, writer: false);
        // Approved time is summed in seconds. Measured clock timestamps are used when both exist;
        // otherwise the planned minutes times 60. The total is then divided by 60 in integer
        // arithmetic. For example, 480–1020 with no timestamps adds 32400 seconds, which is 540
        // minutes.
        cmd.CommandText = "SELECT coalesce(sum(CASE WHEN status='Approved' THEN CASE WHEN clock_started_at IS NOT NULL AND clock_ended_at IS NOT NULL THEN unixepoch(clock_ended_at)-unixepoch(clock_started_at) ELSE (ends-starts)*60 END ELSE 0 END),0)/60,sum(CASE WHEN status='Pending' THEN 1 ELSE 0 END),sum(CASE WHEN status='Pending' AND ends IS NULL THEN 1 ELSE 0 END) FROM attendance_entries WHERE date BETWEEN $start AND $end AND ($owner=1 OR employee_id=$employee)";
        cmd.Parameters.AddWithValue("$start", start.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$end", end.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$employee", session.EmployeeId?.ToString() ?? ""); cmd.Parameters.AddWithValue("$owner", session.IsOwner && !ownOnly);
        // sum yields NULL when no rows match, so both counts fall back to 0. coalesce already
        // covers the first column.
        using var r = cmd.ExecuteReader(); r.Read(); return new(r.GetInt64(0), r.IsDBNull(1) ? 0 : r.GetInt32(1), r.IsDBNull(2) ? 0 : r.GetInt32(2));
    }

    public IReadOnlyList<ReplacementNotice> ReadReplacements(DateOnly firstMonth, bool ownOnly = false) {
        AttendancePeriod(firstMonth, out var start, out var end);
        using var db = Open(); using var cmd = db.CreateCommand(); var session = Current(db, null, writer: false);
        // Returns pending or approved Cover entries. Besides owners, they are visible to the
        // person being replaced and to the person covering.
        cmd.CommandText = "SELECT replaces_id,date,shift,planned_starts,planned_ends,starts,ends,employee_name,status,replaces_name FROM attendance_entries WHERE replaces_id IS NOT NULL AND attendance_kind='Cover' AND status IN('Pending','Approved') AND date BETWEEN $start AND $end AND ($owner=1 OR (replaces_id=$employee AND attendance_kind='Cover') OR employee_id=$employee) ORDER BY date,starts";
        cmd.Parameters.AddWithValue("$start", start.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$end", end.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$employee", session.EmployeeId?.ToString() ?? ""); cmd.Parameters.AddWithValue("$owner", session.IsOwner && !ownOnly);
        // Columns are read by position, in the order of the SELECT list. Only ends may be null.
        var rows = new List<ReplacementNotice>(); using var r = cmd.ExecuteReader(); while (r.Read()) rows.Add(new(Guid.Parse(r.GetString(0)), DateOnly.ParseExact(r.GetString(1), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetInt32(5), r.IsDBNull(6) ? null : r.GetInt32(6), r.GetString(7), r.GetString(8), r.GetString(9)));
        return rows;
    }

    /// <summary>
    /// The sync runs first, so the clock state read next reflects bookings up to this moment.
    /// </summary>
    public WorkClockState ReadAutomaticWorkClock() {
        SynchronizeScheduledAttendance();
        return ReadWorkClock();
    }

    public void SynchronizeScheduledAttendance() {
        using var db = Open(); using var tx = db.BeginTransaction(); Current(db, tx, writer: false);
        // Today's roster is materialized inside the same transaction before any bookings are read.
        var today = DateOnly.FromDateTime(workClock.GetLocalNow().Date); var now = workClock.GetUtcNow(); MaterializeWeeklyRoster(db, tx, today, today);
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        cmd.CommandText = "SELECT since_date FROM work_calendar_sync WHERE singleton=1"; var since = cmd.ExecuteScalar() as string ?? today.ToString("yyyy-MM-dd");
        // If now is more than five minutes earlier than the last recorded sync, the clock is taken
        // to have gone backwards. The throw leaves the transaction uncommitted, so nothing is
        // written.
        cmd.CommandText = "SELECT last_utc FROM work_calendar_sync WHERE singleton=1"; if (DateTimeOffset.TryParse(cmd.ExecuteScalar() as string, out var lastUtc) && now < lastUtc.AddMinutes(-5)) throw new ClientException("ClockChanged");
        cmd.Parameters.AddWithValue("$since", since); cmd.Parameters.AddWithValue("$today", today.ToString("yyyy-MM-dd"));
        // UNION removes duplicate dates. Dates of pending calendar entries are included whatever
        // their age, so running slices keep being revisited until they finish.
        cmd.CommandText = "SELECT DISTINCT date FROM work_bookings WHERE date BETWEEN $since AND $today UNION SELECT date FROM work_calendar_revisions WHERE dirty=1 AND date<=$today UNION SELECT date FROM attendance_entries WHERE calendar_source IS NOT NULL AND status='Pending'";
        // All dates are collected before any day is synced, so the reader is closed before the
        // writes below.
        var dates = new List<DateOnly>(); using (var r = cmd.ExecuteReader()) while (r.Read()) dates.Add(DateOnly.ParseExact(r.GetString(0), "yyyy-MM-dd"));
        foreach (var date in dates) SyncWorkDay(db, tx, date, now);
        // The marker moves to today, so the next run starts its booking scan from today's date.
        cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$today", today.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$now", now.ToString("O")); cmd.CommandText = "INSERT INTO work_calendar_sync(singleton,since_date,last_utc) VALUES(1,$today,$now) ON CONFLICT(singleton) DO UPDATE SET since_date=$today,last_utc=$now";
        cmd.ExecuteNonQuery(); tx.Commit();
    }

    /// <summary>
    /// Rebuilds one date's calendar entries. Moment, dayMinutes and the desired set are shared by
    /// the three passes below.
    /// </summary>
    private void SyncWorkDay(SqliteConnection db, SqliteTransaction tx, DateOnly date, DateTimeOffset now) {
        // Minutes are turned into instants using the local offset in force at that minute.
        DateTimeOffset Moment(int minute) { var local = date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute); return new DateTimeOffset(local, workClock.LocalTimeZone.GetUtcOffset(local)); }
        // Now in minutes from this date's midnight: past 1440 on earlier days, negative on later ones.
        var dayMinutes = (int)Math.Floor((now - Moment(0)).TotalMinutes);
        var bookings = DayBookings(db, tx, date);
        var desired = new HashSet<string>();
        using var cmd = db.CreateCommand(); cmd.Transaction = tx; cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd"));
        // These are manual entries (no calendar_source) that are still open and have a planned
        // end.
        cmd.CommandText = $"SELECT {AttendanceColumns} FROM attendance_entries WHERE date=$date AND calendar_source IS NULL AND status='Pending' AND ends IS NULL AND planned_ends IS NOT NULL";
        var clocked = new List<AttendanceEntry>(); using (var r = cmd.ExecuteReader()) while (r.Read()) clocked.Add(ReadAttendance(r));
        // Manual clock-ins left open past their planned end are closed at the planned end and
        // approved by System. PlannedEnds is compared against dayMinutes.
        foreach (var old in clocked.Where(a => a.PlannedEnds <= dayMinutes)) {
            // dayMinutes is relative to this date. A sync at 09:30 gives 570 today, but 2010 for
            // yesterday, so every open entry from yesterday is closed.
            cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$id", old.Id.ToString()); cmd.Parameters.AddWithValue("$end", old.PlannedEnds!.Value); cmd.Parameters.AddWithValue("$at", Moment(old.PlannedEnds!.Value).ToString("O"));
            cmd.CommandText = "UPDATE attendance_entries SET ends=$end,clock_ended_at=$at,status='Approved',decided_by='System',decided_at=$at,revision=revision+1 WHERE id=$id"; cmd.ExecuteNonQuery();
            Audit(db, tx, old.Id.ToString(), "AttendanceCompletedAutomatically", "System", null, JsonSerializer.Serialize(new { plannedEnds = old.PlannedEnds }));
        }
        // Bookings whose end is not after their start produce no entries.
        foreach (var booking in bookings.Where(r => r.Ends > r.Starts)) {
            cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$employee", booking.EmployeeId.ToString()); cmd.CommandText = "SELECT starts,coalesce(ends,1440) FROM attendance_entries WHERE date=$date AND (employee_id=$employee OR (replaces_id=$employee AND attendance_kind='Cover')) AND calendar_source IS NULL AND status IN('Pending','Approved') ORDER BY starts";
            var windows = new List<(int Starts, int Ends)>(); using (var r = cmd.ExecuteReader()) while (r.Read()) windows.Add((r.GetInt32(0), r.GetInt32(1)));
            var parts = new List<(int Starts, int Ends)> {(booking.Starts, booking.Ends)};
            // Each clocked or manual window of the booked person, or of someone covering them, cuts
            // the booking interval into the parts before and after it. Example: booking 480-1020
            // with a manual entry 600-720 leaves 480-600 and 720-1020. Empty pieces are dropped,
            // and open manual entries count as running to 1440.
            foreach (var window in windows) parts = parts.SelectMany(p => window.Ends > p.Starts && window.Starts < p.Ends ? new[] {(p.Starts, Math.Min(p.Ends, window.Starts)), (Math.Max(p.Starts, window.Ends), p.Ends)}.Where(b => b.Item2 > b.Item1) : new[] {p}).ToList();
            foreach (var (starts, ends) in parts) {
                // Slices that have not started yet are skipped. With now at minute 570 and parts
                // 480–600 and 720–1020, the first becomes Pending and the second waits for a later
                // sync.
                var start = Moment(starts); var end = Moment(ends); if (start > now) continue;
                // The key contains the date, employee, bounds and kind, so changing any of them
                // yields a new key. It is added to desired before the skip checks, so slices that
                // are left unchanged are not cancelled below.
                var source = $"{date:yyyy-MM-dd}:{booking.EmployeeId:D}:{starts}:{ends}:{booking.Kind}"; desired.Add(source);
                // The id comes from a hash of the key, so the same slice always gets the same
                // Guid.
                var clockId = new Guid(SHA256.HashData(Encoding.UTF8.GetBytes("RalvaTec.Calendar:" + source)).AsSpan(0, 16)); var finished = end <= now;
                cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$source", source); cmd.CommandText = "SELECT id,status,decided_by FROM attendance_entries WHERE calendar_source=$source";
                // Only a rejection or cancellation made by someone other than System counts as a
                // lasting decision. System's own "Calendar changed" cancellations can be revived.
                string? existing = null, oldStatus = null; var decided = false; using (var r = cmd.ExecuteReader()) if (r.Read()) { existing = r.GetString(0); oldStatus = r.GetString(1); decided = oldStatus is "Rejected" or "Cancelled" && r.GetString(2) != "System"; }
                // A slice already in its target state is skipped, so repeated syncs do not bump
                // the revision or write duplicate audit entries; one rejected or cancelled by a
                // person keeps that decision.
                var target = finished ? "Approved" : "Pending"; if (oldStatus == target || decided) continue;
                cmd.Parameters.Clear();
                // ends and clock_ended_at stay null until the slice's end has passed. The update
                // then fills them in and approves the slice.
                cmd.Parameters.AddWithValue("$id", clockId.ToString()); cmd.Parameters.AddWithValue("$source", source); cmd.Parameters.AddWithValue("$employee", booking.EmployeeId.ToString()); cmd.Parameters.AddWithValue("$name", booking.Name); cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); cmd.Parameters.AddWithValue("$starts", starts); cmd.Parameters.AddWithValue("$ends", finished ? ends : DBNull.Value);
                cmd.Parameters.AddWithValue("$shift", booking.Shift); cmd.Parameters.AddWithValue("$plannedEnd", ends); cmd.Parameters.AddWithValue("$kind", booking.Kind); cmd.Parameters.AddWithValue("$status", target); cmd.Parameters.AddWithValue("$startAt", start.ToString("O")); cmd.Parameters.AddWithValue("$endAt", finished ? end.ToString("O") : DBNull.Value); cmd.Parameters.AddWithValue("$now", now.ToString("O"));
                if (existing is null) cmd.CommandText = "INSERT INTO attendance_entries(id,employee_id,employee_name,date,starts,ends,shift,planned_starts,planned_ends,reason,status,created_by,created_at,decided_by,decided_at,attendance_kind,clock_started_at,clock_ended_at,calendar_source)\nVALUES($id,$employee,$name,$date,$starts,$ends,$shift,$starts,$plannedEnd,'Calendar',$status,'System',$now,'System',$now,$kind,$startAt,$endAt,$source)";
                else cmd.CommandText = "UPDATE attendance_entries SET ends=$ends,status=$status,clock_ended_at=$endAt,decided_by='System',decided_at=$now,revision=revision+1 WHERE calendar_source=$source";
                // The audit stores the previous status, which is null for a new entry, and the
                // target status.
                cmd.ExecuteNonQuery(); Audit(db, tx, clockId.ToString(), finished ? "AttendanceCompletedAutomatically" : "AttendanceStartedAutomatically", "System", oldStatus, target);
            }
        }
        // Active calendar entries for this date whose key was not produced in this pass are
        // cancelled. For example, if a booking moves from 480–1020 to 540–1020, the old key's
        // entry is cancelled and a new one takes its place.
        cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); cmd.CommandText = "SELECT id,calendar_source FROM attendance_entries WHERE date=$date AND calendar_source IS NOT NULL AND status IN('Pending','Approved')";
        var gone = new List<(string Id, string Source)>(); using (var r = cmd.ExecuteReader()) while (r.Read()) gone.Add((r.GetString(0), r.GetString(1)));
        foreach (var (id, source) in gone.Where(r => !desired.Contains(r.Source))) {
            cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$id", id); cmd.Parameters.AddWithValue("$now", now.ToString("O")); cmd.CommandText = "UPDATE attendance_entries SET status='Cancelled',decision_reason='Calendar changed',decided_by='System',decided_at=$now,revision=revision+1 WHERE id=$id"; cmd.ExecuteNonQuery();
            Audit(db, tx, id, "AttendanceScheduleCorrected", "System", source, "null");
        }
        // Clearing the flag drops this date from later syncs unless its bookings fall in the
        // scanned range or a pending calendar entry remains.
        cmd.Parameters.Clear(); cmd.Parameters.AddWithValue("$date", date.ToString("yyyy-MM-dd")); cmd.CommandText = "UPDATE work_calendar_revisions SET dirty=0 WHERE date=$date"; cmd.ExecuteNonQuery();
    }
}
