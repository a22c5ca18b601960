using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

/// <summary>
/// Decoding of PlayStation input reports into the same <see cref="XInput.Gamepad"/> the rest of the
/// engine already speaks: face buttons are triggers, sticks are axes, D-pad is a hat.
/// </summary>
internal static class PlayStationReports
{
    private const byte HatMask = 0x0F; // Low nibble: 8-way hat, 8 = none
    private const byte Square = 0x10;  // Face buttons in the high nibble of byte 5
    private const byte Cross = 0x20;
    private const byte Circle = 0x40;
    private const byte Triangle = 0x80;
    private const byte L1 = 0x01;      // byte 6
    private const byte R1 = 0x02;
    private const byte L2 = 0x04;      // digital bit; the analogue value is its own byte
    private const byte R2 = 0x08;
    private const byte Share = 0x10;   // byte 6, high nibble
    private const byte Options = 0x20;
    private const byte L3 = 0x40;
    private const byte R3 = 0x80;
    private const byte PsButton = 0x01; // byte 7
    private const byte Touchpad = 0x02;

    /// <summary>
    /// A DualShock 4 report: 0x01 over USB or through an adapter, 0x11 to 0x19 over Bluetooth, of which
    /// 0x11 is CRC-checked.
    /// </summary>
    /// <param name="adapter">
    /// Whether the report came through an adapter, whose 0x01 report flags in byte 31 that no pad is attached.
    /// </param>
    public static ReportResult DecodeDualShock4(ReadOnlySpan<byte> report, bool adapter, ref CrcGuard crc, ref XInput.Gamepad pad)
    {
        if (report.Length < 10)
            return ReportResult.Ignored;

        var id = report[0];
        if (id == 0x01)
        {
            // Bit 0x04 of byte 31 is the adapter's flag that no pad is attached.
            if (adapter && report.Length > 31 && (report[31] & 4) != 0)
                return ReportResult.Absent;

            // The fields start at byte 1: sticks in bytes 1 to 4, buttons in 5 to 7, triggers in 8
            // and 9. The length check of 10 covers all of them.
            pad = FromDualShock4Layout(report, 1);
            return ReportResult.State;
        }

        if (id is >= 0x11 and <= 0x19)
        {
            // A Bluetooth report needs all 78 bytes and the high bit of byte 1 set, or it is
            // ignored. Only 0x11 goes through the CRC check.
            if (report.Length < PlayStationCrc.ReportLength || (report[1] & 0x80) == 0)
                return ReportResult.Ignored;

            if (id == 0x11 && !crc.Accept(report.Slice(0, PlayStationCrc.ReportLength)))
                return ReportResult.Ignored;

            pad = FromDualShock4Layout(report, 3);
            return ReportResult.State;
        }

        return ReportResult.Ignored;
    }

    /// <summary>
    /// A DualSense report: 0x01 in the DualSense layout over USB and in the reduced DualShock 4 layout
    /// over Bluetooth, and 0x31, which is CRC-checked.
    /// </summary>
    public static ReportResult DecodeDualSense(ReadOnlySpan<byte> report, bool bluetooth, ref CrcGuard crc, ref XInput.Gamepad pad)
    {
        if (report.Length < 10)
            return ReportResult.Ignored;

        var id = report[0];

        if (id == 0x01)
        {
            if (bluetooth)
            {
                pad = FromDualShock4Layout(report, 1);
                return ReportResult.State;
            }

            // The DualSense layout at offset 1 reads up to byte 10.
            if (report.Length < 12)
                return ReportResult.Ignored;

            pad = FromDualSenseLayout(report, 1);
            return ReportResult.State;
        }

        if (id == 0x31)
        {
            if (report.Length < PlayStationCrc.ReportLength || !crc.Accept(report.Slice(0, PlayStationCrc.ReportLength)))
                return ReportResult.Ignored;

            // Offset 2, so the fields sit one byte later than in the USB 0x01 report.
            pad = FromDualSenseLayout(report, 2);
            return ReportResult.State;
        }

        return ReportResult.Ignored;
    }

    private static XInput.Gamepad FromDualShock4Layout(ReadOnlySpan<byte> r, int o) => Build(
        lx: r[o], ly: r[o + 1], rx: r[o + 2], ry: r[o + 3],
        b0: r[o + 4], b1: r[o + 5], b2: r[o + 6], l2: r[o + 7], r2: r[o + 8]);

    /// <summary>
    /// The triggers sit at o+4 and o+5, byte o+6 is skipped, and the buttons follow at o+7 to o+9.
    /// </summary>
    private static XInput.Gamepad FromDualSenseLayout(ReadOnlySpan<byte> r, int o) => Build(
        lx: r[o], ly: r[o + 1], rx: r[o + 2], ry: r[o + 3],
        b0: r[o + 7], b1: r[o + 8], b2: r[o + 9], l2: r[o + 4], r2: r[o + 5]);

    /// <summary>The two layouts only differ in where the buttons and analogue triggers sit.</summary>
    internal static XInput.Gamepad Build(byte lx, byte ly, byte rx, byte ry,
        byte b0, byte b1, byte b2, byte l2, byte r2)
    {
        // A hat value of 8 or more, the none value among them, gives no D-pad bits.
        var buttons = PadAxis.Hat(b0 & HatMask);
        if ((b0 & Square) != 0)
            buttons |= XInput.X;
        if ((b0 & Cross) != 0)
            buttons |= XInput.A;
        if ((b0 & Circle) != 0)
            buttons |= XInput.B;
        if ((b0 & Triangle) != 0)
            buttons |= XInput.Y;
        if ((b1 & L1) != 0)
            buttons |= XInput.LeftShoulder;
        if ((b1 & R1) != 0)
            buttons |= XInput.RightShoulder;
        if ((b1 & Options) != 0)
            buttons |= XInput.Start;
        if ((b1 & Share) != 0)
            buttons |= XInput.Back;
        if ((b1 & L3) != 0)
            buttons |= XInput.LeftThumb;
        if ((b1 & R3) != 0)
            buttons |= XInput.RightThumb;
        if ((b2 & PsButton) != 0)
            buttons |= XInput.Guide;
        if ((b2 & Touchpad) != 0)
            buttons |= XInput.Back; // The touchpad click acts as Back.

        // A digital L2 or R2 bit with an analogue value of 0 reads as a full 255 trigger. The Y
        // axes are inverted because up is the low end of the report's byte.
        return new XInput.Gamepad
        {
            Buttons = buttons,
            LeftTrigger = l2 == 0 && (b1 & L2) != 0 ? (byte)255 : l2,
            RightTrigger = r2 == 0 && (b1 & R2) != 0 ? (byte)255 : r2,
            ThumbLX = PadAxis.FromByte(lx),
            ThumbLY = PadAxis.FromByteInverted(ly),
            ThumbRX = PadAxis.FromByte(rx),
            ThumbRY = PadAxis.FromByteInverted(ry),
        };
    }
}
