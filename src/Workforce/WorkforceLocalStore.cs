/*
 * Data records: own profile with revisions, planning employees, and attendance entries with actual
 * minutes.
 */
namespace RalvaTec.Local.Workforce;

public sealed record OwnProfile(long Revision, long CustomerRevision, string FirstName, string LastName, string Username, string Phone, string Email);
public sealed record PlanningEmployee(Guid Id, string Name);
public sealed record SettlementWorkEntry(AttendanceEntry Entry, int ActualMinutes);
