namespace CyviRio.Engine.Runtime;

/// <summary>
/// Journal du moteur, un fichier par jour sous le dossier configuré. Sûr depuis n'importe quel fil
/// et ne lève jamais : un journal qui échoue ne doit pas arrêter le programme.
/// </summary>
public static class EngineLog
{
    private const int KeepDays = 7;
    private static readonly object Gate = new();
    private static string? _directory;

    /// <summary>Fixe le dossier des journaux et efface les plus vieux ; peut être appelé plusieurs fois.</summary>
    public static void Configure(string logDirectory)
    {
        try
        {
            Directory.CreateDirectory(logDirectory);
            foreach (var old in Directory.GetFiles(logDirectory, "*.log"))
            {
                if (File.GetLastWriteTimeUtc(old) < DateTime.UtcNow.AddDays(-KeepDays)) File.Delete(old);
            }
        }
        catch (Exception)
        {
        }

        lock (Gate) _directory = logDirectory;
    }

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? error) =>
        Write("ERREUR", error is null ? message : message + " : " + error);

    private static void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;
            string line = $"{now:HH:mm:ss.fff} {level} [{Environment.CurrentManagedThreadId}] {message}{Environment.NewLine}";
            lock (Gate)
            {
                if (_directory is null) return;
                File.AppendAllText(Path.Combine(_directory, $"{now:yyyy-MM-dd}.log"), line);
            }
        }
        catch (Exception)
        {
        }
    }
}
