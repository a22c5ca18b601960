using System.Reflection;

namespace CyviRio.App;

// Les fichiers de l'interface web, embarqués sous « ui/ » (voir le csproj) ;
// jamais lus sur le disque.
internal static class UiResources
{
    private const string Prefix = "ui/";
    private static readonly Assembly Self = typeof(UiResources).Assembly;

    // Chemin relatif (« index.html », « js/app.js ») → nom de la ressource.
    private static readonly Dictionary<string, string> Names = Self.GetManifestResourceNames()
        .Where(n => n.Replace('\\', '/').StartsWith(Prefix, StringComparison.Ordinal))
        .ToDictionary(n => n.Replace('\\', '/').Substring(Prefix.Length), n => n, StringComparer.Ordinal);

    public static int Count => Names.Count;

    // Un flux neuf à chaque appel ; null si le fichier n'existe pas.
    public static Stream? Open(string path) =>
        Names.TryGetValue(path, out var name) ? Self.GetManifestResourceStream(name) : null;

    public static string ContentType(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".html" or ".htm" => "text/html; charset=utf-8",
        ".js" or ".mjs" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".json" => "application/json; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".ico" => "image/x-icon",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream",
    };
}
