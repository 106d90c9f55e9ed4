namespace RalvaTec.Contracts;

/// <summary>Shared handling of the cloud service address a salon stores.</summary>
public static class CloudAddresses
{
    /// <summary>The address as stored and compared: surrounding blanks removed. Idempotent, and an empty address stays empty.</summary>
    public static string NormalizeApi(string address) => (address ?? "").Trim();
}
