namespace CyviRio.Engine.Input;

/// <summary>
/// An owned copy of one frame of input, taken on the poller thread and handed to
/// consumers.
/// </summary>
internal sealed class InputFrame
{
    public int Slot = -1;
    /// <summary>
    /// Sixteen 64-bit words, 1024 key bits in all, with bit x stored in word x &gt;&gt; 6 at
    /// position x &amp; 63. Fill copies the router's words into them, so that array must be no
    /// longer than 16.
    /// </summary>
    public readonly ulong[] Keys = new ulong[16];
    public ushort Buttons;
    public byte Lt, Rt;
    public short Lx, Ly, Rx, Ry;

    public bool SameAs(InputFrame? other)
    {
        if (other == null || other.Slot != Slot || other.Buttons != Buttons
            || other.Lt != Lt || other.Rt != Rt
            || other.Lx != Lx || other.Ly != Ly || other.Rx != Rx || other.Ry != Ry)
            return false;

        return Keys.AsSpan().SequenceEqual(other.Keys);
    }

    public InputFrame Clone()
    {
        var copy = new InputFrame
        {
            Slot = Slot,
            Buttons = Buttons,
            Lt = Lt, Rt = Rt, Lx = Lx, Ly = Ly, Rx = Rx, Ry = Ry,
        };
        // Keys is readonly and created with each instance, so the initializer cannot set it and
        // its contents are copied here. The clone never shares the array with the sample the loop
        // refills.
        Keys.CopyTo(copy.Keys, 0);
        return copy;
    }
}
