using RalvaTec.Contracts.Management;
using RalvaTec.Local.Storage;

namespace RalvaTec.Local.Licensing;

public sealed partial class CloudLicenseClient
{
    /// <summary>Licensed calls need a lease that verifies against the pinned key, a registered device
    /// token and no restore still waiting to be confirmed online.</summary>
    private Task EnsureLicenseAsync()
    {
        var installation = store.ReadInstallation();
        if (installation.Lease is null || installation.DeviceToken.Length != 64 || store.RecoveryRequiresOnline
            || LicenseVerifier.Verify(installation.Lease, installation.PublicKey, installation.Id, time.GetUtcNow()) is null)
            throw new ClientException("LicenseUnavailable");
        return Task.CompletedTask;
    }
}
