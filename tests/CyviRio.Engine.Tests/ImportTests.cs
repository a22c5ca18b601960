/*
 * Reads an exported profile from a JSON string the way import reads it, sanitizes it, then checks
 * each import step against a ProfileStore in a temp folder. The steps run in import order:
 * Neutralize strips risky parts, Conflicts finds games that stored profiles already claim, and
 * ImportPreview builds the summary. After that, ResolveConflicts runs, and the profile is saved
 * under a fresh id with its macros merged into the shared library.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Profiles;
using Xunit;

namespace CyviRio.Engine.Tests;

public class ImportTests
{
    /// <summary>Un profil exporté d'ailleurs, lu comme l'import le lit.</summary>
    private const string Exported = """
        { "formatVersion": 3, "profile": {
          "id": "default", "name": "Pro", "keysEverywhere": true, "games": [ "RocketLeague.exe", "Discord.exe" ],
          "bindings": [
            { "input": "key:02", "action": { "kind": "macro", "macroId": "m-win" } },
            { "input": "key:03", "action": { "kind": "macro", "macroId": "m-esc" } },
            { "input": "key:04", "action": { "kind": "keys", "outputs": [ "key:38", "key:0f" ] }, "label": "4" },
            { "input": "key:05", "action": { "kind": "key", "output": "key:e05b" } },
            { "input": "key:06", "action": { "kind": "text", "text": "gg", "enter": true } } ],
          "macros": [
            { "id": "m-win", "name": "Win", "tracks": [ { "output": "key:e05b", "segments": [ { "start": 0, "end": 10 } ] } ] },
            { "id": "m-esc", "name": "Esc", "tracks": [
                { "output": "key:1d", "segments": [ { "start": 0, "end": 100 } ] },
                { "output": "key:01", "segments": [ { "start": 50, "end": 60 }, { "start": 100, "end": 110 } ] } ] } ] } }
        """;

    [Fact]
    public void GuardNeutralizesAndPreviewTellsWhatComesIn()
    {
        using var dir = new TempDir();
        var store = new ProfileStore(dir["profiles"]);
        store.Load();
        var file = JsonSerializer.Deserialize(Exported, EngineJson.Default.ExportFileModel)!;
        var p = ProfileSanitizer.Sanitize(file.Profile);

        // Neutralize changes p in place and reports what it removed: the Win macro, the second
        // listed program, two bindings and keysEverywhere.
        var done = ImportGuard.Neutralize(p);
        Assert.Equal(["Win"], done.RemovedMacros);
        Assert.Equal(["Discord.exe"], done.RemovedPrograms);
        Assert.Equal((2, true), (done.RemovedBindings, done.KeysEverywhereRemoved));
        var conflicts = ImportGuard.Conflicts(p, store);
        // The remaining game is already claimed by a profile that the fresh store has. The
        // conflict is returned as its exe, that profile's id and its display name.
        Assert.Equal([("RocketLeague.exe", "rocket-league", "Rocket League")], conflicts);

        var preview = ImportPreview.ToJson(p, done, new JsonArray());
        // Three bindings are left of the five, matching the two removed.
        Assert.Equal(3, (int)preview["bindings"]!);
        Assert.Equal("""[{"input":"key:06","label":null,"text":"gg","enter":true}]""", preview["texts"]!.ToJsonString());
        // Macro keys are listed once per segment, so key:01 appears twice for its two segments.
        Assert.Equal("""[{"name":"Esc","keys":["key:1d","key:01","key:01"],"more":0}]""", preview["macroDetails"]!.ToJsonString());
        // Dangerous combinations are flagged both inside macros and in key bindings, and a binding
        // entry carries its label.
        Assert.Equal("""[{"kind":"macro","name":"Esc","combos":["ctrlEsc"]},{"kind":"binding","input":"key:04","label":"4","combos":["altTab"]}]""",
            preview["dangers"]!.ToJsonString());

        // Confirmé sans reprendre le jeu : le profil entre sous un id neuf, ses macros dans la bibliothèque.
        Assert.Empty(ImportGuard.ResolveConflicts(p, store, takeGames: false));
        p.Id = store.NewProfileId();
        p.Name = store.UniqueName(p.Name, p.Id);
        // Merge adds the profile's macros to the library, so m-esc is counted as used by one
        // binding of the saved profile.
        LibraryMerge.Merge(store.Library, p);
        store.Save(p);
        Assert.Empty(store.Get(p.Id)!.Games);
        Assert.Contains(store.Library.Data.Macros, m => m.Id == "m-esc");
        Assert.Equal(1, store.Library.Usage("m-esc", store.All()).Bindings);
    }
}
