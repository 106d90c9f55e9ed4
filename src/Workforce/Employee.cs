/*
 * Stores a revisioned employee record with audit fields and permission flags that collapse into
 * one role.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using Microsoft.Data.Sqlite;
using RalvaTec.Contracts;

namespace RalvaTec.Local.Workforce;

public sealed record Employee(
    Guid Id, long Revision, string Name, string? Username, string? Phone, string? Email,
    bool Active, string UpdatedBy, DateTimeOffset UpdatedAt, bool CanAdjustShopStock = false,
    bool IsOwner = false, bool IsSupervisor = false)
{
    /// <summary>
    /// Precedence runs owner, supervisor, then stock flag; e.g. owner plus supervisor gives
    /// CoOwner, and no flags gives Staff.
    /// </summary>
    public EmployeeRole Role => IsOwner ? EmployeeRole.CoOwner : IsSupervisor ? EmployeeRole.SalonManager : CanAdjustShopStock ? EmployeeRole.StockAssistant : EmployeeRole.Staff;
}
