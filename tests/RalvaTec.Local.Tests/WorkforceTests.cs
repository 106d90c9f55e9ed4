/*
 * Exercises the workforce side of SalonStore end to end. Each test opens a TestSalon on a fresh
 * folder as the signed-in owner, often saves a week of hours through Open, hires employees with
 * Hire, and acts as someone else by swapping s.Session to their sign-in. Most writes pass the
 * revision they expect, so tests thread revisions by hand (0 for a date with no calendar row, then
 * 1, 2, …), and a stale value gives WorkforceChanged. Time-dependent tests drive a
 * FakeTimeProvider and call SynchronizeScheduledAttendance to turn bookings into automatic
 * attendance, then check the outcome with raw SQL.
 */
using Microsoft.Extensions.Time.Testing;
using RalvaTec.Local.Storage;
using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Tests;

/// <summary>Staff, hours, calendar, attendance and leave through SalonStore.Workforce, as the owner and as employees.</summary>
public sealed class WorkforceTests
{
    // Manual attendance checks dates against the real clock, so dates are taken from it.
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Now);

    /// <summary>
    /// Builds seven open days covering minutes 0 to 1439, with the first shift ending at `second`
    /// (default 720, noon). `first` and `late` name the employees for the weekly roster, so Week(2,
    /// 600) moves shift 1's end to 10:00.
    /// </summary>
    static OpeningWeek Week(long revision, int second = 720, Guid? first = null, Guid? late = null)
        => new(revision, Enumerable.Range(0, 7).Select(d => new OpeningDay(d, false, 0, 1439, 2, second, first, late)).ToList());
    /// <summary>
    /// A fresh store's hours are at revision 1, so saving Week(1) moves them to 2; later SaveHours
    /// calls therefore pass 2.
    /// </summary>
    static TestSalon Open(TimeProvider? clock = null) { var s = new TestSalon(clock); s.Store.Workforce.SaveHours(Week(1)); return s; }
    static EmployeeInput Input(string user, EmployeeRole role = EmployeeRole.Staff, string email = "", string password = "user1234") => new(user, user, "", email, true, password, Role: role);
    /// <summary>
    /// A null id with revision 0 creates a new employee. The id is then found again by username in
    /// List.
    /// </summary>
    static Guid Hire(TestSalon s, string user, EmployeeRole role = EmployeeRole.Staff, string email = "", string password = "user1234", EmployeeStaffSettings? staff = null, Guid? customer = null)
    {
        s.Store.Workforce.SaveEmployee(null, 0, Input(user, role, email, password) with { Staff = staff, CustomerId = customer });
        return s.Store.Workforce.List().Single(e => e.Username == user).Id;
    }
    /// <summary>
    /// Works only for employees hired with the default password, which every caller here uses.
    /// </summary>
    static LocalSession SignIn(TestSalon s, string user) => s.Store.SignIn(user, "user1234").Session!;
    static string Throws(Action action) => Assert.Throws<ClientException>(action).Code;
    static (string, object?) D(DateOnly date) => ("$d", date.ToString("yyyy-MM-dd"));
    static (string, object?) E(Guid id) => ("$e", id.ToString());
    /// <summary>
    /// The per-date calendar revision, or 0 when the date has no row yet; each accepted assignment
    /// on that date adds one.
    /// </summary>
    static long Rev(TestSalon s, DateOnly date) => (long?)s.Sql("SELECT revision FROM work_calendar_revisions WHERE date=$d", D(date)) ?? 0;
    /// <summary>
    /// A UTC instant at the given minute of the day, so At(day, 600) is 10:00 UTC on that day.
    /// </summary>
    static DateTimeOffset At(DateOnly date, int minute) => new(date.ToDateTime(TimeOnly.MinValue).AddMinutes(minute), TimeSpan.Zero);

    [Fact]
    public void SchemaBuildsThePlanningTables()
    {
        using var s = new TestSalon();
        // The table's CHECK allows ends equal to starts; the store itself refuses that case in
        // ManualAttendance.
        Assert.Contains("ends>=starts", (string)s.Sql("SELECT sql FROM sqlite_master WHERE name='attendance_entries'")!);
        Assert.Equal(4L, s.Sql("SELECT count(*) FROM pragma_table_info('attendance_entries') WHERE name IN('attendance_kind','clock_started_at','clock_ended_at','calendar_source')"));
        Assert.Equal(4L, s.Sql("SELECT count(*) FROM sqlite_master WHERE name IN('employee_leave','work_day_rules','weekly_roster_versions','weekly_roster_applied')"));
        Assert.Equal(1L, s.Sql("SELECT count(*) FROM pragma_table_info('work_bookings') WHERE name='booking_id'"));
        // The owner's own customer row is created as number 1, marked as staff with its allowance
        // configured.
        Assert.Equal(1L, s.Sql("SELECT count(*) FROM customers WHERE owner_account_id=1 AND is_owner=1 AND is_staff=1 AND staff_allowance_configured=1 AND number=1"));
    }

    [Fact]
    public void OwnerSavesEmployeesWhoSignIn()
    {
        using var s = new TestSalon();
        var anna = Hire(s, "anna");
        Hire(s, "cora", EmployeeRole.CoOwner);
        Assert.True(SignIn(s, "anna").RequiresPasswordChange);
        Assert.True(SignIn(s, "cora").IsOwner);
        Assert.Equal([EmployeeRole.Staff, EmployeeRole.CoOwner], s.Store.Workforce.List().Select(e => e.Role));
        // Anna's customer row takes the next number, 2, and is not staff unless staff settings are
        // given.
        Assert.Equal(1L, s.Sql("SELECT count(*) FROM customers WHERE employee_id=$e AND first_name='anna' AND is_staff=0 AND number=2", E(anna)));
        Assert.Equal(1L, s.Sql("SELECT count(*) FROM customers c JOIN employees e ON e.id=c.employee_id WHERE e.username='cora' AND c.is_owner=1 AND c.is_staff=1"));
    }

    [Fact]
    public void SaveEmployeeRules()
    {
        using var s = new TestSalon();
        var w = s.Store.Workforce;
        var anna = Hire(s, "anna");
        // Usernames are unique against the owner's name too, and "ANNA" clashes with "anna", so
        // the check ignores case.
        Assert.Equal("UsernameTaken", Throws(() => Hire(s, TestSalon.OwnerName)));
        Assert.Equal("UsernameTaken", Throws(() => Hire(s, "ANNA")));
        // Seven characters fail while the eight-character default passes; an empty password also
        // fails.
        Assert.Equal("EmployeePasswordRules", Throws(() => Hire(s, "dan", password: "1234567")));
        Assert.Equal("EmployeePasswordRules", Throws(() => Hire(s, "dan", password: "")));
        Assert.Equal("SupervisorEmailRequired", Throws(() => Hire(s, "dan", EmployeeRole.SalonManager)));
        // Anna was just created at revision 1, so passing 2 is stale.
        Assert.Equal("WorkforceChanged", Throws(() => w.SaveEmployee(anna, 2, Input("anna"))));
        Assert.Equal("EmployeeInvalid", Throws(() => w.SaveEmployee(anna, 1, Input("anna") with { CustomerId = Guid.NewGuid() })));
        var mia = Hire(s, "mia", EmployeeRole.SalonManager, "mia@example.org");
        Hire(s, "max", EmployeeRole.SalonManager, "max@example.org");
        // After max is hired, mia is at revision 2 and not supervisor, and one
        // SalonSupervisorChanged event is logged for her.
        Assert.Equal((false, 2L), w.List().Where(e => e.Id == mia).Select(e => (e.IsSupervisor, e.Revision)).Single());
        Assert.Equal(1L, s.Sql("SELECT count(*) FROM workforce_events WHERE action='SalonSupervisorChanged' AND entity_id=$e", E(mia)));
    }

    [Fact]
    public void SignInAndSessionRules()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        using var s = new TestSalon(clock);
        var w = s.Store.Workforce;
        var owner = s.Session;
        var anna = Hire(s, "anna");
        // An inactive employee used below to show that sign-in refuses them with the generic code.
        w.SaveEmployee(null, 0, Input("off") with { Active = false });
        var a = s.Session = SignIn(s, "anna");
        Assert.Equal("ManagementOnly", Throws(() => w.List()));
        Assert.Equal("ManagementOnly", Throws(() => w.SaveHours(Week(1))));
        s.Session = owner;
        // The owner re-saving anna bumps her revision, and her existing session then ends on the
        // next workforce call.
        w.SaveEmployee(anna, 1, Input("anna"));
        s.Session = a;
        Assert.Equal("EmployeeSessionEnded", Throws(w.CheckSession));
        Assert.Equal("EmployeeSessionEnded", Throws(() => w.ReadWorkClock()));
        // A 129-character password is refused before it is checked, so it does not count as a
        // failed attempt.
        Assert.Equal("InvalidCredentials", s.Store.SignIn("anna", new string('x', 129)).ErrorCode);
        Assert.Equal(0L, s.Sql("SELECT failed_attempts FROM employees WHERE id=$e", E(anna)));
        Assert.Equal("InvalidCredentials", s.Store.SignIn("nobody", "user1234").ErrorCode);
        Assert.Equal("InvalidCredentials", s.Store.SignIn("off", "user1234").ErrorCode);
        // Five wrong passwords lock the account; 31 seconds later the correct password works
        // again.
        for (var i = 0; i < 5; i++) s.Store.SignIn("anna", "wrong-pass");
        Assert.Equal("LoginLocked", s.Store.SignIn("anna", "user1234").ErrorCode);
        clock.Advance(TimeSpan.FromSeconds(31));
        Assert.NotNull(SignIn(s, "anna"));
    }

    [Fact]
    public void OpeningAndHolidayHoursRoundTrip()
    {
        using var s = Open();
        var w = s.Store.Workforce;
        var week = w.ReadHours();
        // The revision is 2 because Open already saved once; the saved days read back unchanged.
        Assert.Equal(2, week.Revision);
        Assert.Equal(Week(1).Days, week.Days);
        var holidays = w.ReadHolidayHours();
        // Every holiday is switched from weekly hours to closed; the holiday list has its own
        // revision, which goes from 1 to 2.
        var closed = holidays.Days.Select(h => h with { UseWeeklyHours = false, Closed = true }).ToList();
        w.SaveHolidayHours(holidays with { Days = closed });
        Assert.Equal(2, w.ReadHolidayHours().Revision);
        Assert.Equal(closed, w.ReadHolidayHours().Days);
    }

    [Fact]
    public void HoursRulesAndPendingProposalSurvivesNewHours()
    {
        using var s = Open();
        var w = s.Store.Workforce;
        var owner = s.Session;
        var ben = Hire(s, "ben");
        var anna = Hire(s, "anna");
        var day = Today.AddDays(3);
        // A week with only six days is refused.
        Assert.Equal("OpeningHoursInvalid", Throws(() => w.SaveHours(new(2, Week(2).Days.Take(6).ToList()))));
        Assert.Equal("WorkforceChanged", Throws(() => w.SaveHours(Week(1))));
        w.AssignCalendarInterval(day, 1, 0, 720, ben, 0);
        // Closing every day while ben holds a booking three days ahead is refused.
        Assert.Equal("ScheduleBooked", Throws(() => w.SaveHours(new(2, Week(2).Days.Select(d => d with { Closed = true }).ToList()))));
        // W6: ben proposes anna for his shift; new hours re-time the proposal, which can still be accepted.
        s.Session = SignIn(s, "ben");
        // A staff member assigning someone else to their own booking creates a pending proposal,
        // not a booking, so the calendar revision stays at 1.
        w.AssignCalendarInterval(day, 1, 0, 720, anna, 1);
        s.Session = owner;
        w.SaveHours(Week(2, 600));
        s.Session = SignIn(s, "anna");
        var request = w.ReadOwnBookingRequests().Single();
        Assert.Equal(600, request.Intent.Ends);
        w.DecideWorkBooking(request.Id, request.Revision, true);
        // After acceptance the booking on that day belongs to anna.
        Assert.Equal(anna.ToString(), s.Sql("SELECT employee_id FROM work_bookings WHERE date=$d", D(day)));
    }

    [Fact]
    public void WeeklyRosterFillsTwelveMonths()
    {
        using var s = Open();
        var w = s.Store.Workforce;
        var anna = Hire(s, "anna");
        var ben = Hire(s, "ben");
        var from = Today.AddDays(1);
        // The same employee in both roster slots is a duplicate, and a roster start date in the
        // past is refused.
        Assert.Equal("WeeklyRosterDuplicate", Throws(() => w.SaveHours(Week(2, first: anna, late: anna), from)));
        Assert.Equal("WeeklyRosterDateInvalid", Throws(() => w.SaveHours(Week(2, first: anna, late: ben), Today.AddDays(-1))));
        w.SaveHours(Week(2, first: anna, late: ben), from);
        // The roster fills every date from `from` through the same date twelve months on,
        // inclusive; for example, from 2025-01-10 to 2026-01-10 is 365 days apart, so 366 rows.
        var days = (long)(from.AddMonths(12).DayNumber - from.DayNumber + 1);
        Assert.Equal(days, s.Sql("SELECT count(*) FROM weekly_roster_applied"));
        // Anna takes shift 1 on every filled date as a planned regular booking, and ben takes
        // shift 2.
        Assert.Equal(days, s.Sql("SELECT count(*) FROM work_bookings WHERE employee_id=$e AND shift=1 AND kind='Regular' AND assignment_mode='Planned'", E(anna)));
        Assert.Equal(days, s.Sql("SELECT count(*) FROM work_bookings WHERE employee_id=$e AND shift=2", E(ben)));
    }

    [Fact]
    public void CalendarBookingsAndProposals()
    {
        using var s = Open();
        var w = s.Store.Workforce;
        var anna = Hire(s, "anna");
        var ben = Hire(s, "ben");
        LocalSession a = SignIn(s, "anna"), b = SignIn(s, "ben");
        var day = Today.AddDays(3);
        // The owner's assignment is a direct booking: the revision goes from 0 to 1.
        w.AssignCalendarInterval(day, 1, 0, 720, ben, 0);
        Assert.Equal(1, Rev(s, day));
        s.Session = b;
        w.AssignCalendarInterval(day, 1, 0, 720, anna, 1);
        Assert.Equal("Pending", s.Sql("SELECT state FROM work_booking_requests"));
        s.Session = a;
        var request = w.ReadOwnBookingRequests().Single();
        w.DecideWorkBooking(request.Id, request.Revision, true);
        Assert.Equal(anna.ToString(), s.Sql("SELECT employee_id FROM work_bookings WHERE date=$d", D(day)));
        // Still as anna, who now holds the booking, proposing ben creates a second request that
        // ben rejects.
        w.AssignCalendarInterval(day, 1, 0, 720, ben, Rev(s, day));
        s.Session = b;
        request = w.ReadOwnBookingRequests().Single();
        w.DecideWorkBooking(request.Id, request.Revision, false);
        s.Session = a;
        // Anna proposes ben again and then withdraws it herself, leaving one request in each final
        // state in creation order.
        w.AssignCalendarInterval(day, 1, 0, 720, ben, Rev(s, day));
        request = w.ReadOwnBookingRequests().Single(r => r.State == "Pending");
        w.CancelWorkBookingProposal(request.Id, request.Revision);
        Assert.Equal("Accepted,Rejected,Cancelled", s.Sql("SELECT group_concat(state) FROM (SELECT state FROM work_booking_requests ORDER BY rowid)"));
    }

    [Fact]
    public void CalendarRules()
    {
        var clock = new FakeTimeProvider(DateTimeOffset.UtcNow);
        // Berlin time makes local dates and daylight-saving gaps depend on that zone rather than
        // the machine's.
        clock.SetLocalTimeZone(TimeZoneInfo.FindSystemTimeZoneById("Europe/Berlin"));
        using var s = Open(clock);
        var w = s.Store.Workforce;
        var owner = s.Session;
        var anna = Hire(s, "anna");
        var ben = Hire(s, "ben");
        var today = DateOnly.FromDateTime(clock.GetLocalNow().Date);
        DateOnly day = today.AddDays(3), other = today.AddDays(4), past = today.AddDays(-1);
        var holidays = w.ReadHolidayHours();
        w.SaveHolidayHours(holidays with { Days = holidays.Days.Select(h => h.Holiday == SalonHoliday.ChristmasDay ? h with { UseWeeklyHours = false, Closed = true } : h).ToList() });
        // Christmas Day next year is closed by the holiday hours saved just above.
        Assert.Equal("ScheduleOutsideHours", Throws(() => w.AssignCalendarInterval(new(today.Year + 1, 12, 25), 1, 0, 720, anna, 0)));
        // In Berlin 2025-03-30 skips 02:00 to 03:00, so minutes 120 to 150 do not exist that day.
        Assert.Equal("ScheduleInvalidTime", Throws(() => w.AssignCalendarInterval(new(2025, 3, 30), 1, 120, 150, anna, 0)));
        // Overtime can be booked only for today.
        Assert.Equal("CalendarTodayOnly", Throws(() => w.AssignCalendarInterval(day, 1, 0, 720, anna, 0, overtime: true)));
        // 0 to 600 differs from shift 1's planned 0 to 720, so it needs custom hours.
        Assert.Equal("CalendarCustomHoursRequired", Throws(() => w.AssignCalendarInterval(day, 1, 0, 600, anna, 0)));
        Assert.Equal("WorkforceChanged", Throws(() => w.AssignCalendarInterval(day, 1, 0, 720, anna, 5)));
        // A regular booking for today is refused with this code, although the same call three days
        // ahead succeeds on the next line.
        Assert.Equal("CalendarCoverageRequired", Throws(() => w.AssignCalendarInterval(today, 1, 0, 720, anna, Rev(s, today))));
        w.AssignCalendarInterval(day, 1, 0, 720, ben, 0);
        w.AssignCalendarInterval(day, 2, 720, 1439, anna, 1);
        // Shift 2 already has anna, so a second person there is refused.
        Assert.Equal("CalendarAlreadyStaffed", Throws(() => w.AssignCalendarInterval(day, 2, 720, 1439, ben, 2)));
        w.AssignCalendarInterval(other, 1, 0, 720, ben, 0);
        s.Session = SignIn(s, "anna");
        // Anna cannot act on ben's booking, but ben may offer it to her; that pending offer then
        // blocks the owner from reassigning, and only anna may decide it.
        Assert.Equal("BookingLocked", Throws(() => w.AssignCalendarInterval(other, 1, 0, 720, anna, 1)));
        s.Session = SignIn(s, "ben");
        w.AssignCalendarInterval(other, 1, 0, 720, anna, 1);
        s.Session = owner;
        Assert.Equal("BookingProposalPending", Throws(() => w.AssignCalendarInterval(other, 1, 0, 720, anna, 2)));
        Assert.Equal("BookingConfirmAssigneeOnly", Throws(() => w.DecideWorkBooking(Guid.Parse((string)s.Sql("SELECT id FROM work_booking_requests")!), 1, true)));
        // Ben's manual attendance on yesterday means that handing yesterday's shift to anna needs
        // manual review.
        w.StartAttendance(past, 100, "late", employee: ben);
        w.AssignCalendarInterval(past, 1, 0, 720, ben, 0);
        Assert.Equal("CalendarManualReviewRequired", Throws(() => w.AssignCalendarInterval(past, 1, 0, 720, anna, Rev(s, past))));
        // An edit that shortens cleo's cover drops her whole row, so her attendance before the new window counts.
        var earlier = today.AddDays(-2);
        var cleo = Hire(s, "cleo");
        w.AssignCalendarInterval(earlier, 1, 0, 720, ben, 0);
        w.AssignCalendarInterval(earlier, 2, 720, 1439, anna, 1);
        w.EndAttendance(w.StartAttendance(earlier, 100, "early", employee: cleo), 1, 200, "early");
        // The four assignments on `earlier` move its revision through 0, 1, 2 to 3; cleo's cover
        // spans 0 to 720, and her attendance ran from 100 to 200.
        w.AssignCalendarInterval(earlier, 1, 0, 720, cleo, 2, mode: CalendarAssignmentMode.Cover);
        var row = w.ReadCalendar(earlier, earlier).Bookings.Single(b => b.EmployeeId == cleo);
        Assert.Equal("CalendarManualReviewRequired", Throws(() => w.AssignCalendarInterval(earlier, 1, 300, 720, ben, 3, mode: CalendarAssignmentMode.Cover, editBooking: row.Id)));
    }

    [Fact]
    public void ScheduledAttendanceFollowsBookings()
    {
        var day = Today.AddDays(-2);
        // The clock starts at 23:00 UTC the evening before `day`, so both bookings are made for
        // future times.
        var clock = new FakeTimeProvider(At(day.AddDays(-1), 1380));
        using var s = Open(clock);
        var w = s.Store.Workforce;
        var owner = s.Session;
        var anna = Hire(s, "anna");
        var carl = Hire(s, "carl");
        w.AssignCalendarInterval(day, 1, 0, 720, anna, 0);
        w.AssignCalendarInterval(day.AddDays(1), 1, 0, 720, carl, 0);
        // A manual start for carl with no end, which the later sync has to close.
        w.StartAttendance(day.AddDays(1), 600, "", employee: carl);
        // At 10:00 on `day` anna is inside her 0 to 720 booking, so reading the clock as anna
        // shows an automatic open entry.
        clock.SetUtcNow(At(day, 600));
        s.Session = SignIn(s, "anna");
        var state = w.ReadAutomaticWorkClock();
        Assert.True(state.ScheduledNow);
        Assert.True(state.OpenEntry!.Automatic);
        s.Session = owner;
        // The owner cancels anna's automatic entry, and the later sync does not bring it back: her
        // only status stays Cancelled.
        w.DecideAttendance(state.OpenEntry.Id, state.OpenEntry.Revision, "Cancelled", "sent home");
        // W5: the first sync early next morning closes yesterday's open manual entry at its planned end.
        clock.SetUtcNow(At(day.AddDays(2), 60));
        w.SynchronizeScheduledAttendance();
        // Carl's manual entry, which has no calendar source, is approved and ended at 720, the end
        // of his booking.
        Assert.Equal("Approved720", s.Sql("SELECT status||ends FROM attendance_entries WHERE employee_id=$e AND calendar_source IS NULL", E(carl)));
        Assert.Equal("Cancelled", s.Sql("SELECT group_concat(status) FROM attendance_entries WHERE employee_id=$e", E(anna)));
        // Moving the last sync 10 minutes past the current clock makes time appear to run
        // backwards, which the sync refuses.
        s.Sql("UPDATE work_calendar_sync SET last_utc=$t", ("$t", clock.GetUtcNow().AddMinutes(10).ToString("O")));
        Assert.Equal("ClockChanged", Throws(w.SynchronizeScheduledAttendance));
    }

    [Fact]
    public void ClockInAndOut()
    {
        var day = Today.AddDays(-2);
        var clock = new FakeTimeProvider(At(day.AddDays(-1), 1380));
        using var s = Open(clock);
        var w = s.Store.Workforce;
        var anna = Hire(s, "anna");
        Hire(s, "ben");
        w.AssignCalendarInterval(day, 1, 0, 720, anna, 0);
        w.AssignCalendarInterval(day, 2, 720, 1439, anna, 1);
        // At minute 788 anna is in her second booking (720 to 1439), and ben has no booking, so he
        // must choose how he is working.
        clock.SetUtcNow(At(day, 788));
        s.Session = SignIn(s, "ben");
        Assert.Equal("WorkStartChoiceRequired", Throws(() => w.StartCurrentWork()));
        // W4: a cover in the second of anna's two bookings that day.
        var cover = w.StartCurrentWork("Cover");
        // The cover attaches to shift 2 and names anna as the person replaced.
        Assert.Equal((2, (Guid?)anna), (w.ReadWorkClock().OpenEntry!.Shift!.Value, w.ReadWorkClock().OpenEntry!.ReplacesId));
        Assert.True(w.EndCurrentWork());
        // Ending returns true when it closed an open entry and false when nothing was open.
        Assert.False(w.EndCurrentWork());
        // The cover ends at 788 because the clock did not move.
        Assert.Equal("Approved788", s.Sql("SELECT status||ends FROM attendance_entries WHERE id=$e", E(cover)));
        s.Session = SignIn(s, "anna");
        Assert.Equal("ben", w.ReadReplacements(new(day.Year, day.Month, 1)).Single().Substitute);
        Assert.Equal("WorkforceChanged", Throws(() => w.StartCurrentWork("Support")));
        clock.SetUtcNow(At(day.AddDays(1), 600));
        s.Session = SignIn(s, "ben");
        // On the next day nobody has a booking, so there is nothing to cover, while Support is
        // still allowed.
        Assert.Equal("WorkCoverUnavailable", Throws(() => w.StartCurrentWork("Cover")));
        w.StartCurrentWork("Support");
        clock.Advance(TimeSpan.FromHours(25));
        // An entry open for 25 hours cannot be closed by the worker and needs review.
        Assert.Equal("WorkClockReviewRequired", Throws(() => w.EndCurrentWork()));
    }

    [Fact]
    public void ManualAttendance()
    {
        using var s = new TestSalon();
        var w = s.Store.Workforce;
        var owner = s.Session;
        var ben = Hire(s, "ben");
        var anna = Hire(s, "anna");
        var operation = Guid.NewGuid();
        // Repeating a start with the same operation id and the same input returns the first id,
        // while different input under that id is refused.
        var id = w.StartAttendance(Today, 0, "late", employee: ben, operationId: operation);
        Assert.Equal(id, w.StartAttendance(Today, 0, "late", employee: ben, operationId: operation));
        Assert.Equal("WorkforceChanged", Throws(() => w.StartAttendance(Today, 0, "other", employee: ben, operationId: operation)));
        Assert.Equal("AttendanceAlreadyStarted", Throws(() => w.StartAttendance(Today, 0, "again", employee: ben)));
        // A start on tomorrow's date is refused.
        Assert.Equal("AttendanceTimeInvalid", Throws(() => w.StartAttendance(Today.AddDays(1), 0, "early", employee: anna)));
        Assert.Equal("AttendanceReplacementInvalid", Throws(() => w.StartAttendance(Today, 0, "self", anna, anna)));
        Assert.Equal("AttendanceEndRequired", Throws(() => w.DecideAttendance(id, 1, "Approved", "ok")));
        Assert.Equal("AttendanceReasonRequired", Throws(() => w.EndAttendance(id, 1, 1)));
        // An end equal to the start (minute 0) is refused.
        Assert.Equal("AttendanceTimeInvalid", Throws(() => w.EndAttendance(id, 1, 0, "forgot")));
        Assert.Equal("WorkforceChanged", Throws(() => w.EndAttendance(id, 7, 1, "forgot")));
        // Ending at revision 1 moves the entry to 2, and the closed span 0 to 1 then blocks
        // another start at minute 0.
        w.EndAttendance(id, 1, 1, "forgot");
        Assert.Equal("AttendanceOverlap", Throws(() => w.StartAttendance(Today, 0, "again", employee: ben)));
        // Approval leaves the revision at 2, since the owner's later rejection still passes 2 and
        // ends at revision 3.
        w.DecideAttendance(id, 2, "Approved", "ok");
        s.Session = SignIn(s, "ben");
        Assert.Equal("ManagementOnly", Throws(() => w.DecideAttendance(id, 2, "Approved", "ok")));
        s.Session = owner;
        w.DecideAttendance(id, 2, "Rejected", "wrong day");
        Assert.Equal("Rejected3", s.Sql("SELECT status||revision FROM attendance_entries WHERE id=$e", E(id)));
    }

    [Fact]
    public void AttendanceReads()
    {
        using var s = new TestSalon();
        var w = s.Store.Workforce;
        var ben = Hire(s, "ben");
        var quarter = new DateOnly(Today.Year, Today.Month, 1);
        // 100 approved entries whose clock stamps say 30 seconds each.
        s.Sql("WITH RECURSIVE n(i) AS (SELECT 1 UNION ALL SELECT i+1 FROM n WHERE i<100) INSERT INTO attendance_entries(id,employee_id,employee_name,date,starts,ends,reason,status,created_by,created_at,clock_started_at,clock_ended_at) "
            + "SELECT lower(hex(randomblob(16))),$e,'ben',$d,0,0,'','Approved','t','2026-01-01T00:00:00Z','2026-01-01T00:00:00Z','2026-01-01T00:00:30Z' FROM n", E(ben), D(Today));
        var open = w.StartAttendance(Today, 0, "late", employee: ben);
        // Requesting page 9 is clamped to the last page: 101 entries in pages of 50 give pages of
        // 50, 50 and 1, so page 3 holds one entry.
        var page = w.ReadAttendance(quarter, 9);
        Assert.Equal((101, 3, 1), (page.Total, page.Page, page.Entries.Count));
        Assert.Equal(open, w.ReadOpenAttendance().Single().Id);
        // The first figure, 50, comes from the clock stamps, not from starts and ends (all 0): 100
        // entries × 30 seconds = 3000 seconds = 50 minutes.
        Assert.Equal(new AttendanceSummary(50, 1, 1), w.ReadAttendanceSummary(quarter));
    }

    [Fact]
    public void LeaveAndItsEmails()
    {
        using var s = Open();
        var w = s.Store.Workforce;
        var owner = s.Session;
        var anna = Hire(s, "anna");
        Hire(s, "mia", EmployeeRole.SalonManager, "mia@example.org");
        Hire(s, "cora", EmployeeRole.CoOwner, "cora@example.org");
        DateOnly past = Today.AddDays(-5), booked = Today.AddDays(20);
        w.AssignCalendarInterval(booked, 1, 0, 720, anna, 0);
        // The owner has no employee record, so the owner cannot request leave.
        Assert.Equal("InvalidCredentials", Throws(() => w.RequestLeave(past, past, "")));
        s.Session = SignIn(s, "anna");
        // Leave in the past and leave on a day anna is already booked are both accepted as
        // requests.
        w.RequestLeave(past, past.AddDays(1), "trip");
        w.RequestLeave(booked, booked, "");
        // This range overlaps the first request, and a 367-day range is refused.
        Assert.Equal("ScheduleLeaveConflict", Throws(() => w.RequestLeave(past.AddDays(1), past.AddDays(3), "")));
        Assert.Equal("ScheduleInvalid", Throws(() => w.RequestLeave(Today, Today.AddDays(366), "")));
        s.Session = SignIn(s, "mia");
        w.RequestLeave(Today.AddDays(30), Today.AddDays(30), "");
        var mails = w.PendingLeaveEmails();
        // Anna's two requests go to mia, and mia's own request goes to cora.
        Assert.Equal(["mia@example.org", "mia@example.org", "cora@example.org"], mails.Select(m => m.RecipientEmail));
        // Marking one email as accepted removes it from the pending list.
        w.LeaveEmailAccepted(mails[0].RequestId);
        Assert.Equal(2, w.PendingLeaveEmails().Count);
        w.DecideLeave(mails[0].RequestId, "Approved", "ok");
        Assert.Equal("ScheduleLeaveConflict", Throws(() => w.DecideLeave(mails[1].RequestId, "Approved", "ok")));
        s.Session = owner;
        // Recording attendance for anna on a day inside her leave is refused.
        Assert.Equal("ScheduleLeaveConflict", Throws(() => w.StartAttendance(past, 0, "sick", employee: anna)));
    }

    [Fact]
    public void CalendarIsReadAndActedOn()
    {
        using var s = Open();
        var w = s.Store.Workforce;
        var owner = s.Session;
        var anna = Hire(s, "anna");
        var ben = Hire(s, "ben");
        w.AssignCalendarInterval(Today, 1, 0, 720, ben, 0, mode: CalendarAssignmentMode.Planned);
        w.AssignCalendarInterval(Today, 2, 720, 1439, anna, 1, mode: CalendarAssignmentMode.Planned);
        // Three assignments take today's revision from 0 to 3; tomorrow has no row and reads as 0.
        w.AssignCalendarInterval(Today, 1, 100, 200, anna, 2, overtime: true);
        s.Session = SignIn(s, "anna");
        w.RequestLeave(Today.AddDays(1), Today.AddDays(1), "trip");
        var calendar = w.ReadCalendar(Today, Today.AddDays(1));
        Assert.Equal([Today, Today.AddDays(1)], calendar.Days.Select(d => d.Date));
        Assert.Equal([(ben, "Regular"), (anna, "Overtime"), (anna, "Regular")], calendar.Bookings.Select(b => (b.EmployeeId, b.Kind)));
        Assert.Equal((3L, 0L), (calendar.Revisions![Today], calendar.Revisions[Today.AddDays(1)]));
        s.Session = owner;
        // Removing the overtime at revision 3 moves today to 4 and leaves two bookings.
        w.RemoveCalendarOvertime(calendar.Bookings.Single(b => b.Kind == "Overtime"), calendar.Revisions[Today]);
        // `calendar` was read before the removal, so its leave still shows the pending request.
        var leave = Assert.Single(calendar.Leave);
        Assert.Equal((anna, "anna", "Pending"), (leave.EmployeeId, leave.Name, leave.Status));
        w.DecideLeave(leave.Id, "Approved", "ok");
        calendar = w.ReadCalendar(Today, Today.AddDays(1));
        Assert.Equal((2, 4L, "Approved"), (calendar.Bookings.Count, calendar.Revisions![Today], calendar.Leave.Single().Status));
    }

    [Fact]
    public void CoverCutsTheCoveredPersonsScheduledAttendance()
    {
        var day = Today.AddDays(-3);
        var clock = new FakeTimeProvider(At(day.AddDays(-1), 1380));
        using var s = Open(clock);
        var w = s.Store.Workforce;
        var anna = Hire(s, "anna");
        var ben = Hire(s, "ben");
        var cleo = Hire(s, "cleo");
        // The roster starts on `day`, giving anna shift 1 and ben shift 2 from then on.
        w.SaveHours(Week(2, first: anna, late: ben), day);
        // A cover recorded by the owner: anna's automatic entry stops where it begins and resumes after it.
        clock.SetUtcNow(At(day, 900));
        // The clock is already past anna's shift end of 720, so the sync writes her whole past
        // shift around cleo's 500 to 700 cover.
        var recorded = w.StartAttendance(day, 500, "sick", replaces: anna, employee: cleo);
        w.EndAttendance(recorded, 1, 700, "sick");
        w.SynchronizeScheduledAttendance();
        string Automatic() => (string)s.Sql("SELECT group_concat(span) FROM (SELECT date||':'||starts||'-'||ends AS span FROM attendance_entries WHERE employee_id=$e AND calendar_source IS NOT NULL AND status='Approved' ORDER BY date,starts)", E(anna))!;
        Assert.Equal($"{day:yyyy-MM-dd}:0-500,{day:yyyy-MM-dd}:700-720", Automatic());
        // A cover clocked while anna's synced shift runs; the next sync ends her entry at its start.
        clock.SetUtcNow(At(day.AddDays(1), 600));
        w.SynchronizeScheduledAttendance();
        s.Session = SignIn(s, "ben");
        // Ben starts at 600, during anna's shift 1, so his cover replaces anna.
        var cover = w.StartCurrentWork("Cover");
        clock.Advance(TimeSpan.FromMinutes(30));
        w.SynchronizeScheduledAttendance();
        Assert.True(w.EndCurrentWork());
        Assert.Equal(anna.ToString(), s.Sql("SELECT replaces_id FROM attendance_entries WHERE id=$e", E(cover)));
        Assert.EndsWith($",{day.AddDays(1):yyyy-MM-dd}:0-600", Automatic());
    }

    [Fact]
    public void EmployeeCredit()
    {
        using var s = new TestSalon();
        var w = s.Store.Workforce;
        // Staff settings (true, 4) make anna's customer row a staff row with a monthly limit of 4.
        var anna = Hire(s, "anna", staff: new(true, 4));
        Assert.Equal(BillingMode.Minutes, w.EmployeeBilling);
        var credit = w.ReadEmployeeCredit(anna);
        Assert.Equal((anna, true, 4L, BillingMode.Minutes), (credit.Customer.EmployeeId!.Value, credit.Customer.IsStaff, credit.Customer.StaffMonthlyLimit, credit.Mode));
        s.Session = SignIn(s, "anna");
        // As anna, her own credit reads the same customer row that the owner sees.
        Assert.Equal(credit.Customer.Id, w.ReadOwnCredit().Customer.Id);
    }

    [Fact]
    public void EmploymentCustomerIsFoundAndLinkedOnce()
    {
        using var s = new TestSalon();
        var w = s.Store.Workforce;
        var id = Guid.NewGuid();
        s.Sql("INSERT INTO customers(id,first_name,last_name,phone,email,language,search_text,minute_balance,money_balance_minor,is_staff,staff_monthly_limit,staff_remaining,staff_period,note,created_by,created_at,updated_by,updated_at,number) "
            + "VALUES($e,'Ána','Lopez','','','en','ana lopez',0,0,0,0,0,'','','t','t','t','t',99)", E(id));
        // The upper-case, accented query "ÁNA" finds the customer whose first name is 'Ána'.
        var found = w.FindEmploymentCustomers("ÁNA").Single();
        Assert.Equal(id, found.Id);
        var ana = Hire(s, "ana", staff: new(false, 0, found.Revision), customer: id);
        Assert.Equal(ana.ToString(), s.Sql("SELECT employee_id FROM customers WHERE id=$e", E(id)));
        // Linking anna made the revision read by the search stale, so linking the same customer
        // again gives CustomerChanged.
        Assert.Equal("CustomerChanged", Throws(() => Hire(s, "bea", staff: new(false, 0, found.Revision), customer: id)));
    }

    [Fact]
    public void HolidayDatesAndShiftCoverage()
    {
        // Easter Sunday 2024 fell on 31 March.
        Assert.Equal(new DateOnly(2024, 3, 31), OpeningCalendar.HolidayDate(SalonHoliday.EasterSunday, 2024));
        var day = new WorkDay(Today, false, null, [new(1, 0, 720)], false);
        // Two bookings covering 0 to 300 and 400 to 720 leave a gap from 300 to 400 in shift 1, so
        // the shift is not covered.
        Assert.False(WorkforceStore.IsShiftCovered(day, [new(Guid.NewGuid(), "a", Today, 1, 0, 300), new(Guid.NewGuid(), "b", Today, 1, 400, 720)], 1));
    }
}
