using System.Text.Json.Serialization;

using RalvaTec.Contracts;

namespace RalvaTec.Local.Workforce;

/// <summary>One shop's working-hours template.</summary>
/// <param name="Revision">Staff-table revision, so a stale save is refused.</param>
/// <param name="Days">The seven days, in the same order as every other timetable.</param>
public sealed record OpeningWeek(long Revision, IReadOnlyList<OpeningDay> Days);

/// <summary>One day of a shop's working-hours template.</summary>
/// <param name="ShiftCount">How many shifts the day is split into.</param>
/// <param name="SecondShiftStarts">When the second shift begins, if there is one.</param>
/// <param name="FirstEmployeeId">The employee assigned to the first shift.</param>
/// <param name="SecondEmployeeId">The employee assigned to the second shift.</param>
public sealed record OpeningDay(
    int Day, bool Closed, int Opens, int Closes, int ShiftCount = 2,
    int? SecondShiftStarts = null, Guid? FirstEmployeeId = null, Guid? SecondEmployeeId = null);

/// <summary>One employee add or correction.</summary>
/// <param name="Staff">Whether their hours are scheduled against this shop, and the shop's allowance for them.</param>
/// <param name="IsOwner">Owner rows are not editable here.</param>
/// <param name="IsSupervisor">Supervisor rows keep their non-staff permissions locked.</param>
/// <param name="Role">
/// The employee's permanent job. Setting it explicitly picks the role
/// (<see cref="EmployeeRole.Staff"/>, <see cref="EmployeeRole.StockAssistant"/>,
/// <see cref="EmployeeRole.SalonManager"/> or <see cref="EmployeeRole.CoOwner"/>); leaving it
/// <see langword="null"/> falls back to the IsOwner, IsSupervisor and CanAdjustShopStock flags.
/// Independent of show/hide in roster editing and of per-shift choice afterwards.
/// </param>
/// <param name="RequirePasswordChange">
/// When true, the next sign-in forces a fresh password before any app call is served.
/// The owner sets it freshly on every shop password reset and for freshly issued
/// accounts; the client clears it by completing a self-service change-password.
/// </param>
/// <param name="CustomerId">The customer account the employee is linked to, if any.</param>
public sealed record EmployeeInput(
    string Name, string Username, string Phone, string Email, bool Active,
    string Password, bool CanAdjustShopStock = false,
    EmployeeStaffSettings? Staff = null, bool IsOwner = false, bool IsSupervisor = false,
    EmployeeRole? Role = null, bool RequirePasswordChange = false, Guid? CustomerId = null)
{
    /// <summary>
    /// Plain text, 8 to 128 characters for a new account; blank on an edit keeps the
    /// current password.
    /// </summary>
    public string Password { get; init; } = Password;
}

/// <summary>One staff member's sharing within a shop, change-gated on the customer devices.</summary>
/// <param name="CustomerRevision">The staff-table revision the customers last saw.</param>
public sealed record EmployeeStaffSettings(bool Enabled, decimal MonthlyAllowance, long? CustomerRevision = null);
