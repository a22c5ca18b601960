/*
 * Supplies shell services that do nothing, through one shared instance, so the engine can run
 * without any host window.
 */
namespace CyviRio.Engine;

/// <summary>Aucun dialogue, aucun lanceur : le moteur reste une bibliothèque autonome.</summary>
public sealed class NullShellServices : IShellServices
{
    public static readonly NullShellServices Instance = new();

    /// <summary>
    /// Always answers not saved, with a null path.
    /// </summary>
    public Task<FileSaveResult> SaveFileAsync(string suggestedFileName, string content) =>
        Task.FromResult(new FileSaveResult(false, null));

    public Task<string?> OpenFileAsync(string filter) => Task.FromResult<string?>(null);

    public void OpenUrl(string url)
    {
    }

    public void ApplyStartWithWindows(bool enabled)
    {
    }
}
