namespace RalvaTec.Local.Storage;

/// <summary>Local-path failure with a stable machine-readable code.</summary>
public sealed class ClientException(string code) : Exception(code)
{
    /// <summary>
    /// Same value as the exception message; callers match on this code rather than parsing text.
    /// </summary>
    public string Code { get; } = code;
}
