using System.Diagnostics;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// Generated input for --overlay-demo: the sticks circle in and out of their dead zones, the buttons light in turn,
/// the triggers ramp and a few keys and mouse buttons are typed, handed to the overlay the way engine frames are.
/// </summary>
internal static class OverlayDemo
{
    private static readonly ushort[] Buttons =
    [
        PadSnapshot.A, PadSnapshot.B, PadSnapshot.X, PadSnapshot.Y, PadSnapshot.DPadUp, PadSnapshot.DPadRight,
        PadSnapshot.DPadDown, PadSnapshot.DPadLeft, PadSnapshot.LeftBumper, PadSnapshot.RightBumper, PadSnapshot.Back,
        PadSnapshot.Start, PadSnapshot.Guide, PadSnapshot.LeftStick, PadSnapshot.RightStick,
    ];

    // W, A, S, D, Space, Shift, Q, E, R, Ctrl, then the left and right mouse buttons.
    private static readonly int[] Keys = [17, 30, 31, 32, 57, 42, 16, 18, 19, 29, 512, 513];

    /// <summary>The input at <paramref name="seconds"/> into the demo.</summary>
    public static (PadSnapshot Pad, ulong[] Keys) Frame(double seconds)
    {
        static short Axis(double v) => (short)Math.Round(Math.Clamp(v, -1, 1) * 32767);
        double a = seconds * 2.2, reach = 0.55 + 0.5 * Math.Sin(seconds * 0.9);
        int step = (int)(seconds * 2.5);
        var pad = new PadSnapshot(true, Buttons[step % Buttons.Length],
            (byte)(127.5 * (1 - Math.Cos(seconds * 2.6))), (byte)(127.5 * (1 + Math.Cos(seconds * 1.9))),
            Axis(reach * Math.Cos(a)), Axis(reach * Math.Sin(a)), Axis(0.8 * Math.Sin(-a * 1.3)), Axis(0.8 * Math.Cos(a * 0.7)));
        var keys = new ulong[16];
        foreach (var code in new[] { Keys[step % Keys.Length], Keys[(step + 5) % Keys.Length] })
            keys[code >> 6] |= 1UL << (code & 63);
        return (pad, keys);
    }

    /// <summary>Feeds the overlay from a timer until it is disposed.</summary>
    public static void Start(OverlayWindow window)
    {
        var clock = Stopwatch.StartNew();
        var timer = new System.Windows.Forms.Timer { Interval = 33 };
        timer.Tick += (_, _) =>
        {
            var (pad, keys) = Frame(clock.Elapsed.TotalSeconds);
            if (window.Visible) window.Post(pad, keys);
        };
        window.Disposed += (_, _) => timer.Dispose();
        timer.Start();
    }
}
