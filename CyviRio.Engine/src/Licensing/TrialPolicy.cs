using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Licensing;

// --- essai : politique pure du décompte (ADR 027)
//
// logique sans état propre : on lui donne les faits, elle rend le
// verdict. l'état (fichiers scellés, PC, serveur) vit ailleurs. avec
// le serveur, son heure fait foi ; sans lui, l'horloge locale est
// surveillée contre le recul.

/// <summary>verdict du jour pour l'essai, phase détaillée (gabarit R1 : lecture).</summary>
internal readonly record struct TrialDecision(
    TrialPhase Phase,
    TimeSpan Remaining,
    DateTime EffectiveNow,
    DateTime Start,
    DateTime LastSeen);

/// <summary>
/// stateless: the same inputs always give the same decision, so callers must store the returned
/// Start and LastSeen.
/// </summary>
internal static class TrialPolicy
{
    /// <summary>durée de l'essai : 48 heures du premier démarrage.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromHours(48);

    /// <summary>recul d'horloge toléré sans serveur ; au-delà : horloge ramenée.</summary>
    public static readonly TimeSpan MaxClockBack = TimeSpan.FromHours(3);

    /// <summary>écart toléré entre l'horloge du PC et celle du serveur.</summary>
    public static readonly TimeSpan ServerTolerance = TimeSpan.FromHours(24);

    /// <summary>
    /// instant utile : une horloge réglée très loin du serveur ne sert
    /// pas pour compter, on prend le serveur ; dans la tolérance, la
    /// plus tardive des deux horloges gagne.
    /// </summary>
    public static DateTime EffectiveNow(DateTime pcNow, DateTime? serverNow)
        => serverNow is { } s && ((s - pcNow).Duration() > ServerTolerance || s > pcNow)
            ? s
            : pcNow;

    /// <summary>
    /// verdict du jour. avec le serveur, c'est lui qui décompte ; sans
    /// lui, l'horloge locale, surveillée contre le recul.
    /// </summary>
    public static TrialDecision Evaluate(
        DateTime start, DateTime lastSeen, DateTime pcNow, DateTime? serverNow)
    {
        // the server wins when it is ahead of the pc or more than 24 h off; e.g. pc 10:00 with
        // server 09:00 keeps 10:00, but server 11:00 gives 11:00.
        var now = EffectiveNow(pcNow, serverNow);

        if (serverNow is not null)
        {
            // a start recorded in the future is pulled back to now, so the count never begins
            // below zero.
            if (start > now) start = now;
            lastSeen = now; // l'horloge serveur : jamais de recul de la marque
        }
        else
        {
            // e.g. last seen 12:00 with the clock now at 08:00 is 4 h back, over the 3 h
            // allowance; remaining is then counted up to last seen, not to now.
            if (lastSeen - now > MaxClockBack)
                return new TrialDecision(
                    TrialPhase.ClockBack, Duration - Elapsed(start, lastSeen),
                    now, start, lastSeen);
            // only forward moves are kept, so LastSeen never decreases.
            if (now > lastSeen) lastSeen = now; // les pauses comptent
        }

        var elapsed = Elapsed(start, now);
        return elapsed < Duration
            ? new TrialDecision(TrialPhase.Running, Duration - elapsed, now, start, lastSeen)
            : new TrialDecision(TrialPhase.Ended, TimeSpan.Zero, now, start, lastSeen);
    }

    /// <summary>
    /// clamped at zero when start is later than now.
    /// </summary>
    private static TimeSpan Elapsed(DateTime start, DateTime now)
        => now > start ? now - start : TimeSpan.Zero;
}
