using RalvaTec.Local.Workforce;

namespace RalvaTec.Local.Storage;

/// <summary>Result of an admin sign-in attempt. The session is null when
/// the call was rejected (wrong PIN, account disabled...).</summary>
public sealed record SignInResult(LocalSession? Session, string ErrorCode);
