namespace CyviRio.App.Interface;

/// <summary>
/// Identité du programme et adresses des mises à jour. Les adresses et la clé publique sont
/// celles de l'éditeur : vides ici, le programme se met à jour seulement s'il les a.
/// </summary>
internal static class AppInfo
{
    public const string Name = "CyviRio";
    public const string Version = "1.2.0";

    // Essayée en premier, puis UpdateManifestUrl ; une adresse vide est sautée.
    public const string UpdateWorkerManifestUrl = "";
    public const string UpdateManifestUrl = "";

    // Clé publique P-256 qui signe les manifestes (SPKI DER en base64).
    public const string UpdatePublicKey = "";
}
