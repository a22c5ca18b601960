using System;

namespace CyviRio.Engine.Licensing;

/// <summary>
/// Ce que l'application doit savoir maintenant : où on en est et,
/// pendant l'essai, combien de temps il reste. Ponctuel, l'état
/// durable reste dans <see cref="LicenceManager"/>.
/// </summary>
internal sealed record LicenceSnapshot(LicenceStatus Status,
                                       TimeSpan Remaining,
                                       string Reason,
                                       DateTime? Expires,
                                       bool Notified)
{
    public static readonly LicenceSnapshot Off = new(LicenceStatus.Off, TimeSpan.Zero, "", null, false);

    /// <summary>
    /// Only Ended and ClockBack block. Off, Trial and Licensed do not.
    /// </summary>
    public bool Blocks => Status is LicenceStatus.Ended or LicenceStatus.ClockBack;
}
