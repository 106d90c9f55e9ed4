/*
 * The employee roles, from staff through stock assistant and manager to co-owner.
 */
namespace RalvaTec.Local.Workforce;

public enum EmployeeRole
{
    Staff = 0,
    StockAssistant = 1,
    SalonManager = 2,
    CoOwner = 3,
}
