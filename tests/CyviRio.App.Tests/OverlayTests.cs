/*
 * Tests the overlay window by hashing its rendered frame. Each drawing must differ between idle
 * and pressed input for every mode and style, and the frame must also change when input comes
 * through the engine, after a settings change, and over time in demo mode. The hotkey test feeds
 * key events to the engine's router and polls until the window reacts. Test classes run one after
 * another because Mono's WinForms windows do not support several UI threads.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using CyviRio.Engine;
using CyviRio.Engine.Input;
using CyviRio.Engine.Runtime;
using Xunit;

// Les fenêtres WinForms de Mono ne supportent pas plusieurs fils d'interface : les classes de test passent l'une après l'autre.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
        // Each code sets bit code & 63 of word code >> 6, so code 30 sets bit 30 of keys[0]; the
        // 16 words cover codes 0 to 1023.
        foreach (var code in new[] { 17, 30, InputIds.Left }) keys[code >> 6] |= 1UL << (code & 63);
        foreach (var mode in new[] { "pad", "playstation", "padSimple", "sticks", "keyboardMouse" })
            foreach (var style in new[] { "sober", "sticker", "neon", "tournament" })
            {
                // playstation is not itself a mode: it draws the pad mode with the PlayStation
                // flag set.
                var options = OverlayOptions.Default with { Mode = mode == "playstation" ? "pad" : mode, Style = style, PlayStation = mode == "playstation" };
                using var window = new OverlayWindow(() => options);
                // Each look is drawn at rest and pressed; equal hashes would mean the press drew
                // nothing.
                var rest = Draw(window, () => window.Post(idle, new ulong[16]));
                Assert.NotEqual(rest, Draw(window, () => window.Post(pressed, keys)));
            }
    }

    [Fact]
    public void TheHotkeyShowsAndHidesItAndNewSettingsRestyleIt()
    {
        using var window = OverlayWindow.Attach(_engine, demo: false);
        PressOverlayHotkey();
        Assert.True(Until(() => window.Visible) && _engine.OverlayShown);
        IPadListener listener = _engine;
        // Here input reaches the overlay through the engine as an IPadListener, not through
        // OverlayWindow.Post.
        var pressed = Draw(window, () => listener.OnInputFrame(new InputFrame { Slot = 0, Buttons = PadSnapshot.A }));
        var idle = Draw(window, () => listener.OnInputFrame(new InputFrame { Slot = 0 }));
        Assert.NotEqual(pressed, idle);

        _engine.HandleAsync("setSettings", new JsonObject { ["padStyle"] = "playstation" }).GetAwaiter().GetResult();
        // After the pad style switches, the frame must stop matching the idle hash.
        Assert.True(Until(() => Pixels(window.Frame!) != idle));
        var size = window.Size;
        _engine.HandleAsync("setSettings", new JsonObject { ["overlayMode"] = "keyboardMouse" }).GetAwaiter().GetResult();
        // Switching the overlay mode to keyboardMouse must change the window size.
        Assert.True(Until(() => window.Size != size));

        PressOverlayHotkey();
        Assert.True(Until(() => !window.Visible) && !_engine.OverlayShown);
    }

    [Fact]
    public void TheDemoAnimatesIt()
    {
        using var window = OverlayWindow.Attach(_engine, demo: true);
        window.Show();
        var first = Pixels(Pump(window, 300));
        Assert.NotEqual(first, Pixels(Pump(window, 300)));
    }

    /// <summary>Ctrl+Alt+O, le raccourci de l'overlay par défaut, tel que le fil des hooks le remet au routeur.</summary>
    private void PressOverlayHotkey()
    {
        // The probe reads the router's own key state, so the modifiers count as down once the keys
        // below are fed in.
        _engine.Router.ModifierProbe = (code, _) => _engine.Router.IsDown(code);
        // Presses the three keys in order and then releases them in reverse order, each with the
        // current timestamp.
        foreach (var (code, up) in new[] { (0x1d, false), (0x38, false), (0x18, false), (0x18, true), (0x38, true), (0x1d, true) })
            _engine.Router.OnKey(code, up, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Pumps messages between checks and gives up after 5000 ms with false, which the asserts turn
    /// into a failure.
    /// </summary>
    private static bool Until(Func<bool> condition) =>
        SpinWait.SpinUntil(() => { Application.DoEvents(); return condition(); }, 5000);

    /// <summary>
    /// Runs the post, pumps pending messages once, then hashes the resulting frame.
    /// </summary>
    private static string Draw(OverlayWindow window, Action post)
    {
        post();
        Application.DoEvents();
        return Pixels(window.Frame!);
    }

    private static Bitmap Pump(OverlayWindow window, int ms)
    {
        // Keeps pumping for ms milliseconds, sleeping 10 ms between rounds, so the demo has time
        // to move on.
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < ms; Thread.Sleep(10))
            Application.DoEvents();
        return window.Frame!;
    }

    private static string Pixels(Bitmap bitmap)
    {
        // Locking as 32bpp premultiplied ARGB gives every frame the same byte layout, so hashes
        // compare like with like; stride times height covers every row.
        var data = bitmap.LockBits(new Rectangle(Point.Empty, bitmap.Size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            var bytes = new byte[data.Stride * data.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
            // The Base64 SHA-256 of the bytes stands for the frame, so equal strings mean the
            // frames' bytes match.
            return Convert.ToBase64String(SHA256.Create().ComputeHash(bytes));
        }
        finally
        {
            // Unlocked in finally, so the bitmap is released even if the copy throws.
            bitmap.UnlockBits(data);
        }
    }
}
