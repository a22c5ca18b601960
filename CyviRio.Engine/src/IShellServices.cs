namespace CyviRio.Engine;

/// <summary>Ce que l'hôte offre au moteur : dialogues de fichiers, navigateur, démarrage avec Windows.</summary>
public interface IShellServices
{
    /// <summary>Propose d'enregistrer <paramref name="content"/> ; rend ce qui a été fait.</summary>
    Task<FileSaveResult> SaveFileAsync(string suggestedFileName, string content);

    /// <summary>Le contenu du fichier choisi, ou null si l'utilisateur annule.</summary>
    Task<string?> OpenFileAsync(string filter);

    void OpenUrl(string url);

    void ApplyStartWithWindows(bool enabled);
}
