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
        0 => 0x1,       // up
        1 => 0x1 | 0x8, // up, right
        2 => 0x8,       // right
        3 => 0x2 | 0x8, // down, right
        4 => 0x2,       // down
        5 => 0x2 | 0x4, // down, left
        6 => 0x4,       // left
        7 => 0x1 | 0x4, // up, left
        _ => 0,
    };
}
