using System;
using System.Linq;

namespace CyviRio.Engine.Licensing;

/// <summary>
/// Clé "NEBULA-XXXX-XXXX-XXXX-XXXX" affichée à saisir, en alphabet
/// base32 sans O, I, L ni U pour éviter les confusions à la saisie.
/// Elle ne sert qu'à demander une activation.
/// </summary>
internal static class LicenceKey
{
    public const string Prefix = "NEBULA";
    const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    const int BodyLength = 16;

    /// <summary>
    /// Forme canonique "NEBULA-XXXX-XXXX-XXXX-XXXX", ou null si la
    /// saisie ne ressemble pas à une clé. Les caractères ressemblants
    /// (O/0, I/1, L/1) sont rapprochés : l'alphabet n'ayant ni O, ni I,
    /// ni L, cela ne peut jamais fausser une clé valide.
    /// </summary>
    public static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;

        string body = raw.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
        // The prefix is optional and is stripped before any substitution.
        if (body.StartsWith(Prefix, StringComparison.Ordinal)) body = body[Prefix.Length..];

        // This must run after the prefix strip, or the L in the prefix would turn into 1 and stay
        // in the body. U is not mapped, so a body containing U is rejected.
        body = body.Replace('O', '0').Replace('I', '1').Replace('L', '1');
        if (body.Length != BodyLength || body.Any(c => !Alphabet.Contains(c))) return null;

        return string.Join('-', [Prefix, body[..4], body[4..8], body[8..12], body[12..16]]);
    }
}
