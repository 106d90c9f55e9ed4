using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RalvaTec.Contracts.Management;

/// <summary>A lease as the cloud issues it: <see cref="Payload"/> is Base64 of the UTF-8 JSON <see cref="LicenseClaims"/>, <see cref="Signature"/> Base64 of its ECDSA P-256 / SHA-256 signature.</summary>
public sealed record SignedLicense(string Payload, string Signature);

public sealed record LicenseClaims(Guid LicenseId, Guid InstallationId, string SalonName, DateTimeOffset IssuedAt, DateTimeOffset LeaseValidUntil, DateTimeOffset SubscriptionValidUntil);

public sealed record ActivateRequest(string Code, Guid InstallationId, string MachineName);

public sealed record ActivationResponse(string DeviceToken, SignedLicense License);

public sealed record ValidateLicenseRequest(string DeviceToken);

/// <summary>Key is Base64 of the 32-byte recovery key.</summary>
public sealed record BackupKeyDeposit(string DeviceToken, string Key);

/// <summary>Fingerprint is the upper-case hex SHA-256 of the deposited key.</summary>
public sealed record BackupKeyReceipt(string Fingerprint, DateTimeOffset StoredAt);

public sealed record LeaveNotificationRequest(string DeviceToken, Guid RequestId, string EmployeeName, DateOnly Starts, DateOnly Ends, string? RecipientEmail, string[]? RecipientEmails);

/// <summary>A controller model of the licensed catalogue.</summary>
public sealed record AvailableController(Guid Id, string Name, string ConnectionType, string Version, int Channels);

public static class LicenseVerifier
{
    /// <summary>
    /// The claims of a lease whose signature verifies with the pinned public key (PEM), that names this
    /// installation and was issued at or before <paramref name="now"/>; null for anything else. The
    /// subscription end is left to the callers.
    /// </summary>
    public static LicenseClaims? Verify(SignedLicense lease, string publicKey, Guid installationId, DateTimeOffset now)
    {
        try
        {
            var payload = Convert.FromBase64String(lease.Payload);
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKey);
            if (key.KeySize != 256 || !key.VerifyData(payload, Convert.FromBase64String(lease.Signature), HashAlgorithmName.SHA256)) return null;
            var claims = JsonSerializer.Deserialize<LicenseClaims>(Encoding.UTF8.GetString(payload));
            return claims is not null && claims.InstallationId == installationId && claims.IssuedAt <= now ? claims : null;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or CryptographicException or JsonException or NullReferenceException)
        {
            return null;
        }
    }
}
