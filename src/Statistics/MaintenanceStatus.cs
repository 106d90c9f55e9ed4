/*
 * The maintenance states, running from no limit set through warning to overdue.
 */
namespace RalvaTec.Local.Statistics;

public enum MaintenanceStatus
{
    NoLimit = 0,
    Ready = 1,
    Warning = 2,
    Overdue = 3,
}
