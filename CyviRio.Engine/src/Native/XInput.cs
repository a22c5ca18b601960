using System.Runtime.InteropServices;

namespace CyviRio.Engine.Native;

/// <summary>
/// XInput, for reading the state and battery of an Xbox pad. The DLL is bound at runtime through
/// <c>NativeLibrary</c>. Ordinal 100 of XInput 1.4 is preferred because it also reports the Guide
/// button. The named <c>XInputGetState</c> export is the fallback. XInput 9.1.0 has no battery query.
/// </summary>
internal static class XInput
{
    public const uint ErrorSuccess = 0;
    /// <summary>
    /// Returned by the state query when no pad occupies the requested slot.
    /// </summary>
    public const uint ErrorDeviceNotConnected = 1167;

    public const ushort DPadUp = 0x0001;
    public const ushort DPadDown = 0x0002;
    public const ushort DPadLeft = 0x0004;
    public const ushort DPadRight = 0x0008;
    public const ushort Start = 0x0010;
    public const ushort Back = 0x0020;
    public const ushort LeftThumb = 0x0040;
    public const ushort RightThumb = 0x0080;
    public const ushort LeftShoulder = 0x0100;
    public const ushort RightShoulder = 0x0200;
    /// <summary>
    /// Set only when the state was read through ordinal 100 (HasGuide); the named export does not
    /// report this bit.
    /// </summary>
    public const ushort Guide = 0x0400;
    public const ushort A = 0x1000;
    public const ushort B = 0x2000;
    public const ushort X = 0x4000;
    public const ushort Y = 0x8000;

    public const byte BatteryTypeDisconnected = 0;
    public const byte BatteryTypeWired = 1;
    public const byte BatteryTypeUnknown = 0xFF;

    private static readonly object Gate = new();
    private static bool _initialized;
    private static unsafe delegate* unmanaged[Stdcall]<uint, State*, uint> _getState;
    private static unsafe delegate* unmanaged[Stdcall]<uint, byte, BatteryInformation*, uint> _getBattery;

    /// <summary>Whether some XInput DLL was found and bound.</summary>
    public static bool Available { get; private set; }

    /// <summary>Whether the loaded DLL exports ordinal 100, which reports the Guide button.</summary>
    public static bool HasGuide { get; private set; }

    /// <summary>Whether the loaded DLL exports the battery query — XInput 1.4, not 9.1.0.</summary>
    public static unsafe bool HasBattery => _getBattery != null;

    /// <summary>The name of the DLL actually loaded; <c>null</c> before Initialize.</summary>
    public static string? LibraryName { get; private set; }

    /// <summary>
    /// Binds at most once per process. Later calls return the first result, even a failure, and
    /// never retry the load.
    /// </summary>
    public static unsafe bool Initialize()
    {
        lock (Gate)
        {
            if (_initialized) { return Available; }
            // Set before any load attempt, so a failed initialization is not retried either.
            _initialized = true;

            // 1.4 first, it reports the Guide button XInput 9.1.0 never had. System32 explicitly: a
            // PATH probe could pick a copy dropped by a game next to its executable.
            string[] libraryNames = ["xinput1_4.dll", "xinput9_1_0.dll"];
            foreach (string libraryName in libraryNames)
            {
                if (!NativeLibrary.TryLoad(libraryName, typeof(XInput).Assembly,
                        DllImportSearchPath.System32, out nint library))
                {
                    continue;
                }

                // Ordinal 100 also reports the Guide button; the named export is the fallback.
                nint ordinal = Win32.GetProcAddress(library, 100);
                nint name = NativeLibrary.TryGetExport(library, "XInputGetState", out nint found) ? found : 0;
                nint stateExport = ordinal != 0 ? ordinal : name;
                // A DLL that has neither export is skipped and the next name is tried.
                if (stateExport == 0) { continue; }

                _getState = (delegate* unmanaged[Stdcall]<uint, State*, uint>)stateExport;
                HasGuide = ordinal != 0;

                // The battery export is optional; without it _getBattery stays null and HasBattery
                // is false.
                if (NativeLibrary.TryGetExport(library, "XInputGetBatteryInformation", out nint battery))
                {
                    _getBattery = (delegate* unmanaged[Stdcall]<uint, byte, BatteryInformation*, uint>)battery;
                }

                // Set only once a state export is bound, so it stays null when no DLL could be
                // used.
                LibraryName = libraryName;
                Available = true;
                break;
            }

            return Available;
        }
    }

    /// <summary>
    /// Lit l'état d'un emplacement (0 à 3). Sans DLL liée, l'emplacement passe pour vide.
    /// </summary>
    public static unsafe uint GetState(uint slot, State* state) =>
        _getState != null ? _getState(slot, state) : ErrorDeviceNotConnected;

    /// <summary>
    /// La batterie d'une manette : "wired" sur câble, sinon son niveau ("empty", "low",
    /// "medium", "full") ; "unknown" sans la fonction, en cas d'échec ou de type inconnu.
    /// </summary>
    public static unsafe string GetBattery(uint slot)
    {
        if (_getBattery == null) { return "unknown"; }
        BatteryInformation info;
        // Device type 0 = BATTERY_DEVTYPE_GAMEPAD (the headset is 1).
        if (_getBattery(slot, 0, &info) != ErrorSuccess) { return "unknown"; }
        return info.BatteryType switch
        {
            BatteryTypeWired => "wired",
            BatteryTypeDisconnected or BatteryTypeUnknown => "unknown",
            _ => info.BatteryLevel switch { 0 => "empty", 1 => "low", 2 => "medium", _ => "full" },
        };
    }

    /// <summary>
    /// The native call writes into this struct by layout, so field order and sizes must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct State
    {
        /// <summary>
        /// Changes whenever the pad state changes.
        /// </summary>
        public uint PacketNumber;
        public Gamepad Gamepad;
        public uint Reserved;
    }

    /// <summary>
    /// 2 + 1 + 1 + 4 × 2 = 12 bytes, matching the native gamepad block.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Gamepad
    {
        /// <summary>
        /// A bitmask of the button constants above.
        /// </summary>
        public ushort Buttons;
        /// <summary>
        /// Triggers range from 0 to 255. Thumb axes are signed, from -32768 to 32767.
        /// </summary>
        public byte LeftTrigger;
        public byte RightTrigger;
        public short ThumbLX;
        public short ThumbLY;
        public short ThumbRX;
        public short ThumbRY;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BatteryInformation
    {
        public byte BatteryType;
        public byte BatteryLevel;
    }
}
