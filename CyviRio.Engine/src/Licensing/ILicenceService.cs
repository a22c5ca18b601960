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

/// <summary>Le service d'activation en ligne.</summary>
internal interface ILicenceService
{
    Task<LicenceReply> ActivateAsync(LicenceRequest request, CancellationToken ct);

    Task<LicenceReply> TransferAsync(LicenceRequest request, CancellationToken ct);

    /// <summary>Verdict du serveur sur une licence (« moved », « revoked »...), null quand rien n'est décidé.</summary>
    Task<string?> CheckAsync(string licenceId, MachinePieces machine, CancellationToken ct);
}
