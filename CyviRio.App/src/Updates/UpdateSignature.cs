/*
 * Checks a downloaded manifest's signature against a public key given as base64 SPKI.
 * ImportPublicKey decodes the key, requires its exact byte layout and builds an ECDsa from its two
 * 32-byte coordinates. Verify rejects any signature that is not 64 bytes, then checks it over the
 * data with SHA-256. Malformed keys or signatures yield null or false, never an exception.
 */
using System.Security.Cryptography;

namespace CyviRio.App.Updates;

/// <summary>
/// Vérifie la signature ECDSA P-256 du manifeste téléchargé : la clé privée signe, la
/// clé publique fournie (SPKI DER en base64) vérifie.
/// </summary>
internal static class UpdateSignature
{
    // SPKI DER d'un point non compressé P-256 (26 + 65 octets) : la forme que
    // `openssl ec -pubin -pubout`, Get-EcdsaPublicKey et CryptoKey.export
    // produisent toutes les trois. Ce préfixe est toujours le même ; ce qui varie,
    // ce sont les deux coordonnées en fin de clé.
    public const int SignatureBytes = 64; // r || s, deux moitiés de 32 octets
    /// <summary>
    /// The prefix, one format byte and two 32-byte coordinates fill exactly this length.
    /// </summary>
    private const int SpkiBytes = 91;      // = 26 + 65
    private static readonly byte[] SpkiP256Prefix = Convert.FromHexString(
        "3059301306072A8648CE3D020106082A8648CE3D030107034200");

    /// <summary>Vrai si la clé publique est bien au format attendu (SPKI P-256).</summary>
    public static bool IsValidPublicKey(string publicKeyBase64)
    {
        // The imported key is disposed at once; only whether the import succeeded matters here.
        using var ecdsa = ImportPublicKey(publicKeyBase64);
        return ecdsa is not null;
    }

    /// <summary>
    /// Vrai si <paramref name="signature"/> est une signature ECDSA P-256 (format
    /// IEEE P1363, r || s) valable de <paramref name="data"/> faite par la clé
    /// privée correspondant à <paramref name="publicKeyBase64"/> (SPKI DER, base64).
    /// </summary>
    public static bool Verify(byte[] data, byte[] signature, string publicKeyBase64)
    {
        // The length is checked before the key import, so a wrongly sized signature fails without
        // parsing the key.
        if (signature.Length != SignatureBytes)
        {
            return false;
        }

        using var ecdsa = ImportPublicKey(publicKeyBase64);
        if (ecdsa is null)
        {
            return false;
        }

        try
        {
            // VerifyData hashes the data with SHA-256 itself; the P1363 format matches the 64-byte
            // r || s layout checked above.
            return ecdsa.VerifyData(
                data,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    private static ECDsa? ImportPublicKey(string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64))
        {
            return null;
        }

        byte[] spki;
        try
        {
            // Trimming accepts a key that has surrounding whitespace or line breaks.
            spki = Convert.FromBase64String(publicKeyBase64.Trim());
        }
        catch (FormatException)
        {
            return null;
        }

        // The length, the fixed prefix and the 0x04 byte right after it must all match; a
        // compressed point or a different curve gives null.
        if (spki.Length != SpkiBytes
            || !spki.AsSpan(0, SpkiP256Prefix.Length).SequenceEqual(SpkiP256Prefix)
            || spki[SpkiP256Prefix.Length] != 0x04)
        {
            return null;
        }

        // Skips the prefix and the 0x04 byte; X is read first, then Y.
        var offset = SpkiP256Prefix.Length + 1;
        var parameters = new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = spki.AsSpan(offset, 32).ToArray(),
                Y = spki.AsSpan(offset + 32, 32).ToArray(),
            },
        };

        try
        {
            // Creation can throw for a point the platform rejects; that case gives null like any
            // other bad key.
            return ECDsa.Create(parameters);
        }
        catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
        {
            return null;
        }
    }
}
