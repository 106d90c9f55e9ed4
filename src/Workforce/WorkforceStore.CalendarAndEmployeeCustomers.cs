/*
 * Applies calendar booking changes for one date inside one SQLite transaction, and keeps customer
 * accounts linked to employees and owner accounts in step with those tables. ApplyBookingIntent
 * checks an intent, which may be a pending request being confirmed or edited, and builds the day's
 * new booking list. WriteBookings then stores that list by deleting the date's rows and inserting
 * them again, merging adjoining blocks. RemoveCalendarOvertime follows the same read, check and
 * write path for a single overtime row. After committing, both call SynchronizeScheduledAttendance
 * outside the transaction. The customer methods read, create or update customer rows keyed by
 * employee_id or owner_account_id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Workforce;

public sealed partial class WorkforceStore
{
    /// <summary>
    /// Runs one of three ways. With confirmingRequest, a pending request is replayed as its
    /// creator, and requestRevision must equal the request's Revision. When intent.EditBooking
    /// names a pending request, that request is revised. Otherwise the intent is applied directly.
    /// Every failure throws ClientException before the commit, so nothing partial is written.
    /// </summary>
    void ApplyBookingIntent(BookingIntent intent,
        Guid? confirmingRequest = null,long requestRevision = 0)
    {
        using var db = Open();
        using var tx = db.BeginTransaction();
        var user = Current(db,tx,false);
        // session keeps the signed-in user so the request decision can be recorded under them,
        // while user may be replaced below by the request's author.
        var session = user;
        WorkBookingRequest? confirming = null,editing = null;
        if(confirmingRequest is { } requestId)
        {
            confirming = BookingRequest(db,tx,requestId);
            if(confirming.State != "Pending" || confirming.Revision != requestRevision)
                throw new ClientException("WorkforceChanged");
            if(user.EmployeeId != confirming.EmployeeId)
                throw new ClientException("BookingConfirmAssigneeOnly");
            user = BookingAuthor(db,tx,confirming.CreatorId);
            // The expected revision is refreshed to the current calendar revision so the revision
            // check further down passes. Staleness of a confirmed request is caught instead by
            // comparing booking bases.
            intent = confirming.Intent with{ExpectedRevision = CalendarRevision(db,tx,confirming.Date)};
        }
        else if(intent.EditBooking is { } edited &&
            FindBookingRequest(db,tx,edited) is { } pending)
        {
            if(pending.Date != intent.Date)throw new ClientException("WorkforceChanged");
            if(pending.State != "Pending" || !CanEditProposal(user,pending))
                throw new ClientException("BookingLocked");
            // Keeps the pending request's original EditBooking target, so a revision of a proposal
            // cannot change which booking it replaces.
            intent = intent with{EditBooking = pending.Intent.EditBooking};
            editing = pending;
        }
        var (date,shift,starts,ends,employee,expected,overtime,custom,requestedMode,edit) = intent;
        // starts and ends are minutes after local midnight, within 0..1440 and with starts < ends.
        // For example, 480..1020 is 08:00 to 17:00.
        if(date.Year is < 1900 or > 2198 || starts < 0 || ends > 1440 || starts >= ends)
            throw new ClientException("ScheduleInvalid");
        // Bounds date in local time; never persist nonexistent local times.
        if(workClock.LocalTimeZone.IsInvalidTime(
                date.ToDateTime(TimeOnly.MinValue).AddMinutes(starts)) ||
            workClock.LocalTimeZone.IsInvalidTime(
                date.ToDateTime(TimeOnly.MinValue).AddMinutes(ends)))
            throw new ClientException("ScheduleInvalidTime");
        var day = Day(db,tx,date);
        var target = day.Shifts.SingleOrDefault(s => s.Number == shift);
        if(day.Closed || target is null)throw new ClientException("ScheduleOutsideHours");
        // Example: no requested mode, overtime false and date equal to today gives Cover. A future
        // date with the same inputs gives Planned.
        var today = DateOnly.FromDateTime(workClock.GetLocalNow().Date);
        // Without an explicit mode, overtime implies Overtime, today implies Cover and any
        // other date Planned; the mode must still agree with the overtime flag.
        var assignmentMode = requestedMode ?? (overtime ? CalendarAssignmentMode.Overtime
            : date == today ? CalendarAssignmentMode.Cover : CalendarAssignmentMode.Planned);
        // Enum.IsDefined rejects integer values cast into the enum that name no member.
        if(!Enum.IsDefined(assignmentMode) ||
            (assignmentMode == CalendarAssignmentMode.Overtime) != overtime)
            throw new ClientException("ScheduleInvalid");
        if(date > today && assignmentMode != CalendarAssignmentMode.Planned)
            throw new ClientException("CalendarTodayOnly");
        var planningWindow = assignmentMode == CalendarAssignmentMode.Planned;
        // Custom hours are bounded by the first shift of the opening without override rather than
        // by the target shift. Overtime is not bounded by opening hours at all.
        var staffingOpening = custom ? OpeningWithoutOverride(db,tx,date).Shifts[0] : target;
        if(!overtime && (starts < staffingOpening.Starts || ends > staffingOpening.Ends))
            throw new ClientException("ScheduleOutsideHours");
        // A non-custom Planned booking must cover the shift's hours exactly.
        if(planningWindow && !custom && (starts != target.Starts || ends != target.Ends))
            throw new ClientException("CalendarCustomHoursRequired");
        // Optimistic concurrency: the caller's calendar revision must still be current.
        if(CalendarRevision(db,tx,date) != expected)
            throw new ClientException("WorkforceChanged");
        var rows = DayBookings(db,tx,date);
        WorkBooking? editRow = edit switch{
            { } editId => rows.SingleOrDefault(b => b.Id == editId),
            _ => null};
        // An edit id that matches no row of this date means the booking changed or moved.
        if(edit is not null && editRow is null)throw new ClientException("WorkforceChanged");
        if(editRow is not null && !CanEditBooking(user,editRow))
            throw new ClientException("BookingLocked");
        if(editRow is not null && (editRow.Mode != assignmentMode ||
            editRow.Kind != (overtime ? "Overtime" : "Regular")))throw new ClientException("ScheduleInvalid");
        // Rows to replace. An edit replaces only its row. A regular booking replaces regular rows
        // of the same shift: all of them when Planned, otherwise only those overlapping [starts,
        // ends). The half-open test skips blocks that merely touch. Overtime without an edit
        // replaces nothing.
        var clear = editRow is not null ? new[]{editRow}
            : rows.Where(r => !overtime && r.Kind == "Regular" && r.Shift == shift)
                .Where(r => planningWindow || r.Starts < ends && r.Ends > starts).ToArray();
        if(clear.Any(b => !CanEditBooking(user,b)))throw new ClientException("BookingLocked");
        // The basis of the cleared rows must match the basis recorded when the request was
        // proposed, so a confirmation cannot overwrite bookings that changed in the meantime.
        var basis = BookingBasis(clear);
        if(confirming is not null && basis != confirming.Basis)
            throw new ClientException("WorkforceChanged");
        // The request being confirmed or edited is passed so that its own reservation is not
        // counted as a conflict.
        CheckBookingReservations(db,tx,intent,confirming?.Id ?? editing?.Id);
        // Coverage is measured on the day's rows before this change. Cover and Overtime need every
        // shift already covered. A new Planned booking on a fully covered day is refused unless it
        // edits something.
        var fullShiftCovered = day.Shifts.All(s =>
            IsShiftCovered(day,rows,s.Number));
        if(assignmentMode != CalendarAssignmentMode.Planned && !fullShiftCovered)
            throw new ClientException("CalendarCoverageRequired");
        if(planningWindow && fullShiftCovered && editRow is null && editing is null)
            throw new ClientException("CalendarAlreadyStaffed");
        // Overtime needs an assignee. A regular intent with no employee only clears the selected
        // block.
        if(overtime && employee is null)throw new ClientException("EmployeeInvalid");
        using var check = db.CreateCommand();
        check.Transaction = tx;
        check.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
        // The assignee must be active and not on pending or approved leave spanning the date.
        // Comparing yyyy-MM-dd strings orders them as dates.
        if(employee is { } employeeId)
        {
            check.Parameters.AddWithValue("$employee",employeeId.ToString());
            check.CommandText = "SELECT count(*) FROM employees WHERE id=$employee AND active=1";
            if((long)check.ExecuteScalar()! != 1)throw new ClientException("EmployeeInvalid");
            check.CommandText = "SELECT count(*) FROM employee_leave WHERE employee_id=$employee " +
                "AND starts<=$date AND ends>=$date AND status IN('Pending','Approved')";
            if((long)check.ExecuteScalar()! > 0)throw new ClientException("ScheduleLeaveConflict");
        }
        // Regular schedules never overwrite manually regulated attendance.
        if(!overtime)foreach(var removed in clear.Where(r =>
            employee is not { } intended || r.EmployeeId != intended)){
            // Checks each cleared row held by someone other than the new assignee, or every
            // cleared row when unassigning. Open attendance entries count as running to 1440.
            using var regulated = db.CreateCommand();
            regulated.Transaction = tx;
            regulated.CommandText = "SELECT count(*) FROM attendance_entries WHERE date=$date " +
                "AND employee_id=$employee AND calendar_source IS NULL AND status IN('Pending','Approved') " +
                "AND starts<$end AND coalesce(ends,1440)>$start";
            regulated.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
            regulated.Parameters.AddWithValue("$employee",removed.EmployeeId.ToString());
            // A planned assignment or an edit drops the whole row, so its whole window is checked.
            regulated.Parameters.AddWithValue("$start",planningWindow || editRow is not null ? removed.Starts : starts);
            regulated.Parameters.AddWithValue("$end",planningWindow || editRow is not null ? removed.Ends : ends);
            // Any overlapping attendance entry without a calendar source aborts the whole change
            // rather than removing its booking.
            if((long)regulated.ExecuteScalar()! > 0)throw new ClientException("CalendarManualReviewRequired");
        }
        // Only the matching shift block is replaced; overtime is never removed by accident.
        var final = new List<WorkBooking>();
        foreach(var row in rows)
        {
            // Uses the same selection as the cleared rows, so the blocks checked for manual
            // attendance are the ones dropped or trimmed here.
            var clearing = row.Id == editRow?.Id || !overtime && editRow is null &&
                row.Kind == "Regular" && row.Shift == shift &&
                (planningWindow || row.Starts < ends && row.Ends > starts);
            if(!clearing){final.Add(row);continue;}
            // A planned assignment or an edited booking replaces the whole window.
            if(planningWindow || editRow is not null)continue;
            // Cover trimming example: an existing row 480..1020, replaced over 600..720, leaves
            // 480..600 and 720..1020, each with a new id and revision + 1.
            if(row.Starts < starts)
                final.Add(row with{Ends = starts,Id = Guid.NewGuid(),Revision = row.Revision + 1});
            if(row.Ends > ends)
                final.Add(row with{Starts = ends,Id = Guid.NewGuid(),Revision = row.Revision + 1});
        }
        // Checked against the final list, so trimmed remnants count. The assignee may not overlap
        // any of their own bookings, and a regular booking may not overlap another regular one on
        // the same shift.
        if(employee is { } assignee)
        {
            // Overlap applies across regular and overtime.
            if(final.Any(b => (b.EmployeeId == assignee ||
                    (!overtime && b.Kind == "Regular" && b.Shift == shift)) &&
                    b.Starts < ends && b.Ends > starts))throw new ClientException("AttendanceOverlap");
            // Also re-checks that the employee is active and supplies the name stored on the
            // booking.
            var employeeName = PlanningName(db,tx,assignee);
            // An ordinary employee assigning someone else only saves a proposal, together with its
            // resolved mode and basis. No bookings, audit entry or attendance sync are written on
            // this path.
            if(confirming is null && assignee != user.EmployeeId && !user.IsOwner &&
                !user.IsSupervisor)
            {
                // Employees may only propose bookings for others.
                SaveBookingProposal(db,tx,user,intent with{Mode = assignmentMode},basis,editing);
                CalendarChanged(db,tx,date);tx.Commit();return;
            }
            // New bookings start at revision 1 and are Accepted. The creator is the request's
            // author when confirming. CustomHours is set for custom hours or any non-Planned mode.
            final.Add(new WorkBooking(assignee,employeeName,date,shift,starts,ends,
                overtime ? "Overtime" : "Regular",Guid.NewGuid(),user.EmployeeId,user.Actor,"Accepted",1,
                assignmentMode,custom || !planningWindow));
        }
        // The decision is recorded under the signed-in user. An edited proposal is cancelled
        // because its change has now been applied directly.
        if(confirming is not null)SetBookingDecision(db,tx,confirming,"Accepted",session.Actor);
        else if(editing is not null)SetBookingDecision(db,tx,editing,"Cancelled",session.Actor);
        WriteBookings(db,tx,date,final);CalendarChanged(db,tx,date);
        // The audit entry keeps the day's rows before the change and the final rows after it, as
        // JSON.
        Audit(db,tx,date.ToString("yyyy-MM-dd"),"CalendarAssignmentChanged",user.Actor,
            JsonSerializer.Serialize(rows),JsonSerializer.Serialize(
                new{mode = assignmentMode.ToString(),bookings = final}));
        // Attendance is synchronized only after the commit. If it throws, the bookings are already
        // stored.
        tx.Commit();SynchronizeScheduledAttendance();
    }
    /// <summary>
    /// Removes one overtime booking dated today or earlier. rows.Remove uses the record's value
    /// equality, so the passed booking must match a stored row in every field.
    /// </summary>
    public void RemoveCalendarOvertime(WorkBooking booking,long expectedRevision)
    {
        if(booking.Date > DateOnly.FromDateTime(workClock.GetLocalNow().Date))
            throw new ClientException("CalendarTodayOnly");
        using var db = Open();using var tx = db.BeginTransaction();
        var user = Current(db,tx,false);
        if(booking.Kind != "Overtime" || CalendarRevision(db,tx,booking.Date) != expectedRevision)
            throw new ClientException("WorkforceChanged");
        var rows = DayBookings(db,tx,booking.Date);var day = Day(db,tx,booking.Date);
        // Coverage is evaluated on the current rows, with the overtime booking still in them.
        if(!day.Shifts.All(s => IsShiftCovered(day,rows,s.Number)))
            throw new ClientException("CalendarCoverageRequired");
        if(!CanEditBooking(user,booking))throw new ClientException("BookingLocked");
        if(!rows.Remove(booking))throw new ClientException("WorkforceChanged");
        WriteBookings(db,tx,booking.Date,rows);CalendarChanged(db,tx,booking.Date);
        Audit(db,tx,booking.Date.ToString("yyyy-MM-dd"),"CalendarOvertimeRemoved",user.Actor,
            JsonSerializer.Serialize(booking),"null");
        tx.Commit();SynchronizeScheduledAttendance();
    }
    /// <summary>
    /// Returns the active employee's name, or throws EmployeeInvalid when no active employee has
    /// that id.
    /// </summary>
    static string PlanningName(SqliteConnection db,SqliteTransaction tx,Guid id)
    {
        using var command = db.CreateCommand();
        command.Transaction = tx;
        command.CommandText = "SELECT name FROM employees WHERE id=$id AND active=1";
        command.Parameters.AddWithValue("$id",id.ToString());
        return command.ExecuteScalar() as string ??
               throw new ClientException("EmployeeInvalid");
    }
    /// <summary>
    /// Replaces all of the date's rows. Within each group of the same employee, shift, kind and
    /// creator, blocks are sorted by start time and contiguous ones merge. For example, 480..600
    /// and 600..720 become 480..720, keeping the first block's id and revision and OR-ing
    /// CustomHours.
    /// </summary>
    static void WriteBookings(SqliteConnection db,SqliteTransaction tx,DateOnly date,
        IEnumerable<WorkBooking> rows)
    {
        using var command = db.CreateCommand();command.Transaction = tx;
        command.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
        command.CommandText = "DELETE FROM work_bookings WHERE date=$date";
        command.ExecuteNonQuery();
        var grouped = new List<WorkBooking>();
        foreach(var group in rows.GroupBy(r => (r.EmployeeId,r.Shift,r.Kind,r.CreatedByEmployeeId,r.CreatedBy)))
            foreach(var row in group.OrderBy(r => r.Starts))
            {
                // Only the last merged entry is compared, which works because each group's rows
                // are processed together in start order.
                var previous = grouped.LastOrDefault();
                if(previous?.EmployeeId == row.EmployeeId && previous.Shift == row.Shift &&
                    previous.Kind == row.Kind && previous.CreatedByEmployeeId ==
                        row.CreatedByEmployeeId && previous.CreatedBy == row.CreatedBy &&
                    previous.Ends == row.Starts)grouped[^1] = previous with{
                        Ends = row.Ends,CustomHours = previous.CustomHours || row.CustomHours};
                else grouped.Add(row);
            }
        foreach(var row in grouped){command.Parameters.Clear();
            command.CommandText="INSERT INTO work_bookings(date,shift,employee_id,starts,ends,kind,booking_id,creator_id,creator_name,booking_revision,assignment_mode,custom_hours) VALUES($date,$shift,$employee,$start,$end,$kind,$booking,$creator,$author,$revision,$mode,$custom)";
            command.Parameters.AddWithValue("$date",date.ToString("yyyy-MM-dd"));
            command.Parameters.AddWithValue("$shift",row.Shift);
            command.Parameters.AddWithValue("$employee",row.EmployeeId.ToString());
            command.Parameters.AddWithValue("$start",row.Starts);
            command.Parameters.AddWithValue("$end",row.Ends);
            command.Parameters.AddWithValue("$kind",row.Kind);
            // Rows without an id get a fresh one.
            command.Parameters.AddWithValue("$booking",(row.Id==Guid.Empty?Guid.NewGuid():row.Id).ToString());
            // A booking with no creating employee stores NULL.
            command.Parameters.AddWithValue("$creator",row.CreatedByEmployeeId?.ToString()??(object)DBNull.Value);
            command.Parameters.AddWithValue("$author",row.CreatedBy);
            command.Parameters.AddWithValue("$revision",row.Revision);
            command.Parameters.AddWithValue("$mode",row.Mode.ToString());
            command.Parameters.AddWithValue("$custom",row.CustomHours);
            command.ExecuteNonQuery();}
    }
    /// <summary>
    /// Owner only. Billing is read through a separate CustomerStore on the same connection string.
    /// </summary>
    public RalvaTec.Local.Storage.BillingMode EmployeeBilling
    {get{Owner();return new RalvaTec.Local.Customers.CustomerStore(connectionString,null).Billing;}}
    /// <summary>
    /// Owner only. It returns the linked customer even when that customer is inactive.
    /// </summary>
    public EmployeeCredit ReadEmployeeCredit(Guid employeeId)
    {Owner();using var db=Open();using var command=db.CreateCommand();
    command.CommandText="SELECT id FROM customers WHERE employee_id=$id";
    command.Parameters.AddWithValue("$id",employeeId.ToString());
    var id=command.ExecuteScalar() as string??throw new ClientException("CustomerChanged");
    var customers=new RalvaTec.Local.Customers.CustomerStore(connectionString,null);
    return new EmployeeCredit(customers.Get(Guid.Parse(id),DateTimeOffset.UtcNow),customers.Billing);}
    /// <summary>
    /// Only the current user's own active linked customer is returned. The transaction commits
    /// before CustomerStore reads the customer.
    /// </summary>
    public EmployeeCredit ReadOwnCredit()
    {using var db=Open();using var tx=db.BeginTransaction();
    var user=Current(db,tx,false);if(user.EmployeeId is null)throw new ClientException("InvalidCredentials");
    using var command=db.CreateCommand();command.Transaction=tx;
    command.CommandText="SELECT id FROM customers WHERE employee_id=$id AND is_inactive=0";
    command.Parameters.AddWithValue("$id",user.EmployeeId.ToString());
    var id=command.ExecuteScalar() as string??throw new ClientException("CustomerChanged");tx.Commit();
    var customers=new RalvaTec.Local.Customers.CustomerStore(connectionString,null);
    return new EmployeeCredit(customers.Get(Guid.Parse(id),DateTimeOffset.UtcNow),customers.Billing);}
    /// <summary>
    /// Makes customer links consistent. It first unlinks and resets the customers of deleted
    /// employees. It then creates customers for undeleted employees who have none. Finally it
    /// forces the owner and supervisor flags.
    /// </summary>
    static void EnsureEmployeeCustomers(SqliteConnection db)
    {using var tx=db.BeginTransaction();using var command=db.CreateCommand();
    command.Transaction=tx;command.CommandText=
        "UPDATE customers SET employee_id=NULL,is_staff=0,is_owner=0,staff_remaining=0,staff_monthly_limit=0,staff_allowance_configured=0,is_inactive=0,revision=revision+1 WHERE employee_id IN(SELECT id FROM employees WHERE deleted=1)";
    command.ExecuteNonQuery();
    // rowid order means missing accounts receive customer numbers in employee insertion order.
    command.CommandText="SELECT id,name,phone,email,active FROM employees WHERE deleted=0 AND NOT EXISTS(SELECT 1 FROM customers c WHERE c.employee_id=employees.id) ORDER BY rowid";
    var missing=new List<(string Id,string Name,string Phone,string Email,bool Active)>();
    // The reader is drained into a list before inserting, because the inserts reuse the same
    // connection.
    using(var reader=command.ExecuteReader())while(reader.Read())missing.Add((reader.GetString(0),reader.GetString(1),reader.GetString(2),reader.GetString(3),reader.GetBoolean(4)));
    // Passes no staff settings and employmentLinked false. A plain employee therefore keeps the
    // insert's defaults: not staff, no allowance.
    foreach(var person in missing)SyncEmployeeCustomer(db,tx,person.Id,person.Name,person.Phone,person.Email,
        person.Active,"System",DateTimeOffset.UtcNow,null,false);
    // Owners and supervisors never carry a staff allowance.
    command.CommandText="UPDATE customers SET is_owner=1,is_staff=1,staff_monthly_limit=0,staff_remaining=0,staff_allowance_configured=1,revision=revision+1 WHERE employee_id IN(SELECT id FROM employees WHERE is_owner=1 AND deleted=0) AND (is_owner=0 OR is_staff=0 OR staff_monthly_limit<>0 OR staff_allowance_configured=0)";
    // The WHERE clause restricts the update to rows that differ, so customer revisions are not
    // raised for no change.
    command.ExecuteNonQuery();
    // Supervisors receive the same allowance reset, while is_owner is left as it is.
    command.CommandText="UPDATE customers SET is_staff=1,staff_monthly_limit=0,staff_remaining=0,staff_allowance_configured=1,revision=revision+1 WHERE employee_id IN(SELECT id FROM employees WHERE is_supervisor=1 AND deleted=0) AND (is_staff=0 OR staff_monthly_limit<>0 OR staff_allowance_configured=0)";
    command.ExecuteNonQuery();tx.Commit();}
    /// <summary>
    /// Keeps the employee's one customer account: inserted with the next number, or updated (name, contact, search text,
    /// inactive flag) when a given customer revision still matches. Owners and supervisors carry no allowance; given staff
    /// settings store the allowance as whole sessions, the unit checkout counts down; a demoted manager must be configured again.
    /// </summary>
    static void SyncEmployeeCustomer(SqliteConnection db,SqliteTransaction tx,string employeeId,string name,string phone,string email,bool active,string actor,DateTimeOffset now,EmployeeStaffSettings? staff,bool employmentLinked)
    {using var command=db.CreateCommand();command.Transaction=tx;command.Parameters.AddWithValue("$employee",employeeId);
    command.CommandText="SELECT is_owner,is_supervisor FROM employees WHERE id=$employee";bool owner,supervisor;
    // An employee who is both owner and supervisor takes the owner branch's flags below.
    using(var reader=command.ExecuteReader()){reader.Read();owner=reader.GetBoolean(0);supervisor=reader.GetBoolean(1);}
    command.CommandText="SELECT revision FROM customers WHERE employee_id=$employee";var revision=command.ExecuteScalar() as long?;
    // A stale customer revision only fails when the customer exists and the caller supplied the
    // revision it last saw.
    if(revision is not null&&staff?.CustomerRevision is { } seen&&seen!=revision)throw new ClientException("CustomerChanged");
    // Splits at the last space. "Ana Maria Lopez" gives first name "Ana Maria" and last name
    // "Lopez". A name without a space goes entirely into the first name.
    var cut=name.LastIndexOf(' ');command.Parameters.AddWithValue("$first",cut<0?name:name[..cut]);command.Parameters.AddWithValue("$last",cut<0?"":name[(cut+1)..]);
    command.Parameters.AddWithValue("$phone",phone);command.Parameters.AddWithValue("$email",email);command.Parameters.AddWithValue("$inactive",!active);
    command.Parameters.AddWithValue("$search",RalvaTec.Local.Customers.CustomerStore.NormalizeSearch($"{name} {phone} {email}"));
    command.Parameters.AddWithValue("$actor",actor);command.Parameters.AddWithValue("$now",now.ToString("O"));
    command.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());command.Parameters.AddWithValue("$period",RalvaTec.Local.Customers.StaffWeek.Period(now));
    // The insert takes the next number as the highest existing number plus one, with zero balances
    // and non-staff defaults. Role flags are applied by the update that follows.
    command.CommandText=revision is null
        ?"INSERT INTO customers(id,first_name,last_name,phone,email,language,search_text,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,is_inactive,note,created_by,created_at,updated_by,updated_at,number,employee_id) VALUES($id,$first,$last,$phone,$email,'en',$search,0,0,0,0,0,$period,$inactive,'',$actor,$now,$actor,$now,(SELECT coalesce(max(number),0)+1 FROM customers),$employee)"
        :"UPDATE customers SET first_name=$first,last_name=$last,phone=$phone,email=$email,search_text=$search,is_inactive=$inactive,revision=revision+1,updated_by=$actor,updated_at=$now WHERE employee_id=$employee";
    command.ExecuteNonQuery();
    // Owners and supervisors get no allowance. Staff settings keep staff_remaining only when the
    // limit is unchanged and was already configured. With a previous limit of 8, a remaining 3
    // stays 3, but a new limit of 10 resets it to 10. An employment change without settings marks
    // the allowance unconfigured.
    if(owner||supervisor)command.CommandText="UPDATE customers SET is_owner=$owner,is_staff=1,staff_monthly_limit=0,staff_remaining=0,staff_allowance_configured=1 WHERE employee_id=$employee";
    else if(staff is not null)command.CommandText="UPDATE customers SET is_owner=0,is_staff=$staff,staff_monthly_limit=$limit,staff_remaining=CASE WHEN staff_monthly_limit=$limit AND staff_allowance_configured=1 THEN staff_remaining ELSE $limit END,staff_allowance_configured=1 WHERE employee_id=$employee";
    else if(employmentLinked)command.CommandText="UPDATE customers SET is_owner=0,staff_allowance_configured=0 WHERE employee_id=$employee";
    else return;
    // These parameters are added after the command text is chosen. They feed whichever update was
    // selected.
    command.Parameters.AddWithValue("$owner",owner);command.Parameters.AddWithValue("$staff",staff?.Enabled??false);command.Parameters.AddWithValue("$limit",(long)(staff?.MonthlyAllowance??0));command.ExecuteNonQuery();}
    /// <summary>
    /// Gives each owner account without one its customer account, a staff member with no allowance limit.
    /// </summary>
    internal static void EnsureOwnerCustomer(SqliteConnection db,SqliteTransaction? tx)
    {using var command=db.CreateCommand();command.Transaction=tx;
    // tx may be null, in which case the commands run without an explicit transaction.
    command.CommandText="SELECT id,username FROM accounts a WHERE NOT EXISTS(SELECT 1 FROM customers c WHERE c.owner_account_id=a.id)";
    var missing=new List<(long Id,string Name)>();using(var reader=command.ExecuteReader())while(reader.Read())missing.Add((reader.GetInt64(0),reader.GetString(1)));
    var now=DateTimeOffset.UtcNow;
    command.CommandText="INSERT INTO customers(id,first_name,last_name,phone,email,language,search_text,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,note,created_by,created_at,updated_by,updated_at,number,owner_account_id,is_owner,staff_allowance_configured) VALUES($id,$name,'','','','en',$search,0,0,1,0,0,$period,'','System',$now,'System',$now,(SELECT coalesce(max(number),0)+1 FROM customers),$account,1,1)";
    // One INSERT is reused, with its parameters cleared for each account. Each insert reads the
    // current highest number, so the new accounts get consecutive numbers.
    foreach(var (id,name) in missing){command.Parameters.Clear();command.Parameters.AddWithValue("$now",now.ToString("O"));command.Parameters.AddWithValue("$period",RalvaTec.Local.Customers.StaffWeek.Period(now));
        command.Parameters.AddWithValue("$id",Guid.NewGuid().ToString());command.Parameters.AddWithValue("$name",name);command.Parameters.AddWithValue("$search",RalvaTec.Local.Customers.CustomerStore.NormalizeSearch(name));command.Parameters.AddWithValue("$account",id);command.ExecuteNonQuery();}}
}
