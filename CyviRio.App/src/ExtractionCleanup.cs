/*
 * Removes leftover extraction folders of earlier builds of a single-file app. Run finds the
 * current extraction folder from the runtime's native DLL search paths and takes its parent as the
 * root. It then lists sibling folders that are old enough and hold nothing but loader DLLs, and
 * deletes them unless in dry-run mode or another process with the same executable name is running.
 * Any failure is logged and swallowed, so this never stops startup.
 */
using System.Diagnostics;
using CyviRio.Engine.Runtime;

namespace CyviRio.App;

// Dossiers d'extraction .NET (%TEMP%\.net\<nomExe>\<hash>) : ils
// s'empilaient, un par build.
internal static class ExtractionCleanup
{
    /// <summary>
    /// The only file name a folder may contain and still count as removable.
    /// </summary>
    public const string LoaderName = "WebView2Loader.dll";

    /// <summary>
    /// Both creation and last-write times must be older than this, so a folder that a concurrent
    /// launch is filling right now is left alone.
    /// </summary>
    public static readonly TimeSpan MinAge = TimeSpan.FromMinutes(10);

    // dryRun (mode --data) : on compte, rien n'est supprimé.
    public static void Run(bool dryRun)
    {
        try
        {
            // Null when no search directory matches, in which case nothing is examined.
            var current = CurrentExtractionDirectory();
            if (current is null)
                return;  // pas d'extraction en cours
            // The root is base\<exeName>, the parent of the current per-build folder, and its
            // other children are the candidates.
            var root = Path.GetDirectoryName(current)!;
            var stale = FindStale(root, current, DateTime.UtcNow);
            if (stale.Count == 0)
                return;

            if (dryRun)
            {
                EngineLog.Info($"Dossiers d'extraction d'anciennes versions : {stale.Count} dans {root} "
                    + "(mode --data : rien n'est supprimé)");
                return;
            }
            // A running copy of another build may still be using its folder, so nothing is deleted
            // while one exists.
            if (OtherInstanceRunning())
            {
                EngineLog.Info($"Dossiers d'extraction d'anciennes versions : {stale.Count}, gardés (un autre Nebula tourne)");
                return;
            }

            // The counts come from Delete, so a folder kept because of a lock is excluded from
            // both the deleted number and the bytes.
            var (deleted, bytes) = Delete(stale);
            EngineLog.Info($"Ménage de {root} : {deleted} sur {stale.Count} anciens dossiers d'extraction supprimés "
                + $"({bytes / 1048576.0:F1} Mo)");
        }
        catch (Exception ex)
        {
            EngineLog.Error("Ménage des dossiers d'extraction", ex);
        }
    }

    // Dossier d'extraction courant, déduit des dossiers de recherche des DLL natives.
    public static string? CurrentExtractionDirectory()
    {
        // The name is empty when ProcessPath is null, and FindExtractionDirectory then returns
        // null.
        var exeName = Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "");
        return AppContext.GetData("NATIVE_DLL_SEARCH_DIRECTORIES") is string dirs
            ? FindExtractionDirectory(dirs, exeName, ExtractionBase())
            : null;
    }

    // DOTNET_BUNDLE_EXTRACT_BASE_DIR, sinon le défaut du runtime : GetTempPath()/.net.
    public static string ExtractionBase()
    {
        var fromEnv = Environment.GetEnvironmentVariable("DOTNET_BUNDLE_EXTRACT_BASE_DIR");
        if (!string.IsNullOrWhiteSpace(fromEnv)) return fromEnv;
        return Path.Combine(Path.GetTempPath(), ".net");
    }

    // Entrée pleinement qualifiée, enfant direct de base\<nomExe>, existante.
    public static string? FindExtractionDirectory(string searchDirectories, string exeName,
        string extractionBase)
    {
        if (exeName.Length == 0 || string.IsNullOrWhiteSpace(extractionBase))
            return null;
        // Normalised the same way as each entry below, so the comparison is between canonical
        // paths.
        var required = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Path.Combine(extractionBase, exeName)));

        // Example: with base C:\T\.net and exe App, the entry "C:\T\.net\App\h1\" becomes
        // C:\T\.net\App\h1. Its parent equals required, so if the folder exists it is returned.
        foreach (var entry in searchDirectories.Split(Path.PathSeparator,
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string full;
            try
            {
                full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(entry));
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                or PathTooLongException)
            {
                // An entry that cannot be turned into a full path is skipped instead of failing
                // the search.
                continue;
            }
            var parent = Path.GetDirectoryName(full);
            // The first entry wins if it is fully qualified, sits directly under required
            // (case-insensitive) and exists. Deeper or relative entries never match.
            if (parent is not null
                && Path.IsPathFullyQualified(full)
                && string.Equals(Path.TrimEndingDirectorySeparator(parent), required,
                    StringComparison.OrdinalIgnoreCase)
                && Directory.Exists(full))
                return full;
        }
        return null;
    }

    // Sous-dossiers plus vieux que MinAge, hors dossier courant et jonctions,
    // ne contenant que des loaders.
    public static List<string> FindStale(string root, string current, DateTime nowUtc)
    {
        var stale = new List<string>();
        if (!Directory.Exists(root))
            return stale;
        var currentFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(current));
        // Only direct children of the root are candidates.
        foreach (var path in Directory.EnumerateDirectories(root))
        {
            var dir = new DirectoryInfo(path);
            // Skipped: the current folder, any reparse point (so deletion never follows a junction
            // out of the root), and any folder created or written within MinAge.
            if (string.Equals(Path.TrimEndingDirectorySeparator(dir.FullName), currentFull,
                    StringComparison.OrdinalIgnoreCase)
                || (dir.Attributes & FileAttributes.ReparsePoint) != 0  // jonction
                || nowUtc - dir.CreationTimeUtc < MinAge
                || nowUtc - dir.LastWriteTimeUtc < MinAge)
                continue;
            // An empty folder (0 loaders) is kept, and so is any refused tree (-1).
            if (CountLoaders(dir, 0) >= 1)
                stale.Add(dir.FullName);
        }
        return stale;
    }

    // Nombre de loaders dans l'arbre (profondeur 4 au plus). Fichier étranger,
    // jonction ou arbre trop profond : refus (retourne -1).
    private static int CountLoaders(DirectoryInfo dir, int depth)
    {
        // Depth 0 is the candidate itself, so five levels are walked, and anything deeper refuses
        // the whole tree.
        if (depth > 4)
            return -1;
        var loaders = 0;
        foreach (var entry in dir.EnumerateFileSystemInfos())
        {
            // A reparse point at any level refuses the tree, so the recursive delete never reaches
            // past it.
            if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                return -1;
            if (entry is DirectoryInfo sub)
            {
                var inner = CountLoaders(sub, depth + 1);
                // A refusal anywhere propagates up unchanged.
                if (inner < 0) return -1;
                loaders += inner;
            }
            else if (string.Equals(entry.Name, LoaderName, StringComparison.OrdinalIgnoreCase))
                loaders++;
            else
                return -1;
        }
        return loaders;
    }

    // Suppression un par un : un verrou (antivirus, Explorateur) garde le dossier
    // et ses DLL en cours, le prochain lancement réessaiera.
    public static (int deleted, long bytes) Delete(List<string> stale)
    {
        var deleted = 0;
        long bytes = 0;
        foreach (var path in stale)
        {
            try
            {
                // Sizes are summed first; if the delete then fails, the partial size is dropped
                // and nothing is added.
                long size = 0;
                foreach (var file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
                    size += file.Length;
                // A lock raises IOException or UnauthorizedAccessException; that folder is logged
                // and the loop moves on to the next.
                Directory.Delete(path, true);
                deleted++;
                bytes += size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                EngineLog.Warn($"Dossier d'extraction gardé ({Path.GetFileName(path)}) : {ex.Message}");
            }
        }
        return (deleted, bytes);
    }

    // Autre processus du même nom d'exécutable ; les objets Process sont libérés.
    private static bool OtherInstanceRunning()
    {
        // Falls back to the fixed name when ProcessPath is null.
        var others = Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(Environment.ProcessPath ?? "Nebula"));
        try
        {
            var self = Environment.ProcessId;
            // Matching is by name only, so any other process with the same executable name counts.
            return others.Any(p => p.Id != self);
        }
        finally
        {
            // Every returned Process is disposed, including the entry for this process.
            foreach (var process in others)
                process.Dispose();
        }
    }
}
