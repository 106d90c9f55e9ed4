/*
 * How a calendar assignment counts: planned, cover or overtime.
 */
namespace RalvaTec.Local.Workforce;

public enum CalendarAssignmentMode
{
    Planned = 0,
    Cover = 1,
    Overtime = 2,
}
