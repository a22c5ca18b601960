namespace CyviRio.App.Updates;

/// <summary>Plusieurs adresses pour le même manifeste, essayées dans l'ordre.</summary>
internal static class UpdateSources
{
    /// <summary>Le premier essai réussi l'emporte ; chaque échec est signalé sauf le dernier, qui remonte.</summary>
    public static async Task<T> FirstSuccessAsync<T>(IReadOnlyList<Uri> urls,
        Func<Uri, CancellationToken, Task<T>> attempt, Action<Uri, Exception> onFailure, CancellationToken ct)
    {
        for (var i = 0; ; i++)
        {
            try
            {
                return await attempt(urls[i], ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (i < urls.Count - 1 && !ct.IsCancellationRequested)
            {
                onFailure(urls[i], ex);
            }
        }
    }
}
