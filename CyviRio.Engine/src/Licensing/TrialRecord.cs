using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Licensing;

// --- essai : format de la marque scellée (ADR 027)
//
// texte plat, une clef par ligne, scellé d'un HMAC-SHA256 pour chaque
// pièce de la machine : une marque d'un autre appareil ne se lit pas
// ici. la raison de fin prend deux valeurs : moved et revoked.

/// <summary>
/// marque d'essai scellée (gabarit R1 : données pures, sans I/O).
/// </summary>
/// <param name="Start">début du décompte (UTC)</param>
/// <param name="LastSeen">dernier instant vu (UTC)</param>
/// <param name="Notified">message d'essai déjà donné</param>
/// <param name="EndReason">raison de fin (« » = encore en cours)</param>
internal sealed record TrialRecord(
    DateTime Start,
    DateTime LastSeen,
    bool Notified,
    string EndReason)
{
    public const string ReasonMoved = "moved";
    public const string ReasonRevoked = "revoked";

    /// <summary>
    /// changing either label makes every stored mark fail its seal check.
    /// </summary>
    private const string Header = "nebula-essai/1";
    private const string SealLabel = "nebula-sceau/1|";

    /// <summary>
    /// the "O" round-trip format keeps full tick precision and the Z marker, so TryDate reads back
    /// the same instant.
    /// </summary>
    private static string Iso(DateTime utc)
        => DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToString("O",
            CultureInfo.InvariantCulture);

    private string Body()
        => new StringBuilder()
            .Append(Header).Append('\n')
            .Append("start=").Append(Iso(Start)).Append('\n')
            .Append("seen=").Append(Iso(LastSeen)).Append('\n')
            .Append("notified=").Append(Notified ? '1' : '0').Append('\n')
            .Append("end=").Append(EndReason).Append('\n')
            .ToString();

    // clef HMAC du contenu scellé : produite de la pièce de machine.

    private static string Seal(string body, string piece)
    {
        // the key comes from the piece: SHA-256 of label plus piece, so a mark sealed on one
        // machine fails on another.
        var key = SHA256.HashData(Encoding.UTF8.GetBytes(SealLabel + piece));
        return Convert.ToHexStringLower(
            HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(body)));
    }

    public string Encode(MachinePieces pc)
    {
        var body = Body();
        // one seal per non-empty piece, comma-separated, so the mark still reads if only one piece
        // changes.
        return body + "seals=" + string.Join(',',
            pc.All().Select(p => Seal(body, p))) + "\n";
    }

    /// <summary>
    /// null pour tout ce qui n'est pas une marque scellée de cet
    /// appareil : absent, falsifiée, format inconnu.
    /// </summary>
    public static TrialRecord? TryDecode(string text, MachinePieces pc)
    {
        // text over 2048 chars is rejected before any hashing.
        if (string.IsNullOrEmpty(text) || text.Length > 2048) return null;
        var paired = text.LastIndexOf("seals=", StringComparison.Ordinal);
        // "seals=" must start its own line after a non-empty body, and the text must end with a
        // newline, which the slice below drops.
        if (paired <= 0 || text[paired - 1] != '\n' || !text.EndsWith('\n')) return null;
        var body = text[..paired];
        var seals = text[(paired + "seals=".Length)..^1]
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        // one seal matching any current piece is enough.
        var signed = false;
        foreach (var piece in pc.All())
            if (seals.Any(s => string.Equals(s, Seal(body, piece), StringComparison.Ordinal)))
            { signed = true; break; }
        if (!signed) return null;

        var lines = body.Split('\n');
        // header, four fields and the empty element after the final newline make exactly six.
        if (lines.Length != 6 || lines[0] != Header || lines[5].Length != 0
            || !Field(lines[1], "start=", out var start)
            || !Field(lines[2], "seen=", out var seen)
            || !Field(lines[3], "notified=", out var notified)
            || !Field(lines[4], "end=", out var end)
            || !TryDate(start, out var s) || !TryDate(seen, out var v)
            || notified is not ("0" or "1")
            || end is not ("" or ReasonMoved or ReasonRevoked)) return null;
        return new TrialRecord(s, v, notified == "1", end);
    }

    /// <summary>
    /// fusion prudente des marques : le plus ancien départ, la dernière
    /// vue, drapeau posé si l'une l'a été, la première raison de fin.
    /// </summary>
    public static TrialRecord? Merge(IEnumerable<TrialRecord> marks)
    {
        // empty input returns null; the first non-empty end reason met is kept.
        TrialRecord? best = null;
        foreach (var m in marks)
            best = best is null ? m : new TrialRecord(
                m.Start < best.Start ? m.Start : best.Start,
                m.LastSeen > best.LastSeen ? m.LastSeen : best.LastSeen,
                m.Notified || best.Notified,
                best.EndReason.Length > 0 ? best.EndReason : m.EndReason);
        return best;
    }

    private static bool Field(string line, string prefix, out string value)
    {
        var ok = line.StartsWith(prefix, StringComparison.Ordinal);
        value = ok ? line[prefix.Length..] : "";
        return ok;
    }

    private static bool TryDate(string text, out DateTime utc)
    {
        var ok = DateTime.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d);
        utc = ok ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : default;
        return ok;
    }
}
