using System;
using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

internal static class HidPadCatalog
{
    public const ushort SonyVendor = 0x054C;
    public const ushort NintendoVendor = 0x057E;
    public const ushort MicrosoftVendor = 0x045E;
    public const ushort ValveVendor = 0x28DE;

    private const string BluetoothHidService = "{00001124-0000-1000-8000-00805f9b34fb}";
    private const string BluetoothLeHidService = "{00001812-0000-1000-8000-00805f9b34fb}";

    /// <summary>
    /// Generic Desktop page, usages joystick (4), gamepad (5) and multi-axis controller (8).
    /// </summary>
    public static bool IsGameControllerUsage(ushort usagePage, ushort usage) =>
        usagePage is Hid.UsagePage.Generic && usage is 4 or 5 or 8;

    /// <summary>
    /// "IG_" in the path marks XInput devices; Identify excludes them.
    /// </summary>
    public static bool IsXInputPath(string path) =>
        path.Contains("IG_", StringComparison.OrdinalIgnoreCase);

    public static bool IsBluetoothPath(string path) =>
        path.Contains(BluetoothHidService, StringComparison.OrdinalIgnoreCase) ||
        path.Contains(BluetoothLeHidService, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// None means "not handled as HID". Microsoft and Valve vendors get None, and unknown vendors
    /// get Generic.
    /// </summary>
    public static HidModel Identify(string path, ushort vendor, ushort product, ushort usagePage, ushort usage)
    {
        if (IsXInputPath(path) || !IsGameControllerUsage(usagePage, usage))
        {
            return HidModel.None;
        }

        return vendor switch
        {
            SonyVendor => product switch
            {
                0x05C4 or 0x09CC => HidModel.DualShock4,
                0x0BA0 => HidModel.DualShock4Adapter,
                0x0CE6 => HidModel.DualSense,
                0x0DF2 => HidModel.DualSenseEdge,
                _ => HidModel.Generic,
            },
            NintendoVendor => product is 0x2009 ? HidModel.SwitchPro : HidModel.Generic,
            MicrosoftVendor or ValveVendor => HidModel.None,
            _ => HidModel.Generic,
        };
    }

    /// <summary>
    /// None and any unlisted model map to Xbox.
    /// </summary>
    public static PadKind KindOf(HidModel model) => model switch
    {
        HidModel.DualShock4 or HidModel.DualShock4Adapter or HidModel.DualSense or HidModel.DualSenseEdge => PadKind.PlayStation,
        HidModel.SwitchPro => PadKind.Switch,
        HidModel.Generic => PadKind.Generic,
        _ => PadKind.Xbox,
    };

    /// <summary>
    /// Bluetooth is detected from the service GUID in the path, or from a PlayStation pad other
    /// than the adapter whose input report is longer than 64 bytes.
    /// </summary>
    public static bool IsBluetooth(string path, HidModel model, int inputReportLength) =>
        IsBluetoothPath(path) || (KindOf(model) is PadKind.PlayStation && model is not HidModel.DualShock4Adapter && inputReportLength > 64);

    /// <summary>
    /// The adapter always reports "unknown", even when wired.
    /// </summary>
    public static string BatteryOf(HidModel model, bool bluetooth) =>
        !bluetooth && model is not HidModel.DualShock4Adapter ? "wired" : "unknown";
}
