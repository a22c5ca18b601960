namespace CyviRio.Engine.Licensing;

// --- blocage plein écran : la porte (ADR 019)
//
// l'heure dite, l'overlay couvre l'écran. au démarrage ou quand le jeu
// n'est pas au premier plan, le blocage est posé sans overlay ; jeu au
// premier plan, l'overlay est demandé.

internal static class LicenceGate
{
    /// <summary>état du blocage et instruction d'overlay, dans l'ordre de la cascade.</summary>
    public static (bool Blocked, bool ShowOverlay) Apply(
        bool wantBlock, bool alreadyBlocked, bool gameInForeground, bool atStartup)
    {
        if (!wantBlock) return (false, false);              // la licence valide retire tout
        // order matters: startup or an existing block never asks for the overlay; only a fresh
        // block with the game in front does.
        if (alreadyBlocked || atStartup) return (true, false);
        if (!gameInForeground) return (true, false);        // en attente d'un show (ADR 019)
        return (false, true);                               // jeu au premier plan : overlay demandé
    }
}
