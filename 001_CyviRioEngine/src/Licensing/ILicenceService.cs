namespace CyviRio.Engine.Licensing;

/// <summary>Activation request: the key, the machine's two pieces, and the machine name and app version sent along.</summary>
internal readonly record struct LicenceRequest(string Key, MachinePieces Machine, string MachineName, string AppVersion);

/// <summary>
/// Reply of the activation service — in particular <see cref="LicenceReplyKind.ActiveElsewhere"/>,
/// which is neither a failure nor a revocation: the licence is valid, but active on another computer.
/// </summary>
internal sealed record LicenceReply(
    LicenceReplyKind Kind,
    string? Certificate = null,
    string? OtherPc = null,
    DateTime? TransferAllowedAt = null);
