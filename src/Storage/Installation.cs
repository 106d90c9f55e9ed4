using RalvaTec.Contracts.Management;

namespace RalvaTec.Local.Storage;

/// <summary>The single stored row: how this VPS registered and its
/// freshest copy of the lease.</summary>
public sealed record Installation(
    Guid Id,
    string Server,
    string DeviceToken,
    string PublicKey,
    SignedLicense Lease,
    DateTimeOffset LastSeen);
