/*
 * Records exchanged with the cloud service for the remote owner features: backup and health
 * status, salon snapshots with beds and revenue, owner messages, and remote customer jobs. Every
 * request the salon sends carries its device token. SalonStore.ExecuteRemoteData turns an
 * OwnerCustomerJob into an OwnerCustomerResult, which OwnerCustomerComplete returns tied to the
 * job's id.
 */
using System.Text.Json;

namespace RalvaTec.Contracts.Remote;

public sealed record BackupState(DateTimeOffset? Created, DateTime? ScheduledFor, string? PendingFile, string? DriveCopied, string? UsbCopied, string? Error, DateTimeOffset? LastSuccessfulCopy, DateTimeOffset? FailedAt);

public sealed record OwnerHealth(bool BackupEnabled, DateTimeOffset? LastBackup, DateTimeOffset? NextBackup, string? BackupError, string? BackupErrorId, string? CriticalCode);

public sealed record RemoteBed(int Number, string Name);

/// <summary>
/// The breakdown properties default to zero when they are not set; amounts are in minor units of
/// Currency.
/// </summary>
public sealed record RemoteRevenue(string Currency, long AmountMinor)
{
    public long TanningMinor { get; init; }
    public long ShopMinor { get; init; }
    public long PassesMinor { get; init; }
    public long TanningCustomers { get; init; }
    public long ShopQuantity { get; init; }
    public long PassesQuantity { get; init; }
    public long Customers { get; init; }
}

/// <summary>Day is the salon's local day as yyyy-MM-dd.</summary>
public sealed record OwnerSalonSnapshot(DateTimeOffset GeneratedAt, string Day, bool Connected, int QueueCount, int ActiveCustomers, IReadOnlyList<RemoteBed> Beds, IReadOnlyList<RemoteRevenue> Revenue);

public sealed record OwnerMessageSend(string DeviceToken, string OwnerEmail, Guid Id, string Sender, string Body)
{
    /// <summary>
    /// Kind defaults to "message" unless it is set.
    /// </summary>
    public string Kind { get; init; } = "message";
}

public sealed record OwnerCustomerPoll(string DeviceToken, string OwnerEmail);

/// <summary>One customer job the owner requested; "read" asks for the customer <see cref="CustomerId"/>.</summary>
public sealed record OwnerCustomerJob(Guid Id, string OwnerEmail, string Action, Guid? CustomerId);

/// <summary>Status is "Done", "Refused" or "Unsupported"; Customer is set on a done read.</summary>
public sealed record OwnerCustomerResult(string Status, JsonElement? Customer);

/// <summary>
/// Besides Done, Refused and Unsupported, the Status can hold a ClientException code, such as
/// CustomerChanged from a missing customer.
/// </summary>
public sealed record OwnerCustomerComplete(string DeviceToken, string OwnerEmail, Guid JobId, OwnerCustomerResult Result);

public sealed record OwnerSnapshotUpload(string DeviceToken, bool Enabled, string OwnerEmail, OwnerSalonSnapshot Snapshot)
{
    public int DataProtocolVersion { get; init; }
    /// <summary>
    /// "none" is the same value ExecuteRemoteData refuses jobs for.
    /// </summary>
    public string DataAccess { get; init; } = "none";
    public Guid DataAccessVersion { get; init; }
}
