using System.Text.Json.Serialization;

namespace RalvaTec.Local.Customers;

/// <summary>
/// Local cache of a Customer balance snapshot.
/// </summary>
public sealed record CustomerRecord(
    [property: JsonPropertyName("id")] Guid Id,
    [property: JsonPropertyName("firstName")] string FirstName,
    [property: JsonPropertyName("lastName")] string LastName,
    [property: JsonPropertyName("phone")] string? Phone,
    [property: JsonPropertyName("email")] string? Email,
    [property: JsonPropertyName("language")] string Language,
    [property: JsonPropertyName("minuteBalance")] long MinuteBalance,
    [property: JsonPropertyName("moneyBalanceMinor")] long MoneyBalanceMinor,
    [property: JsonPropertyName("isStaff")] bool IsStaff,
    [property: JsonPropertyName("staffMonthlyLimit")] long StaffMonthlyLimit,
    [property: JsonPropertyName("staffRemaining")] long StaffRemaining,
    [property: JsonPropertyName("isInactive")] bool IsInactive,
    [property: JsonPropertyName("ageVerified")] bool AgeVerified,
    [property: JsonPropertyName("note")] string? Note,
    [property: JsonPropertyName("revision")] long Revision,
    [property: JsonPropertyName("updatedBy")] string? UpdatedBy,
    [property: JsonPropertyName("updatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("ageVerifiedAt")] DateTimeOffset? AgeVerifiedAt = null,
    [property: JsonPropertyName("ageVerifiedBy")] string? AgeVerifiedBy = null,
    [property: JsonPropertyName("ageDocumentType")] string? AgeDocumentType = null,
    [property: JsonPropertyName("ageRevocationReason")] string? AgeRevocationReason = null,
    [property: JsonPropertyName("ageRevokedBy")] string? AgeRevokedBy = null,
    [property: JsonPropertyName("ageRevokedAt")] DateTimeOffset? AgeRevokedAt = null,
    // Server-assigned customer number; 0 when the server omits the field.
    [property: JsonPropertyName("number")] long Number = 0,
    // False when StaffMonthlyLimit is a placeholder because the server
    // omitted the real figures.
    [property: JsonPropertyName("staffAllowanceConfigured")] bool StaffAllowanceConfigured = true,
    [property: JsonPropertyName("employeeId")] Guid? EmployeeId = null,
    [property: JsonPropertyName("isOwner")] bool IsOwner = false,
    // The money wallet, mirrored from the server.
    [property: JsonPropertyName("walletId")] Guid? WalletId = null,
    // True for the well-known "Service" walk-in standin.
    [property: JsonPropertyName("isService")] bool IsService = false,
    // Short display label (e.g. maiden name).
    [property: JsonPropertyName("nickname")] string? Nickname = "",
    // NFC bracelet: the UID of the wristband bonded to this customer,
    // or null when none is on file.
    [property: JsonPropertyName("nfcUid")] string? NfcUid = null)
{
    // The name staff see on a customer's tile, roster row and receipt; a
    // nickname, when present, is appended to the full name.
    public string StaffDisplayName =>
        string.IsNullOrWhiteSpace(Nickname) ? FullName : $"{FullName} · {Nickname}";

    // Service records always show the fixed label "Service" and ignore FirstName and LastName, so
    // StaffDisplayName for them is "Service" or "Service · nickname". For others the names are
    // joined with one space even when either is empty, so a blank LastName gives "Ana " with a
    // trailing space. Because StaffDisplayName builds on this, a change here also changes tiles,
    // roster rows and receipts.
    public string FullName => IsService ? "Service" : $"{FirstName} {LastName}";
}
