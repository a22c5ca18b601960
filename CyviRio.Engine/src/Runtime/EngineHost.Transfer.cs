/*
 * Exports a profile to a JSON file through the shell, and imports one in two steps.
 * ImportProfileAsync reads and checks a file, sanitizes it, gives it a fresh id, runs it through
 * ImportGuard and returns a preview, keeping the profile in _pendingImport. ConfirmImport consumes
 * that profile, settles the disputed games, names it, merges its macros into the library and saves
 * everything. Store work runs under _sync, while the file dialogs are awaited without it. A second
 * import before confirmation replaces the pending one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Runtime;

/// <summary>Export d'un profil avec ce qu'il emploie, et import après un aperçu confirmé.</summary>
public sealed partial class EngineHost
{
    /// <summary>Le profil importé, neutralisé, qui attend la confirmation de la page.</summary>
    private ProfileModel? _pendingImport;

    private async Task<JsonNode?> ExportProfileAsync(JsonObject? args)
    {
        string name, json;
        // The profile is assembled and serialized while the lock is held, and only the two strings
        // leave it, so the save dialog is awaited without blocking other commands.
        lock (_sync)
        {
            var full = _profiles.GetAssembled(Id(args), onlyUsed: true) ?? throw UnknownProfile();
            name = full.Name;
            json = JsonSerializer.Serialize(new ExportFileModel { Profile = full }, EngineJson.Default.ExportFileModel);
        }
        // Every character that is invalid in a file name becomes an underscore, so a profile named
        // "A/B" is offered as A_B.json.
        string file = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)) + ".json";
        var result = await _shell.SaveFileAsync(file, json).ConfigureAwait(false);
        return new JsonObject { ["saved"] = result.Saved, ["path"] = result.Path };
    }

    private async Task<JsonNode?> ImportProfileAsync()
    {
        string? text = await _shell.OpenFileAsync(English ? "Profile (*.json)|*.json" : "Profil (*.json)|*.json")
            .ConfigureAwait(false);
        if (text is null) return null;
        ExportFileModel? file = null;
        try
        {
            var options = new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip };
            // Only a root object whose profile field is itself an object is deserialized; any
            // other shape, and malformed JSON, leaves file null and gets the refusal below.
            if (JsonNode.Parse(text, null, options) is JsonObject { } root && root["profile"] is JsonObject)
                file = root.Deserialize(EngineJson.Default.ExportFileModel);
        }
        catch (JsonException)
        {
        }
        if (file is null)
            throw new EngineRequestException("Ce fichier n'est pas un profil exporté.", "This file is not an exported profile.");

        lock (_sync)
        {
            var profile = ProfileSanitizer.Sanitize(file.Profile);
            // Un identifiant neuf dès l'aperçu : un profil réimporté voit ses jeux disputés par son original.
            profile.Id = _profiles.NewProfileId();
            var done = ImportGuard.Neutralize(profile);
            var conflicts = new JsonArray(ImportGuard.Conflicts(profile, _profiles).Select(c => (JsonNode)new JsonObject
                { ["game"] = c.Game, ["ownerId"] = c.OwnerId, ["ownerName"] = c.OwnerName }).ToArray());
            // The previewed profile waits here for ConfirmImport; InterfaceGone also clears it.
            _pendingImport = profile;
            return ImportPreview.ToJson(profile, done, conflicts);
        }
    }

    /// <summary>Les jeux disputés sont tranchés, le profil prend un nom libre et ses macros entrent dans la bibliothèque.</summary>
    private JsonNode ConfirmImport(JsonObject? args)
    {
        // The pending import is cleared before any step that can fail, so after a failed
        // confirmation the page must import again.
        var p = _pendingImport ?? throw new EngineRequestException("Aucun import en attente.", "No import is waiting.");
        _pendingImport = null;
        // takeGames counts as false when it is absent or not a boolean; every owner profile
        // returned by ResolveConflicts is saved again.
        foreach (var owner in ImportGuard.ResolveConflicts(p, _profiles, Json.Bool(args?["takeGames"]) ?? false))
            _profiles.Save(owner);
        p.Name = _profiles.UniqueName(p.Name, p.Id);
        p.IsDefault = false;
        LibraryMerge.Merge(_profiles.Library, p);
        _profiles.Library.Save();
        _profiles.Save(p);
        Changed();
        return Listing(p);
    }
}
