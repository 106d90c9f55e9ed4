/*
 * Declares immutable records for workforce replacement, attendance and booking data, where a
 * booking request nests a booking intent next to its creator, employee, state and revision.
 */
using RalvaTec.Contracts;

namespace RalvaTec.Local.Workforce;

/// <summary>
/// Ends is nullable while PlannedEnds is not, so a notice can lack an actual end value.
/// </summary>
public sealed record ReplacementNotice(Guid EmployeeId, DateOnly Date, int Shift, int PlannedStarts, int PlannedEnds, int Starts, int? Ends, string Substitute, string Status, string PlannedName);
public sealed record AttendanceSummary(long ApprovedMinutes, int Pending, int InProgress);
public sealed record BookingIntent(DateOnly Date, int Shift, int Starts, int Ends, Guid? Employee, long ExpectedRevision, bool Overtime, bool CustomHours, CalendarAssignmentMode? Mode, Guid? EditBooking);

public sealed record WorkBookingRequest(Guid Id, Guid CreatorId, string Creator, Guid EmployeeId, string Employee, DateOnly Date, BookingIntent Intent, string Basis, string State, long Revision);
