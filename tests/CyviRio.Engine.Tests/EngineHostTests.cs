/*
 * Sends requests to the engine host through TestHost, which owns a temporary data folder. Run
 * returns the data of a successful reply and throws EngineRequestException on a refusal.
 * HandleMessageAsync is called directly when the test must see the reply id or the error wrapper.
 * Settings and profiles are kept as JSON files in that folder, so tests can check the disk after
 * each request.
 */
using System.Text.Json.Nodes;
using CyviRio.Engine.Runtime;
using Xunit;

namespace CyviRio.Engine.Tests;

public sealed class EngineHostTests : IDisposable
{
    private readonly TestHost _test = new();

    public void Dispose() => _test.Dispose();

    private Task<JsonNode?> Run(string type, JsonObject? payload = null) => _test.Run(type, payload);

    [Fact]
    public async Task MessagesAreAnsweredWithTheirIdAndRefusalsInTheUiLanguage()
    {
        // The reply echoes the request id and wraps the result as payload.ok and payload.data. The
        // default language is fr.
        var reply = await _test.Host.HandleMessageAsync(JsonNode.Parse("""{"type":"getSettings","id":7}"""));
        Assert.Equal(7, (int)reply["id"]!);
        Assert.True((bool)reply["payload"]!["ok"]!);
        Assert.Equal("fr", (string)reply["payload"]!["data"]!["language"]!);

        // Switching to English first makes the refusal below come back in English.
        await Run("setSettings", new JsonObject { ["language"] = "en" });
        reply = await _test.Host.HandleMessageAsync(JsonNode.Parse("""{"type":"setSettings","id":8,"payload":{"toggleHotkey":"nope"}}"""));
        Assert.Equal("Invalid shortcut.", (string)reply["payload"]!["error"]!);
        // A message that is not an object still gets a reply, with ok set to false.
        reply = await _test.Host.HandleMessageAsync(JsonNode.Parse("[1]"));
        Assert.False((bool)reply["payload"]!["ok"]!);
    }

    [Fact]
    public async Task SettingsAreMergedSavedAndReset()
    {
        Assert.True(File.Exists(Path.Combine(_test.Dir, "settings.json")));
        // Only the given keys change. The reply holds the merged settings, and the file is
        // rewritten indented.
        var data = await Run("setSettings", new JsonObject { ["deadzone"] = 5000, ["overlayMode"] = "sticks" });
        Assert.Equal(5000, (int)data!["deadzone"]!);
        Assert.Contains("\"overlayMode\": \"sticks\"", File.ReadAllText(Path.Combine(_test.Dir, "settings.json")));

        data = await Run("resetSettings");
        Assert.Equal("pad", (string)data!["overlayMode"]!);
        // After a reset, getSettings returns the same data that resetSettings returned.
        Assert.Equal(data.ToJsonString(), (await Run("getSettings"))!.ToJsonString());
    }

    [Fact]
    public async Task ProfilesAreListedEditedAndDeleted()
    {
        var list = (JsonArray)(await Run("listProfiles"))!;
        // A fresh store starts with two profiles, exactly one of them marked default.
        Assert.Equal(2, list.Count);
        string defaultId = (string)list.Single(p => (bool)p!["isDefault"]!)!["id"]!;

        var created = await Run("newProfile", new JsonObject { ["name"] = "Mine" });
        string id = (string)created!["id"]!;
        var copy = await Run("duplicateProfile", new JsonObject { ["id"] = id });
        // A copy gets (2) appended to its name so that the name stays unique.
        Assert.Equal("Mine (2)", (string)copy!["name"]!);

        var profile = (JsonObject)(await Run("getProfile", new JsonObject { ["id"] = id }))!;
        profile["name"] = "Renamed";
        profile["games"] = new JsonArray("game.exe");
        await Run("saveProfile", profile);
        var saved = ((JsonArray)(await Run("listProfiles"))!).Single(p => (string)p!["id"]! == id)!;
        Assert.Equal("Renamed", (string)saved["name"]!);
        Assert.Equal("game.exe", (string)saved["games"]![0]!);

        await Run("setDefaultProfile", new JsonObject { ["id"] = id });
        list = (JsonArray)(await Run("listProfiles"))!;
        Assert.Equal(id, (string)list.Single(p => (bool)p!["isDefault"]!)!["id"]!);

        // Even the default profile can be deleted: its file is removed, and asking for it
        // afterwards throws.
        await Run("deleteProfile", new JsonObject { ["id"] = defaultId });
        Assert.False(File.Exists(Path.Combine(_test.Dir, "profiles", defaultId + ".json")));
        await Assert.ThrowsAsync<EngineRequestException>(() => Run("getProfile", new JsonObject { ["id"] = defaultId }));
        // An unknown macro id is reported as used by zero bindings.
        Assert.Equal(0, (int)(await Run("macroUsage", new JsonObject { ["id"] = "m-none" }))!["bindings"]!);
    }

    [Fact]
    public async Task StateNamesTheActiveProfile()
    {
        var state = (await Run("getState"))!;
        Assert.True((bool)state["enabled"]!);
        var list = (JsonArray)(await Run("listProfiles"))!;
        Assert.Equal((string)list.Single(p => (bool)p!["isDefault"]!)!["id"]!, (string)state["activeProfile"]!);
    }
}
