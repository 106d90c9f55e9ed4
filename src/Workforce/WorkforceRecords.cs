/*
 * Immutable records for workforce calendar data: shift bookings with a collision test, leave
 * requests, a calendar bundling days, bookings, leave and optional per-date revisions, and a
 * customer with a one-line display string.
 */
using RalvaTec.Contracts;

namespace RalvaTec.Local.Workforce;

/// <summary>
/// Starts and Ends default to -1 and Id to an empty Guid; OverlapsRule treats times as half-open,
/// so an existing 8–12 booking and a requested 12–16 slot do not collide.
/// </summary>
public sealed record WorkBooking(Guid EmployeeId, string Name, DateOnly Date, int Shift, int Starts = -1, int Ends = -1, string Kind = "Regular", Guid Id = default, Guid? CreatedByEmployeeId = null, string CreatedBy = "Legacy", string Confirmation = "Accepted", long Revision = 1, CalendarAssignmentMode Mode = CalendarAssignmentMode.Planned, bool CustomHours = false)
{
    /// <summary>
    /// Overlapping times collide for the same employee, and for a Regular booking on the same shift.
    /// </summary>
    public bool OverlapsRule(Guid employee, int shift, int starts, int ends) => Starts < ends && Ends > starts && (EmployeeId == employee || Kind == "Regular" && Shift == shift);
}
public sealed record LeaveRequest(Guid Id, Guid EmployeeId, string Name, DateOnly From, DateOnly To, string Note, string Status, string DecisionReason);
/// <summary>
/// Revisions is null unless supplied and maps each date to a revision number.
/// </summary>
public sealed record EmployeeCalendar(IReadOnlyList<WorkDay> Days, IReadOnlyList<WorkBooking> Bookings, IReadOnlyList<LeaveRequest> Leave, IReadOnlyDictionary<DateOnly, long>? Revisions = null);
public sealed record EmploymentCustomer(Guid Id, long Revision, long Number, string FirstName, string LastName, string Phone, string Email, string Nickname)
{
    /// <summary>
    /// The nickname and its separator appear only when Nickname is non-empty.
    /// </summary>
    public string Display => $"#{Number} · {FirstName} {LastName}{(Nickname.Length>0?" · "+Nickname:"")} · {Phone} · {Email}";
}
