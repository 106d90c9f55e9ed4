/*
 * Declares immutable records that carry settlement history, work-clock state and session details
 * between the workforce code.
 */
namespace RalvaTec.Local.Workforce;

public sealed record EmployeeSettlementHistory(DateOnly Start, DateOnly End, IReadOnlyList<SettlementWorkEntry> Entries, int ActualMinutes, int OvertimeMinutes);

public sealed record WorkClockState(Guid? EmployeeId, AttendanceEntry? OpenEntry, bool ScheduledNow, string PlannedColleague, int PendingAssignments = 0);

/// <summary>
/// When omitted, Revision defaults to 0 and the supervisor and password-change flags default to
/// false.
/// </summary>
public sealed record LocalSession(Guid? EmployeeId, string Actor, bool IsOwner, long Revision = 0, bool IsSupervisor = false, bool RequiresPasswordChange = false);
