/*
 * Turns the command-line arguments into an immutable set of flags and an optional data directory.
 * From that directory it derives the WebView2 profile folder and a per-directory instance key.
 * Parse is the only way to build an instance, because every property has a private init.
 */
using System.Security.Cryptography;
using System.Text;

namespace CyviRio.App;

// CLI de l'hôte.
internal sealed class AppOptions
{
    public bool Minimized { get; private init; }        // --minimized

    public bool Quit { get; private init; }             // --quit

    public bool Overlay { get; private init; }          // --overlay

    public bool OverlayDemo { get; private init; }      // --overlay-demo

    // --data : dossier de données
    public string? DataDirectory { get; private init; }

    // Canaux distincts par dossier de données.
    public string WebViewDataDirectory => DataDirectory is null
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Nebula", "WebView2")
        : Path.Combine(DataDirectory, "WebView2");

    /// <summary>
    /// Without --data the key is the fixed name. Otherwise it is that name plus the first 16 hex
    /// characters of the SHA-256 of the upper-cased path, so paths that differ only in case give
    /// the same key.
    /// </summary>
    public string InstanceKey => DataDirectory is null
        ? "Nebula"
        : "Nebula-" + Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(DataDirectory.ToUpperInvariant())))[..16];

    public static AppOptions Parse(string[] args)
    {
        var minimized = false;
        var quit = false;
        var overlay = false;
        var overlayDemo = false;
        string? data = null;
        // Flags match case-insensitively, unknown arguments are ignored, and when --data is
        // repeated the last value wins.
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--minimized": minimized = true; break;
                case "--quit": quit = true; break;
                case "--overlay": overlay = true; break;
                case "--overlay-demo": overlayDemo = true; break;
                // The guard lets a trailing --data with no value fall through as unknown.
                // Otherwise the value is consumed so the loop does not read it as a flag.
                case "--data" when i + 1 < args.Length: data = args[++i]; break;
            }
        }
        // Blank values become null, and other values become an absolute path without a trailing
        // separator, so "C:\x\" and "C:\x" give the same InstanceKey.
        if (!string.IsNullOrWhiteSpace(data))
            data = Path.TrimEndingDirectorySeparator(Path.GetFullPath(data));
        else
            data = null;
        return new AppOptions
        {
            Minimized = minimized, Quit = quit,
            Overlay = overlay, OverlayDemo = overlayDemo,
            DataDirectory = data,
        };
    }
}
