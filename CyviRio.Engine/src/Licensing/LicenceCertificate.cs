using System;
using System.Security.Cryptography;
using System.Text;

namespace CyviRio.Engine.Licensing;

/// <summary>
/// Licence signée hors-ligne : kid, clé, PC A, PC B (ou * pour tous),
/// émise le, et date d'expiration optionnelle. CyviRio n'a que la
/// clé publique, il peut vérifier mais ne peut jamais fabriquer.
/// </summary>
internal sealed class LicenceCertificate
{
    public const string Header = "nebula-licence/1";
    public const int MaxLength = 4096;

    const int SignatureBytes = 64;
    const string SignaturePrefix = "signature=";

    // En-tête SubjectPublicKeyInfo d'une clé P-256, suivi des 65 octets
    // d'un point non compressé. Prouve d'un coup la longueur, le nom de
    // courbe OID 1.2.840.10045.3.1.7 et l'absence de paramètres, sans
    // accepter le moindre octet de plus qu'attendu.
    static readonly byte[] SpkiP256Prefix = Convert.FromHexString(
        "3059301306072A8648CE3D020106082A8648CE3D030107034200");

    /// <summary>
    /// The prefix is 26 bytes. 26 + 65 bytes of uncompressed point = 91, so equal length plus equal
    /// prefix leaves exactly the point.
    /// </summary>
    const int SpkiBytes = 91;

    public string KeyId { get; }
    public string LicenceId { get; }
    public string MachineA { get; }
    public string MachineB { get; }
    public DateTime Issued { get; }
    public DateTime? Expires { get; }
    /// <summary>
    /// Both machine fields must be "*". A single "*" is compared literally like any other value.
    /// </summary>
    public bool AnyMachine => MachineA == "*" && MachineB == "*";

    LicenceCertificate(string keyId, string licenceId, string machineA, string machineB,
                       DateTime issued, DateTime? expires)
    {
        KeyId = keyId;
        LicenceId = licenceId;
        MachineA = machineA;
        MachineB = machineB;
        Issued = issued;
        Expires = expires;
    }

    /// <summary>
    /// Teste que la clé publique est bien un point P-256 valide, pas
    /// seulement un blob de 65 octets de bonne longueur. Sert à refuser
    /// l'activation dès le départ sur une clé mal fabriquée au 
    /// déploiement plutôt que d'échouer silencieusement à chaque
    /// vérification et de laisser croire à un problème réseau.
    /// </summary>
    public static bool IsValidPublicKey(string publicKeyBase64)
    {
        using ECDsa ecdsa = ImportPublicKey(publicKeyBase64);
        // A using declaration accepts null and simply skips Dispose, so a rejected key needs no
        // special case.
        return ecdsa != null;
    }

    static ECDsa ImportPublicKey(string publicKeyBase64)
    {
        if (string.IsNullOrWhiteSpace(publicKeyBase64)) return null;
        try
        {
            byte[] spki = Convert.FromBase64String(publicKeyBase64);

            // Point non compressé SEC1 commençant par 0x04 et
            // uniquement s'il appartient à la courbe P-256 (le préfixe
            // impose la longueur et l'OID du paramètre de courbe nommée,
            // et ImportSubjectPublicKeyInfo vérifie que le point est bien
            // sur la courbe, pas un point arbitraire de 65 octets).
            if (spki.Length != SpkiBytes) return null;
            if (!spki.AsSpan(0, SpkiP256Prefix.Length).SequenceEqual(SpkiP256Prefix)) return null;

            ECDsa ecdsa = ECDsa.Create();
            // The bytes-read count is ignored because the exact length was already checked.
            ecdsa.ImportSubjectPublicKeyInfo(spki, out _);
            return ecdsa;
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return null;
        }
    }

    public static LicenceCertificate ParseAndVerify(string text, string publicKeyBase64)
    {
        // Only LF line endings are accepted. A CR anywhere rejects the text rather than letting
        // the signed bytes differ from what was issued.
        if (string.IsNullOrEmpty(text) || text.Length > MaxLength || text.Contains('\r')) return null;

        // The last "\nsignature=" is used, and the text must end with a newline. This makes the
        // signature line the final line.
        int signatureAt = text.LastIndexOf("\nsignature=", StringComparison.Ordinal);
        if (signatureAt < 0 || !text.EndsWith('\n')) return null;

        // For "...\nsignature=ABC\n", the slice skips the newline and "signature=" and drops the
        // trailing newline, giving "ABC".
        string signatureBase64 = text[(signatureAt + 1 + SignaturePrefix.Length)..^1];
        byte[] signature;
        try { signature = Convert.FromBase64String(signatureBase64); }
        catch (FormatException) { return null; }
        // 64 bytes holds r and s as two 32-byte fields, the IEEE P1363 format used for P-256
        // below.
        if (signature.Length != SignatureBytes) return null;

        // Tout ce qui précède la ligne de signature (last line) est
        // signé, pas seulement les champs nommés un par un. Sinon
        // un fichier pourrait porter deux lignes kid= et n'importe quel
        // émetteur pourrait choisir celle qui est relue en second.
        byte[] signed = Encoding.UTF8.GetBytes(text[..(signatureAt + 1)]);

        using ECDsa publicKey = ImportPublicKey(publicKeyBase64);
        bool valid = publicKey != null && publicKey.VerifyData(
            signed, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (!valid) return null;

        // The newline before the signature line is excluded, so a well-formed body splits into
        // exactly seven lines.
        return ParseFields(text[..signatureAt]);
    }

    static LicenceCertificate ParseFields(string body)
    {
        string[] lines = body.Split('\n');
        // Fields are positional. A missing, extra, blank or reordered line changes the count or a
        // prefix and is rejected.
        if (lines.Length != 7 || lines[0] != Header) return null;

        if (!Field(lines[1], "kid=", out string kid)
            || !Field(lines[2], "licence=", out string licenceId)
            || !Field(lines[3], "machine.a=", out string machineA)
            || !Field(lines[4], "machine.b=", out string machineB)
            || !Field(lines[5], "issued=", out string issued)
            || !Field(lines[6], "expires=", out string expires))
            return null;

        // The machine fields may be empty. An empty expires means no expiry date.
        if (kid.Length == 0 || licenceId.Length == 0) return null;
        if (!TryDate(issued, out DateTime issuedAt)) return null;

        DateTime? expiresAt = null;
        if (expires.Length > 0)
        {
            if (!TryDate(expires, out DateTime value)) return null;
            expiresAt = value;
        }

        return new LicenceCertificate(kid, licenceId, machineA, machineB, issuedAt, expiresAt);
    }

    static bool Field(string line, string prefix, out string value)
    {
        bool match = line.StartsWith(prefix, StringComparison.Ordinal);
        value = match ? line[prefix.Length..] : "";
        return match;
    }

    static bool TryDate(string text, out DateTime utc)
    {
        // A date without an offset is taken as UTC, and one with an offset is converted to UTC.
        bool ok = DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal
                                    | System.Globalization.DateTimeStyles.AssumeUniversal,
                                    out DateTime parsed);
        utc = ok ? DateTime.SpecifyKind(parsed, DateTimeKind.Utc) : default;
        return ok;
    }

    public bool MatchesMachine(MachinePieces pc)
    {
        if (AnyMachine) return true;
        // Either piece matching is enough. An empty field never matches, even against an empty
        // piece.
        return (MachineA.Length > 0 && MachineA == pc.A) || (MachineB.Length > 0 && MachineB == pc.B);
    }

    /// <summary>
    /// The expiry instant itself already counts as expired.
    /// </summary>
    public bool IsExpired(DateTime nowUtc) => Expires is { } expires && nowUtc >= expires;
}
