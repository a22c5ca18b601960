using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

/// <summary>
/// Conversions from the byte-wide axes and hat of a HID report to XInput's ranges.
/// </summary>
internal static class PadAxis
{
    /// <summary>Maps 0..255, centred on 128, to the signed 16-bit stick range.</summary>
    public static short FromByte(byte value)
    {
        // The two halves use different scales so both ends reach the limits: 0 → −32768, 128 → 0,
        // 129 → 258, 255 → 32767.
        if (value < 128)
            return (short)((value - 128) * 256);

        return (short)((value - 128) * 32767 / 127);
    }

    /// <summary>As <see cref="FromByte"/>, for an axis whose up is the low end.</summary>
    public static short FromByteInverted(byte value) => Negate(FromByte(value));

    /// <summary>
    /// The clamp matters because −(−32768) does not fit a short; it becomes 32767.
    /// </summary>
    public static short Negate(int value) => (short)int.Clamp(-value, short.MinValue, short.MaxValue);

    /// <summary>Turns an 8-way hat (0 = up, clockwise, anything else = none) into D-pad buttons.</summary>
    public static ushort Hat(int value) => value switch
    {
        0 => XInput.DPadUp,
        1 => XInput.DPadUp | XInput.DPadRight,
        2 => XInput.DPadRight,
        3 => XInput.DPadDown | XInput.DPadRight,
        4 => XInput.DPadDown,
        5 => XInput.DPadDown | XInput.DPadLeft,
        6 => XInput.DPadLeft,
        7 => XInput.DPadUp | XInput.DPadLeft,
        _ => 0,
    };
}
