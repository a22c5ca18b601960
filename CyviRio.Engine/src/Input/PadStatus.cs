namespace CyviRio.Engine.Input;

/// <summary>
/// A snapshot of one gamepad slot.
/// </summary>
internal readonly record struct PadStatus(
    int Slot,
    bool Connected,
    string Battery,
    PadKind Kind = PadKind.Xbox,
    HidModel Model = HidModel.None,
    /// <summary>
    /// What the device calls itself, when the source reads it.
    /// </summary>
    string? Product = null,
    /// <summary>USB Vendor ID, when the driver gives it.</summary>
    ushort VendorId = 0,
    /// <summary>USB Product ID, the other half of the pair above.</summary>
    ushort ProductId = 0);
