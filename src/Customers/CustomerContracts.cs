/*
 * Immutable records carrying customer filter flags, edit payloads, summary counts and one page of
 * results.
 */
namespace RalvaTec.Local.Customers;

/// <summary>
/// All flags default to false, so new CustomerFilter() sets none of them.
/// </summary>
public sealed record CustomerFilter(
    bool Staff = false,
    bool Inactive = false,
    bool Credit = false,
    bool Note = false,
    bool Unverified = false);

public sealed record CustomerEdit(
    string FirstName,
    string LastName,
    string Phone,
    string Email,
    string Language,
    decimal Credit,
    bool IsStaff,
    decimal StaffMonthlyLimit,
    string Note,
    string Reason,
    string? Nickname = null);

/// <summary>
/// Lacks CustomerEdit's credit, staff and reason fields, and adds VerifyAge and DocumentType.
/// </summary>
public sealed record PersonalCustomerEdit(
    string FirstName,
    string LastName,
    string Phone,
    string Email,
    string Language,
    string Note,
    bool VerifyAge,
    string DocumentType,
    string? Nickname = null);

public sealed record CustomerSummary(long Active, long Staff, long Unverified);

/// <summary>
/// Total is held apart from Items, so it need not equal Items.Count.
/// </summary>
public sealed record CustomerPage(
    IReadOnlyList<CustomerRecord> Items,
    long Total,
    int Page);
