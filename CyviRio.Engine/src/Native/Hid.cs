/*
 * Declares the native calls and layouts the HID pad code uses: device attributes and report
 * parsing from hid.dll, interface lists and arrival or removal notices from cfgmgr32, and
 * overlapped report reads from kernel32. Each structure mirrors the Windows layout byte for byte,
 * because native code fills it through a pointer. The HidP_ parsers all work from the preparsed
 * data that HidD_GetPreparsedData returns for an open handle, and that block must later go back
 * through HidD_FreePreparsedData.
 */
using System.Runtime.InteropServices;

namespace CyviRio.Engine.Native;

/// <summary>
/// Les appels HID (hid.dll), la liste et les notices des interfaces (cfgmgr32) et les lectures
/// chevauchées (kernel32) des manettes HID.
/// </summary>
internal static unsafe class Hid
{
    /// <summary>
    /// CreateFileW signals failure with INVALID_HANDLE_VALUE, which is -1 and not zero, so an open
    /// handle must be checked against this value.
    /// </summary>
    public const nint InvalidHandle = -1;

    /// <summary>GUID_DEVINTERFACE_HID.</summary>
    public static readonly Guid InterfaceClass = new("4D1E55B2-F16F-11CF-88CB-001111000030");

    /// <summary>HIDP_REPORT_TYPE.</summary>
    public enum ReportType { Input = 0, Output, Feature }

    /// <summary>
    /// Pages from the HID usage tables: Generic Desktop for sticks and hat, Simulation Controls for
    /// pedal-style triggers, Button for the numbered buttons that HidP_GetUsages lists.
    /// </summary>
    public static class UsagePage
    {
        public const ushort Generic = 0x01;
        public const ushort Simulation = 0x02;
        public const ushort Button = 0x09;
    }

    public static class UsageGeneric
    {
        /// <summary>
        /// Generic Desktop usages matching the X to Hat fields of GenericValues; HidP_GetUsageValue
        /// reads each one as a raw value.
        /// </summary>
        public const ushort X = 0x30, Y = 0x31, Z = 0x32, Rx = 0x33, Ry = 0x34, Rz = 0x35, HatSwitch = 0x39;
    }

    public static class UsageSimulation
    {
        /// <summary>
        /// Simulation usages that feed GenericValues.Accelerator and Brake.
        /// </summary>
        public const ushort Accelerator = 0xC4, Brake = 0xC5;
    }

    /// <summary>HIDD_ATTRIBUTES (12 octets).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Attributes { public uint Size; public ushort VendorId, ProductId, VersionNumber; }

    /// <summary>HIDP_CAPS (64 octets).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Caps
    {
        public ushort Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        /// <summary>
        /// Pads the structure to 64 bytes: five ushorts (10 bytes) plus 17 reserved (34) reach 44,
        /// and the ten counters below add 20.
        /// </summary>
        public fixed ushort Reserved[17];
        public ushort NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
        public ushort NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
        public ushort NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }

    /// <summary>
    /// HIDP_VALUE_CAPS (72 octets), union Range/NotRange à plat : UsageMin est à la place de
    /// NotRange.Usage, une valeur hors plage se lit donc aussi par UsageMin.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ValueCaps
    {
        /// <summary>
        /// Widths add up to 4 + 8 + 6 + 4 + 10 + 8 + 16 + 16 = 72 bytes per entry; any shift would
        /// misread every later entry of the array HidP_GetValueCaps fills.
        /// </summary>
        public ushort UsagePage;
        public byte ReportId, IsAlias;
        public ushort BitField, LinkCollection, LinkUsage, LinkUsagePage;
        public byte IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
        public ushort BitSize, ReportCount;
        public fixed ushort Reserved2[5];
        public uint UnitsExp, Units;
        /// <summary>
        /// LogicalMin and LogicalMax bound the raw value: with 0 and 255, a centred stick reads
        /// about 128.
        /// </summary>
        public int LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
        public ushort UsageMin, UsageMax, StringMin, StringMax, DesignatorMin, DesignatorMax, DataIndexMin, DataIndexMax;
    }

    /// <summary>CM_NOTIFY_FILTER pour une classe d'interfaces (416 octets, union comprise).</summary>
    [StructLayout(LayoutKind.Sequential, Size = 416)]
    public struct CM_NOTIFY_FILTER { public uint cbSize, Flags; public int FilterType; public uint Reserved; public Guid ClassGuid; }

    /// <summary>
    /// With this type the filter matches by ClassGuid. The 416 bytes are 16 bytes of header plus a
    /// 400-byte union whose first 16 bytes hold the GUID.
    /// </summary>
    public const int CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE = 0;

    // ── hid.dll ──────────────────────────────────────────────────────────────
    [DllImport("hid.dll")]
    public static extern byte HidD_GetAttributes(nint device, Attributes* attributes);

    [DllImport("hid.dll")]
    public static extern byte HidD_GetPreparsedData(nint device, nint* preparsed);

    [DllImport("hid.dll")]
    public static extern byte HidD_FreePreparsedData(nint preparsed);

    /// <summary>
    /// bufferBytes counts bytes, so a buffer of 128 chars is passed as 256.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern byte HidD_GetProductString(nint device, char* buffer, uint bufferBytes);

    /// <summary>
    /// HidP_ calls return NTSTATUS codes whose success value, HIDP_STATUS_SUCCESS, is 0x00110000
    /// and not zero, unlike the one-byte BOOLEAN results of the HidD_ calls.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetCaps(nint preparsed, Caps* caps);

    /// <summary>
    /// length is in and out: room in the caps array on entry, entries written on return.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetValueCaps(ReportType type, ValueCaps* caps, ushort* length, nint preparsed);

    /// <summary>
    /// Gives the largest number of usages HidP_GetUsages can return for that page, which sizes its
    /// usages buffer.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern uint HidP_MaxUsageListLength(ReportType type, ushort usagePage, nint preparsed);

    /// <summary>
    /// length is in and out: buffer room on entry, count of buttons down in this report on return.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetUsages(ReportType type, ushort usagePage, ushort linkCollection,
        ushort* usages, uint* length, nint preparsed, byte* report, uint reportLength);

    /// <summary>
    /// The value comes back unscaled, still in the LogicalMin..LogicalMax range of its ValueCaps.
    /// </summary>
    [DllImport("hid.dll")]
    public static extern int HidP_GetUsageValue(ReportType type, ushort usagePage, ushort linkCollection,
        ushort usage, uint* value, nint preparsed, byte* report, uint reportLength);

    // ── cfgmgr32.dll ─────────────────────────────────────────────────────────
    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Get_Device_Interface_List_SizeW(uint* length, Guid* interfaceClass, char* deviceId, uint flags);

    /// <summary>
    /// Both list calls return CONFIGRET, 0 on success. The size is in chars and covers
    /// null-terminated paths plus a final extra null.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Get_Device_Interface_ListW(Guid* interfaceClass, char* deviceId, char* buffer, uint length, uint flags);

    /// <summary>
    /// The callback receives the notification handle, the context given here, the action, and a
    /// pointer to the event data with its size; it returns a DWORD.
    /// </summary>
    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Register_Notification(CM_NOTIFY_FILTER* filter, nint context,
        delegate* unmanaged[Stdcall]<nint, nint, int, nint, uint, uint> callback, nint* notification);

    [DllImport("cfgmgr32.dll")]
    public static extern uint CM_Unregister_Notification(nint notification);

    // ── kernel32.dll ─────────────────────────────────────────────────────────
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint CreateFileW(char* name, uint access, uint share, nint security,
        uint creation, uint flags, nint template);

    /// <summary>
    /// With an overlapped handle, a read still running returns false with ERROR_IO_PENDING; the
    /// buffer and NativeOverlapped must stay fixed until it completes or is cancelled.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool ReadFile(nint handle, byte* buffer, uint length, uint* read, NativeOverlapped* overlapped);

    /// <summary>
    /// With wait false, a read still pending makes this fail with ERROR_IO_INCOMPLETE.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool GetOverlappedResult(nint handle, NativeOverlapped* overlapped, uint* transferred, bool wait);

    /// <summary>
    /// A cancelled read still completes, with ERROR_OPERATION_ABORTED; its buffer stays in use
    /// until then.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CancelIoEx(nint handle, NativeOverlapped* overlapped);
}
