using System.Diagnostics;
using CyviRio.Engine.Core;
using CyviRio.Engine.Input;
using CyviRio.Engine.Native;
using CyviRio.Engine.Output;
using CyviRio.Engine.Profiles;
using Xunit;

namespace CyviRio.Engine.Tests;

/// <summary>Les rapports des manettes, le routeur et l'enregistreur, les manettes et les hooks jusqu'au cœur, les claviers dessinés.</summary>
public class InputTests
{
    private static readonly long T0 = Stopwatch.Frequency;
    private static long At(int ms) => T0 + ms * (Stopwatch.Frequency / 1000);

    [Fact]
    public void PlayStationReportsDecodeButtonsSticksTriggersAndTheirChecks()
    {
        var crc = new CrcGuard();
        var pad = new XInput.Gamepad();
        // DualShock 4 en USB : stick gauche en haut à droite, croix et chapeau en haut, L1, L2 sans valeur, PS.
        var usb = new byte[32];
        new byte[] { 0x01, 255, 0, 128, 128, 0x20, 0x05, 0x01 }.CopyTo(usb, 0);
        Assert.Equal(ReportResult.State, PlayStationReports.DecodeDualShock4(usb, false, ref crc, ref pad));
        Assert.Equal(XInput.A | XInput.DPadUp | XInput.LeftShoulder | XInput.Guide, pad.Buttons);
        Assert.Equal([32767, 32767, 0, 255], new int[] { pad.ThumbLX, pad.ThumbLY, pad.ThumbRX, pad.LeftTrigger });
        usb[31] = 4; // l'adaptateur dit qu'aucune manette n'est là
        Assert.Equal(ReportResult.Absent, PlayStationReports.DecodeDualShock4(usb, true, ref crc, ref pad));

        // En Bluetooth (0x11), un rapport à la somme fausse est écarté ; la vraie somme (CRC-32 de 0xA1 puis 74 octets) passe.
        var bt = new byte[78];
        new byte[] { 0x11, 0x80, 0, 128, 128, 128, 128, 0x88, 0, 0, 0, 200 }.CopyTo(bt, 0);
        Assert.Equal(ReportResult.Ignored, PlayStationReports.DecodeDualShock4(bt, false, ref crc, ref pad));
        BitConverter.GetBytes(0xF755989Eu).CopyTo(bt, 74);
        Assert.Equal(ReportResult.State, PlayStationReports.DecodeDualShock4(bt, false, ref crc, ref pad));
        Assert.Equal((XInput.Y, 200), (pad.Buttons, (int)pad.RightTrigger));

        // DualSense en USB : gâchettes avant les boutons ; rond, chapeau en bas, Options.
        byte[] ds = [0x01, 128, 128, 128, 128, 100, 0, 0, 0x44, 0x20, 0, 0];
        Assert.Equal(ReportResult.State, PlayStationReports.DecodeDualSense(ds, false, ref crc, ref pad));
        Assert.Equal((XInput.B | XInput.DPadDown | XInput.Start, 100), (pad.Buttons, (int)pad.LeftTrigger));
    }

    [Fact]
    public void SwitchProAndGenericReportsMapToTheXboxLayout()
    {
        var range = new SwitchStickRange();
        var pad = new XInput.Gamepad();
        // Rapport complet 0x30 : A, +, bas et ZL ; stick gauche à droite (2048 + 1100 sur 12 bits), droit au centre.
        byte[] full = [0x30, 0, 0, 0x04, 0x02, 0x81, 0x4C, 0x0C, 0x80, 0x00, 0x08, 0x80];
        Assert.Equal(ReportResult.State, SwitchProReports.Decode(full, range, ref pad));
        Assert.Equal(XInput.A | XInput.Start | XInput.DPadDown, pad.Buttons);
        Assert.Equal([32767, 0, 0, 255], new int[] { pad.ThumbLX, pad.ThumbLY, pad.ThumbRX, pad.LeftTrigger });
        // Rapport simple 0x3F : A et ZL, chapeau à droite, stick gauche tout en haut (Y inversé).
        byte[] simple = [0x3F, 0x41, 0, 2, 0, 0x80, 0, 0, 0, 0x80, 0, 0x80];
        Assert.Equal(ReportResult.State, SwitchProReports.Decode(simple, range, ref pad));
        Assert.Equal((XInput.A | XInput.DPadRight, 255, 0, 32767),
            (pad.Buttons, (int)pad.LeftTrigger, (int)pad.ThumbLX, (int)pad.ThumbLY));
        Assert.Equal(ReportResult.Ignored, SwitchProReports.Decode([0x21, .. new byte[11]], range, ref pad));

        // Générique : stick droit sur Z/Rz (Z signé sur 10 bits), Rx en gâchette gauche, touche 8 en gâchette droite.
        var layout = new GenericLayout
        {
            X = HidAxis.From(0, 255, 8), Y = HidAxis.From(0, 255, 8), Z = HidAxis.From(-512, 511, 10),
            Rz = HidAxis.From(0, 255, 8), Rx = HidAxis.From(0, 1023, 10), Hat = HidAxis.From(0, 7, 4),
        };
        var values = new GenericValues { X = 255, Y = 0, Z = 0x200, Rz = 0, Rx = 512, Hat = 2 };
        pad = GenericPad.Map(layout, values, [1, 8]);
        Assert.Equal(XInput.X | XInput.DPadRight, pad.Buttons);
        Assert.Equal([32767, 32767, -32768, 32767, 128, 255],
            new int[] { pad.ThumbLX, pad.ThumbLY, pad.ThumbRX, pad.ThumbRY, pad.LeftTrigger, pad.RightTrigger });
    }

    [Fact]
    public void RecordingThroughTheRouterKeepsTheUsersEscapeAndDropsTheStopPress()
    {
        var rig = new Rig();
        var router = rig.Router;
        router.OnKey(0x1e, false, At(0)); // A, déjà tenue au départ
        var recorder = new Recorder(At(0), null);
        router.Recorder = recorder;
        router.OnKey(0x1e, false, At(100)); // sa répétition et son relâchement ne comptent pas
        router.OnKey(0x1e, true, At(150));
        router.OnKey(1, false, At(200)); // Échap de l'utilisateur
        router.OnKey(1, true, At(250));
        router.OnKey(0x2c, false, At(300)); // Z, répétée : un seul appui
        router.OnKey(0x2c, false, At(330));
        router.OnKey(0x2c, true, At(400));
        router.OnKey(0x43, false, At(500)); // F9 arrête l'enregistrement
        Assert.Equal("key:01 0-50 key:2c 100-200", Tracks(Recorder.ToMacro(recorder.Snapshot(), At(500), "m", "M", "#fff")));

        // Un clic gauche d'arrêt est retiré de même.
        RecordedEvent[] clicked = [new(0x1e, true, At(0)), new(0x1e, false, At(10)), new(InputIds.Left, true, At(20))];
        Assert.Equal("key:1e 0-10", Tracks(Recorder.ToMacro(clicked, At(20), "m", "M", "#fff")));
    }

    [Fact]
    public void PadEdgesReachTheCoreOncePerInputUnlessCapturedOrUnbound()
    {
        var rig = new Rig(("pad:A", "key:1e"));
        var poller = new PadPoller(rig.Core, rig.Router, rig, readHid: false);
        poller.InjectForTest(0, 1u << 0 | 1u << 1, At(0)); // A liée, B libre
        poller.InjectForTest(1, 1u << 0, At(5)); // A aussi sur la seconde manette
        poller.InjectForTest(0, 0, At(10)); // la seconde tient encore A
        rig.Core.Advance(At(10));
        Assert.Equal("+key:1e", rig.Take());
        poller.InjectForTest(1, 0, At(20));
        rig.Core.Advance(At(20));
        Assert.Equal("-key:1e", rig.Take());

        rig.Router.Capture = new CaptureRequest(false, true, false);
        poller.InjectForTest(0, 1u << 0, At(30));
        rig.Core.Advance(At(30));
        Assert.Equal(("", InputIds.PadBase), (rig.Take(), rig.Captured));

        // Gâchette : appui au-dessus du seuil, relâchement un huitième plus bas seulement.
        var g = new XInput.Gamepad { LeftTrigger = 31, ThumbLX = -8000 };
        var bits = PadPoller.ComputeBits(in g, 0, 7849, 30);
        Assert.Equal(1u << 15 | 1u << 19, bits);
        g.LeftTrigger = 28;
        Assert.Equal(1u << 15, PadPoller.ComputeBits(in g, bits, 7849, 30) & 1u << 15);
        g.LeftTrigger = 27;
        Assert.Equal(0u, PadPoller.ComputeBits(in g, bits, 7849, 30) & 1u << 15);
    }

    [Fact]
    public unsafe void HookStructsAreRoutedAndTheWheelPassesThrough()
    {
        var rig = new Rig(("key:1e", "key:30"), ("mouse:X2", "mouse:Left"));
        var key = new Win32.KBDLLHOOKSTRUCT { vkCode = 0x41, scanCode = 0x1e };
        Assert.True(HookThread.RouteKey(rig.Router, &key));
        key.flags = 0x80; // relâchement
        Assert.True(HookThread.RouteKey(rig.Router, &key));

        var mouse = new Win32.MSLLHOOKSTRUCT { mouseData = Win32.XBUTTON2 << 16 };
        Assert.True(HookThread.RouteMouse(rig.Router, Win32.WM_XBUTTONDOWN, &mouse));
        Assert.True(rig.Router.IsDown(InputIds.Xbutton2));
        Assert.False(HookThread.RouteMouse(rig.Router, 0x20A, &mouse)); // WM_MOUSEWHEEL
        Assert.True(HookThread.RouteMouse(rig.Router, Win32.WM_XBUTTONUP, &mouse));
        mouse.dwExtraInfo = SendInputSink.Marker; // injecté par le moteur lui-même
        Assert.False(HookThread.RouteMouse(rig.Router, Win32.WM_XBUTTONDOWN, &mouse));
        rig.Core.Advance(At(0));
        Assert.Equal("+key:30 -key:30 +mouse:Left -mouse:Left", rig.Take());
    }

    [Fact]
    public void BothKeyboardLayoutsHoldTheDrawnKeys()
    {
        var iso = KeyboardLayout.Get("iso");
        var us = KeyboardLayout.Get("us");
        Assert.Same(iso, KeyboardLayout.Get("dvorak"));
        Assert.Equal(30, iso.Keys.Count);
        Assert.Equal(29, us.Keys.Count);
        Assert.Contains(iso.Keys, k => k.Code == 0x56);
        Assert.DoesNotContain(us.Keys, k => k.Code == 0x56);
        Assert.Equal(2.25f, us.Keys.Single(k => k.Code == 0x2a).W);
        var win = iso.Keys.Single(k => k.Code == InputIds.KeyLWin);
        Assert.Equal(("key:e05b", "⊞", "main"), (win.Id, win.Sym, win.Zone));
        Assert.Equal("fn", iso.Keys.Single(k => k.Code == InputIds.KeyEscape).Zone);
    }

    private static string Tracks(MacroModel macro) =>
        string.Join(" ", macro.Tracks.Select(t => t.Output + " " + string.Join(",", t.Segments.Select(s => s.Start + "-" + s.End))));

    private sealed class Rig : IRouterListener, IOutputSink, IPadListener
    {
        private readonly List<string> _sent = [];
        public readonly EngineCore Core;
        public readonly InputRouter Router;
        public int Captured = -1;

        public Rig(params (string Input, string Output)[] bindings)
        {
            Core = new EngineCore(this, null, manual: true);
            var profile = new ProfileModel
            {
                Bindings = [.. bindings.Select(b => new BindingModel
                {
                    Input = b.Input, Action = new() { Kind = b.Output.StartsWith("key") ? "key" : "mouse", Output = b.Output },
                })],
            };
            Router = new InputRouter(Core, this) { ModifierProbe = (_, _) => false, Snapshot = LiveConfig.Build(profile, null) };
        }

        public string Take()
        {
            var text = string.Join(" ", _sent);
            _sent.Clear();
            return text;
        }

        public void Down(int output) => _sent.Add("+" + InputIds.Format(output));

        public void Up(int output) => _sent.Add("-" + InputIds.Format(output));

        public void OnCaptureDone(CaptureRequest capture, int code) => Captured = code;

        public void OnHotkey() { }

        public void OnOverlayHotkey() { }

        public void OnPadsChanged() { }

        public void OnPadFailed(Exception error) { }

        public void OnInputFrame(InputFrame frame) { }
    }
}
