using CyviRio.Engine.Native;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Licensing;

// --- identité de machine pour la licence (ADR 024)
//
// deux pièces matérielles de la machine ; une pièce vide est ignorée.

/// <summary>
/// les pièces scellées d'une machine (gabarit R1 : lecture seule).
/// </summary>
internal readonly record struct MachinePieces(string A, string B)
{
    /// <summary>première pièce, puis seconde, les vides exclues.</summary>
    public IEnumerable<string> All()
    {
        // empty pieces are skipped, so a machine with neither piece yields nothing and gets no
        // seals.
        if (A.Length > 0) yield return A;
        if (B.Length > 0) yield return B;
    }
}
