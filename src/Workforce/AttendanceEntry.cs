/*
 * Holds one attendance entry as an immutable record; equality compares every field, Revision
 * included.
 */
namespace RalvaTec.Local.Workforce;

/// <summary>
/// Automatic alone has a default, so omitting it yields false.
/// </summary>
public sealed record AttendanceEntry(
	Guid Id,
	long Revision,
	Guid EmployeeId,
	string Name,
	DateOnly Date,
	int Starts,
	int? Ends,
	Guid? ReplacesId,
	string? ReplacesName,
	int? Shift,
	int? PlannedStarts,
	int? PlannedEnds,
	string Reason,
	string Status,
	string? DecisionReason,
	string CreatedBy,
	DateTimeOffset CreatedAt,
	string? DecidedBy,
	DateTimeOffset? DecidedAt,
	string Kind,
	DateTimeOffset? ClockStartedAt,
	DateTimeOffset? ClockEndedAt,
	bool Automatic = false);
