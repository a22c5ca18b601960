using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Runtime;

namespace CyviRio.App.Updates;

/// <summary>
/// L'ardoise de l'essai d'une mise à jour : la version essayée, celle qu'elle remplace, et l'état
/// (« pending » : à essayer, « running » : essai en cours, « refused » : arrêtée pendant son essai).
/// </summary>
internal sealed record UpdateTrial(string Version, string From, string State)
{
    /// <summary>Démarrée depuis si longtemps, ou interface affichée depuis si longtemps : la version tient.</summary>
    public static readonly TimeSpan ConfirmAfter = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan ConfirmAfterInterface = TimeSpan.FromSeconds(3);

    /// <summary>null si absente ou illisible.</summary>
    public static UpdateTrial? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var json = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            var version = Json.Str(json, "version");
            var from = Json.Str(json, "from");
            var state = Json.Str(json, "state");
            return version is null || from is null || state is null ? null : new UpdateTrial(version, from, state);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Lève IOException ou UnauthorizedAccessException.</summary>
    public static void Write(string path, UpdateTrial trial)
        => SafeFile.WriteAllText(path, new JsonObject
        {
            ["version"] = trial.Version,
            ["from"] = trial.From,
            ["state"] = trial.State,
        }.ToJsonString());

    public static void Delete(string path) => UpdateFiles.TryDelete(path);

    public static bool IsConfirmed(TimeSpan uptime, TimeSpan? interfaceShownFor)
        => uptime >= ConfirmAfter || interfaceShownFor >= ConfirmAfterInterface;

    /// <summary>Au démarrage de <paramref name="runningVersion"/> : essai à commencer, essai raté
    /// (la même version tournait encore en essai : elle s'est arrêtée), ou ardoise à oublier.</summary>
    public static TrialStart Decide(UpdateTrial? state, string runningVersion)
    {
        if (state is null) return TrialStart.None;
        if (state.State == "refused")
            return state.From == runningVersion ? TrialStart.None : TrialStart.Forget;
        if (state.Version != runningVersion) return TrialStart.Forget;
        return state.State switch
        {
            "pending" => TrialStart.Attempt,
            "running" => TrialStart.Cancelled,
            _ => TrialStart.Forget,
        };
    }

    public bool IsRunningTrialOf(string version) => State == "running" && Version == version;

    /// <summary>La version refusée après un essai raté, quand <paramref name="version"/> est celle qui est revenue.</summary>
    public string? RefusedVersionFor(string version) => State == "refused" && From == version ? Version : null;
}
