/*
 * Drives MainWindow through the WebView2 stub, with a real EngineHost on a fresh temporary folder.
 * One test checks which requests the embedded page is served, one checks that web messages are
 * answered only from the app origin and that they announce new settings, and one checks that
 * closing the window saves the page's pending edit. Each test builds its own engine and window,
 * and Dispose deletes the folder after releasing both.
 */
using System.Drawing;
using System.Text.Json.Nodes;
using CyviRio.Engine;
using CyviRio.Engine.Runtime;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CyviRio.App.Tests;

// La fenêtre principale à travers le stand-in WebView2, avec un vrai moteur sur un dossier temporaire.
public sealed class MainWindowTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "cyvirio-app-" + Guid.NewGuid().ToString("N"));
    private readonly EngineHost _engine;
    private readonly MainWindow _window;
    private readonly CoreWebView2 _page;

    public MainWindowTests()
    {
        _engine = Engine();
        var shell = new WinFormsShell { Engine = _engine };
        _window = new MainWindow(_engine, shell, Path.Combine(_data, "WebView2"), SystemIcons.Application);
        _window.Show();
        // Single fails the test unless the window holds exactly one WebView2 control.
        _page = _window.Controls.OfType<WebView2>().Single().CoreWebView2;
    }

    public void Dispose()
    {
        _window.Dispose();
        _engine.Dispose();
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void ServesTheEmbeddedInterfaceOnlyFromItsOrigin()
    {
        Assert.True(_window.ShowsInterface);
        var index = _page.Fetch(MainWindow.AppOrigin)!;
        Assert.Equal(200, index.StatusCode);
        Assert.StartsWith("text/html", index.Headers.GetHeader("Content-Type"));
        Assert.Contains("<html", new StreamReader(index.Content!).ReadToEnd());
        // A request to a foreign origin gets 403, a POST to the app origin gets 405 and an unknown
        // file gets 404.
        Assert.Equal(403, _page.Fetch("https://example.invalid/index.html")!.StatusCode);
        Assert.Equal(405, _page.Fetch(MainWindow.AppOrigin + "index.html", "POST")!.StatusCode);
        Assert.Equal(404, _page.Fetch(MainWindow.AppOrigin + "missing.js")!.StatusCode);
    }

    [Fact]
    public void AnswersPageMessagesAndAnnouncesNewSettings()
    {
        JsonObject? changed = null;
        _window.SettingsChanged += data => changed = data;
        const string message = "{\"type\":\"setSettings\",\"id\":7,\"payload\":{\"language\":\"en\"}}";

        // The same message raised from another origin must produce no reply; only the second one,
        // which gives no explicit source, is answered.
        _page.RaiseWebMessage(message, "https://example.invalid/");
        Assert.Empty(_page.PostedMessages);
        _page.RaiseWebMessage(message);

        var reply = JsonNode.Parse(_page.PostedMessages.Single())!;
        Assert.Equal(7, (int)reply["id"]!);
        Assert.True((bool)reply["payload"]!["ok"]!);
        Assert.Equal("en", (string?)changed?["language"]);
        Assert.Equal("en", _engine.Language);
    }

    [Fact]
    public async Task SavesThePagePendingEditOnClose()
    {
        var id = (string)(await _engine.HandleAsync("listProfiles"))!.AsArray()[0]!["id"]!;
        var edited = (await _engine.HandleAsync("getProfile", new JsonObject { ["id"] = id }))!;
        edited["name"] = "Edited before closing";
        // The stubbed script call answers any script that mentions PendingSave with the edited
        // profile; every other script gets null.
        _page.ScriptResult = script => script.Contains("PendingSave") ? edited.ToJsonString() : null;

        _window.Close();

        // A second engine on the same folder reads the profile back, so the edit must have reached
        // the files on disk.
        using var reopened = Engine();
        var saved = (await reopened.HandleAsync("getProfile", new JsonObject { ["id"] = id }))!;
        Assert.Equal("Edited before closing", (string?)saved["name"]);
    }

    /// <summary>
    /// Hooks, gamepad and input injection are switched off in the options.
    /// </summary>
    private EngineHost Engine() => new(new EngineOptions
    {
        DataDirectory = _data, InstallHooks = false, EnableGamepad = false, InjectInput = false,
    }, NullShellServices.Instance);
}
