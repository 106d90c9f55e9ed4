/*
 * Bundles a read-only list of attendance entries with Total and Page integers.
 */
namespace RalvaTec.Local.Workforce;

public sealed record AttendancePage(
	IReadOnlyList<AttendanceEntry> Entries,
	int Total,
	int Page);
