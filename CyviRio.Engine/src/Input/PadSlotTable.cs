namespace CyviRio.Engine.Input;

/// <summary>
/// Decides which XInput slot each connected pad sits in. The rule is that a pad KEEPS its slot:
/// somebody who asked, two months ago, to have their controller in slot 2 must not find it in
/// slot 1 once a DualSense joins. So each controller asks for the slot it was offered first,
/// and when that slot is already somebody else's it gets the lowest free one instead.
/// </summary>
internal sealed class PadSlotTable
{
    public const int Count = 4;

    private readonly bool[] _used = new bool[Count];

    public bool IsUsed(int slot) => slot is >= 0 and < Count && _used[slot];

    /// <summary>The slot taken, or -1 when all four are.</summary>
    public int Acquire(int preferred)
    {
        // A preference outside 0 to 3, such as -1, goes straight to the lowest free slot.
        if (preferred is >= 0 and < Count && !_used[preferred])
        {
            _used[preferred] = true;
            return preferred;
        }
        // With slots 0 and 2 taken and 2 preferred, the pad gets slot 1.
        for (var slot = 0; slot < Count; slot++)
        {
            if (_used[slot]) continue;
            _used[slot] = true;
            return slot;
        }
        return -1;
    }

    /// <summary>
    /// Nothing records which pad holds a slot, so only the caller that acquired it should release
    /// it; out-of-range values are ignored.
    /// </summary>
    public void Release(int slot)
    {
        if (slot is >= 0 and < Count) _used[slot] = false;
    }
}
