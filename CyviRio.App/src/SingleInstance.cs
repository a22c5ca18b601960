namespace CyviRio.App;

// Une instance par clé, entre processus : un fichier du dossier temporaire verrouillé
// (un Mutex nommé de Mono ne vaut que dans son processus). Les instances suivantes
// déposent un ordre (« show », « quit ») que la première relève.
internal sealed class SingleInstance : IDisposable
{
    public const string ShowSignal = "show";
    public const string QuitSignal = "quit";

    // Sous Mono, fermer un autre descripteur du fichier lâche le verrou de tout le
    // processus : une clé déjà tenue ici ne rouvre pas le fichier.
    private static readonly HashSet<string> s_held = new(StringComparer.OrdinalIgnoreCase);

    private readonly string _key;
    private readonly string _signalPath;
    private FileStream? _lock;

    public SingleInstance(string key)
    {
        _key = key;
        var basePath = Path.Combine(Path.GetTempPath(), key);
        _signalPath = basePath + ".signal";
        lock (s_held)
        {
            if (!s_held.Add(key))
                return;
            try
            {
                _lock = new FileStream(basePath + ".lock", FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.Read);
                _lock.Lock(0, 1);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _lock?.Dispose();
                _lock = null;
                s_held.Remove(key);
                return;
            }
        }
        TryDelete(_signalPath);   // ordre resté d'une instance précédente
    }

    public bool IsFirst => _lock is not null;

    // Côté instance suivante : l'ordre pour la première.
    public void Send(string signal)
    {
        try
        {
            File.AppendAllText(_signalPath, signal + "\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    // Côté première instance : le prochain ordre reçu, ou null.
    public string? Receive()
    {
        if (!File.Exists(_signalPath))
            return null;
        try
        {
            var signals = File.ReadAllLines(_signalPath);
            File.Delete(_signalPath);
            return signals.Contains(QuitSignal) ? QuitSignal : signals.FirstOrDefault(s => s.Length > 0);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;   // en cours d'écriture : au prochain tour
        }
    }

    public void Dispose()
    {
        var held = _lock;
        _lock = null;
        if (held is null)
            return;
        lock (s_held)
        {
            held.Dispose();
            s_held.Remove(_key);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
