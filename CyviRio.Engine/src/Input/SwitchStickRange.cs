/*
 * Maps a centered stick reading onto the signed 16-bit range, keeping per-axis extremes that start
 * at a half-range set by the report mode and widen as larger readings arrive; a mode change resets
 * all four axes.
 */
using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

internal sealed class SwitchStickRange
{
    public const byte SimpleMode = 0x1;
    public const byte FullMode = 0x2;

    // Starting half-range of each axis, per report mode, before the stick has shown more.
    public const int SimpleInitialExtent = 0x4000;
    public const int FullInitialExtent = 1100;
    private readonly int[] _min = new int[4];
    private readonly int[] _max = new int[4];
    private byte _mode;

    public short Scale(byte mode, int axis, int centered)
    {
        if (mode != _mode)
        {
            _mode = mode;
            // Any mode other than SimpleMode uses the full-mode extent.
            var extent = mode == SimpleMode ? SimpleInitialExtent : FullInitialExtent;
            for (var i = 0; i < _min.Length; i++)
            {
                _min[i] = -extent;
                _max[i] = extent;
            }
        }

        // Widen to whatever the stick has actually shown.
        if (centered > _max[axis])
            _max[axis] = centered;
        if (centered < _min[axis])
            _min[axis] = centered;

        // Each side scales by its own extreme: in full mode, 550 against a maximum of 1100 gives
        // 550 * 32767 / 1100 = 16383.
        return (short)long.Clamp(
            centered >= 0 ? centered * 32767L / _max[axis] : centered * 32768L / -_min[axis],
            short.MinValue, short.MaxValue);
    }
}
