/*
 * Captures one reading of the hosted pad as an immutable value: triggers as bytes, sticks as
 * signed 16-bit axes, and buttons as a ushort bit field whose flags are the constants below.
 * IsDown checks for any overlap, so with Buttons 0x2000, IsDown(A | B) gives 0x2000 & 0x3000 =
 * 0x2000 and returns true.
 */
namespace CyviRio.Engine;

/// <summary>État instantané du pad accueilli, sérialisable tel quel.</summary>
public readonly record struct PadSnapshot(
    bool Connected,
    ushort Buttons,
    byte Lt,
    byte Rt,
    short Lx,
    short Ly,
    short Rx,
    short Ry)
{
    public const ushort DPadUp    = 0x0001;
    public const ushort DPadDown  = 0x0002;
    public const ushort DPadLeft  = 0x0004;
    public const ushort DPadRight = 0x0008;
    public const ushort Start      = 0x0010;
    public const ushort Back       = 0x0020;
    public const ushort LeftStick  = 0x0040;
    public const ushort RightStick = 0x0080;
    public const ushort LeftBumper = 0x0100;
    public const ushort RightBumper = 0x0200;
    public const ushort Guide      = 0x0400;
    /// <summary>
    /// Bit 0x0800 is skipped; no constant here names it.
    /// </summary>
    public const ushort A          = 0x1000;
    public const ushort B          = 0x2000;
    public const ushort X          = 0x4000;
    public const ushort Y          = 0x8000;

    /// <summary>Un des boutons du masque est-il enfoncé ?</summary>
    public bool IsDown(ushort mask) => (Buttons & mask) != 0;
}
