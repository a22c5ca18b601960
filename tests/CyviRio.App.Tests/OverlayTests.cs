using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using CyviRio.Engine;
using CyviRio.Engine.Input;
using CyviRio.Engine.Runtime;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace CyviRio.App.Tests;

// L'overlay : chaque dessin et chaque look, le raccourci, la démo et les nouveaux réglages.
public sealed class OverlayTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "cyvirio-overlay-" + Guid.NewGuid().ToString("N"));
    private readonly EngineHost _engine;

    public OverlayTests() => _engine = new EngineHost(new EngineOptions { DataDirectory = _data }, new NullShellServices());

    public void Dispose()
    {
        _engine.Dispose();
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void EveryDesignAndLookDrawsPresses()
    {
        var idle = new PadSnapshot(true, 0, 0, 0, 0, 0, 0, 0);
        var pressed = new PadSnapshot(true, 0xF3FF, 255, 255, 32767, 0, 0, -32767);
        var keys = new ulong[16];
        foreach (var code in new[] { 17, 30, 512 }) keys[code >> 6] |= 1UL << (code & 63);
        foreach (var mode in new[] { "pad", "playstation", "padSimple", "sticks", "keyboardMouse" })
            foreach (var style in new[] { "sober", "sticker", "neon", "tournament" })
            {
                var options = OverlayOptions.Default with { Mode = mode == "playstation" ? "pad" : mode, Style = style, PlayStation = mode == "playstation" };
                using var window = new OverlayWindow(() => options);
                var rest = Draw(window, () => window.Post(idle, new ulong[16]));
                Assert.NotEqual(rest, Draw(window, () => window.Post(pressed, keys)));
            }
    }

    [Fact]
    public void TheHotkeyShowsAndHidesItAndNewSettingsRestyleIt()
    {
        using var window = OverlayWindow.Attach(_engine, demo: false);
        _engine.OnOverlayHotkey();
        Application.DoEvents();
        Assert.True(window.Visible && _engine.OverlayShown);
        var frame = new InputFrame { Slot = 0, Buttons = PadSnapshot.A };
        var pressed = Draw(window, () => _engine.ShowOnOverlay(frame, PadKind.Xbox));
        var idle = Draw(window, () => _engine.ShowOnOverlay(new InputFrame { Slot = 0 }, PadKind.Xbox));
        Assert.NotEqual(pressed, idle);
        Assert.NotEqual(idle, Draw(window, () => _engine.ShowOnOverlay(new InputFrame { Slot = 0 }, PadKind.PlayStation)));

        using var main = new MainWindow(_engine, new WinFormsShell { Engine = _engine }, Path.Combine(_data, "WebView2"), SystemIcons.Application);
        main.Show();
        window.Follow(main);
        var size = window.Size;
        main.Controls.OfType<WebView2>().Single().CoreWebView2.RaiseWebMessage(
            "{\"type\":\"setSettings\",\"id\":1,\"payload\":{\"overlayMode\":\"keyboardMouse\"}}");
        Assert.True(SpinWait.SpinUntil(() => { Application.DoEvents(); return window.Size != size; }, 5000));

        _engine.OnOverlayHotkey();
        Application.DoEvents();
        Assert.False(window.Visible || _engine.OverlayShown);
    }

    [Fact]
    public void TheDemoAnimatesIt()
    {
        using var window = OverlayWindow.Attach(_engine, demo: true);
        window.Show();
        var first = Pixels(Pump(window, 300));
        Assert.NotEqual(first, Pixels(Pump(window, 300)));
    }

    private static string Draw(OverlayWindow window, Action post)
    {
        post();
        Application.DoEvents();
        return Pixels(window.Frame!);
    }

    private static Bitmap Pump(OverlayWindow window, int ms)
    {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms; Thread.Sleep(10))
            Application.DoEvents();
        return window.Frame!;
    }

    private static string Pixels(Bitmap bitmap)
    {
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            var bytes = new byte[data.Stride * data.Height];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            return Convert.ToBase64String(System.Security.Cryptography.SHA256.Create().ComputeHash(bytes));
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
