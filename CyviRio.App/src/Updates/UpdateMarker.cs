using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Runtime;

namespace CyviRio.App.Updates;

/// <summary>
/// Le marqueur « mis à jour » du dossier de données : écrit avant le remplacement, lu par la
/// nouvelle version pour afficher la version, l'ancienne et les notes, puis effacé.
/// </summary>
internal sealed record UpdateMarker(string Version, string From, string? NotesFr, string? NotesEn)
{
    /// <summary>null si absent ou illisible.</summary>
    public static UpdateMarker? Read(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var json = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
            var version = Json.Str(json, "version");
            var from = Json.Str(json, "from");
            var notes = json?["notes"] as JsonObject;
            return version is null || from is null
                ? null
                : new UpdateMarker(version, from, Json.Str(notes, "fr"), Json.Str(notes, "en"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public static void Write(string path, UpdateManifest applied, string fromVersion)
        => SafeFile.WriteAllText(path, new JsonObject
        {
            ["version"] = applied.Version,
            ["from"] = fromVersion,
            ["notes"] = new JsonObject { ["fr"] = applied.NotesFr, ["en"] = applied.NotesEn },
        }.ToJsonString());

    public static void Delete(string path) => UpdateFiles.TryDelete(path);
}
