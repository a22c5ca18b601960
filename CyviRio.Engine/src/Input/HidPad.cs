using System.Runtime.InteropServices;
using System.Threading;
using CyviRio.Engine.Native;
using static CyviRio.Engine.Native.XInput;
using static CyviRio.Engine.Native.Hid;

namespace CyviRio.Engine.Input;

/// <summary>
/// Une manette HID ouverte par son chemin. Chaque rapport reçu est décodé selon le modèle
/// de la manette et publié comme état de manette.
/// </summary>
internal sealed unsafe class HidPad
{
    private const int MaxReportsPerPoll = 32;
    /// <summary>
    /// ProductChars sets the size of the stack buffer that ReadProduct uses.
    /// </summary>
    private const int ProductChars = 127;

    private readonly int _reportLength;
    private readonly GenericLayout? _layout;         // axes déclarés, manettes génériques
    private readonly uint _usageCapacity;
    private readonly SwitchStickRange? _sticks;      // plages de la Pro Controller
    private nint _handle;
    private byte* _buffer;                           // le rapport, partagé avec le noyau
    private NativeOverlapped* _overlapped;
    private bool _pending;                           // un chevauchement est posé
    private nint _preparsed;                         // données préanalysées (génériques)
    private ushort* _usages;
    private uint _buttonCount;                       // boutons du rapport en cours
    private GenericValues _values;
    private CrcGuard _crc;
    private Gamepad _state;

    /// <summary>Emplacement numéroté de la manette.</summary>
    public int Slot { get; set; } = -1;

    /// <summary>
    /// The pad takes ownership of the handle, the preparsed data and the usage array. It allocates
    /// a zeroed report buffer of the input report size and a zeroed overlapped frame, and both
    /// outlive Close until TryRelease succeeds.
    /// </summary>
    private HidPad(string path, HidModel model, ushort vendorId, ushort productId, bool bluetooth,
        nint handle, int reportLength, nint preparsed,
        GenericLayout? layout, ushort* usages, uint usageCapacity, string? product)
    {
        Path = path;
        Model = model;
        // Generic pads take their family from the VID/PID table when it knows them, and fall back
        // to the model's default kind otherwise.
        Kind = model == HidModel.Generic
            ? (PadModels.Identify(vendorId, productId)?.Family ?? HidPadCatalog.KindOf(model))
            : HidPadCatalog.KindOf(model);
        VendorId = vendorId;
        ProductId = productId;
        Bluetooth = bluetooth;
        Product = product;
        _handle = handle;
        _reportLength = reportLength;
        _preparsed = preparsed;
        _layout = layout;
        _usages = usages;
        _usageCapacity = usageCapacity;
        // Only the Pro Controller gets stick ranges, and Consume dereferences them with ! only for
        // that model.
        _sticks = model == HidModel.SwitchPro ? new SwitchStickRange() : null;
        _buffer = (byte*)NativeMemory.AllocZeroed((nuint)reportLength);
        _overlapped = (NativeOverlapped*)NativeMemory.AllocZeroed((nuint)sizeof(NativeOverlapped));
    }

    public string Path { get; }
    public HidModel Model { get; }
    public PadKind Kind { get; }
    public ushort VendorId { get; }
    public ushort ProductId { get; }
    public bool Bluetooth { get; }
    public string? Product { get; }
    public string? Battery => HidPadCatalog.BatteryOf(Model, Bluetooth);
    public Gamepad State => _state;
    public bool Present { get; private set; }
    public bool Updated { get; private set; }
    public bool WasPresent { get; private set; }
    public int LastError { get; private set; }
    public long ReportsIgnored { get; private set; }
    /// <summary>Le contrôle CRC Bluetooth a été coupé sur demande de cette manette.</summary>
    public bool CrcCheckDisabled => _crc.Disabled;

    /// <summary>
    /// Ouvre la manette en lecture, partagée en lecture et en écriture, pour des lectures
    /// chevauchées. Refus si un autre logiciel la tient déjà en exclusif.
    /// </summary>
    public static HidPad? Open(string path, HidModel model, ushort vendorId, ushort productId, out int error)
    {
        nint handle;
        // The handle has read access, is shared for read and write, opens an existing device only,
        // and is overlapped so a read can be posted and later cancelled.
        fixed (char* p = path)
            handle = CreateFileW(p, 0x80000000u, 3u, 0, 3u, 0x40000000u, 0);
        if (handle == InvalidHandle || handle == 0)
        {
            error = Marshal.GetLastPInvokeError();
            return null;
        }
        nint preparsed = 0;
        try
        {
            Caps caps;
            // 0x00110000 is the HIDP success status. A zero input report length would leave no
            // buffer to read into.
            if (HidD_GetPreparsedData(handle, &preparsed) == 0 ||
                HidP_GetCaps(preparsed, &caps) != 0x00110000 ||
                caps.InputReportByteLength == 0)
            {
                // -1 marks a HID capability failure, as distinct from a Win32 error code.
                error = -1;
                return null;
            }

            bool bluetooth = HidPadCatalog.IsBluetooth(path, model, caps.InputReportByteLength);
            GenericLayout? layout = null;
            ushort* usages = null;
            uint capacity = 0;
            string? product = null;
            nint ownedPreparsed = 0;

            // Only generic pads keep the preparsed data, because every report is parsed through
            // it. For the other models the finally block frees it.
            if (model == HidModel.Generic)
            {
                layout = ReadLayout(preparsed, caps.NumberInputValueCaps);
                // The capacity can be zero on a device with no buttons. The usage array then stays
                // null and DecodeGeneric reads values only.
                capacity = HidP_MaxUsageListLength(ReportType.Input, UsagePage.Button, preparsed);
                if (capacity > 0)
                    usages = (ushort*)NativeMemory.AllocZeroed((nuint)capacity, sizeof(ushort));
                product = ReadProduct(handle);
                // Ownership moves to the pad, and zeroing the local keeps the finally block from
                // freeing it.
                ownedPreparsed = preparsed;
                preparsed = 0;
            }

            var pad = new HidPad(path, model, vendorId, productId, bluetooth,
                handle, caps.InputReportByteLength, ownedPreparsed, layout, usages, capacity, product);
            // The pad owns the handle now, so the finally block must not close it.
            handle = 0;
            error = 0;
            return pad;
        }
        finally
        {
            if (preparsed != 0)
                HidD_FreePreparsedData(preparsed);
            if (handle != 0)
                Win32.CloseHandle(handle);
        }
    }

    /// <summary>
    /// Les axes que la manette déclare, d'après les valeurs que ses capacités annoncent.
    /// </summary>
    private static GenericLayout ReadLayout(nint preparsed, int count)
    {
        var layout = new GenericLayout();
        if (count <= 0)
            return layout;
        var caps = new ValueCaps[count];
        // The count is a ushort in/out value. It goes in as the array size and comes back as the
        // number of caps filled.
        ushort found = (ushort)Math.Min(count, ushort.MaxValue);
        fixed (ValueCaps* p = caps)
        {
            if (HidP_GetValueCaps(ReportType.Input, p, &found, preparsed) != 0x00110000)
                return layout;
        }
        for (int i = 0; i < Math.Min((int)found, caps.Length); i++)
        {
            var c = caps[i];
            // A non-range cap covers exactly one usage.
            int last = c.IsRange != 0 ? c.UsageMax : c.UsageMin;
            var axis = HidAxis.From(c.LogicalMin, c.LogicalMax, c.BitSize);
            // A range is cut at 64 usages, so a huge declared range only costs 64 checks. u is an
            // int, so a range that ends at 65535 cannot wrap.
            for (int u = c.UsageMin; u <= last && u - c.UsageMin < 64; u++)
                Assign(layout, c.UsagePage, (ushort)u, axis);
        }
        return layout;
    }

    /// <summary>
    /// The first cap that declares a usage wins, and later duplicates are ignored.
    /// </summary>
    private static void Assign(GenericLayout l, ushort page, ushort usage, HidAxis axis)
    {
        if (page == UsagePage.Generic)
        {
            switch (usage)
            {
                case UsageGeneric.X:  if (!l.X.Present) l.X = axis; break;
                case UsageGeneric.Y:  if (!l.Y.Present) l.Y = axis; break;
                case UsageGeneric.Z:  if (!l.Z.Present) l.Z = axis; break;
                case UsageGeneric.Rx: if (!l.Rx.Present) l.Rx = axis; break;
                case UsageGeneric.Ry: if (!l.Ry.Present) l.Ry = axis; break;
                case UsageGeneric.Rz: if (!l.Rz.Present) l.Rz = axis; break;
                case UsageGeneric.HatSwitch: if (!l.Hat.Present) l.Hat = axis; break;
            }
        }
        else if (page == UsagePage.Simulation)
        {
            if (usage == UsageSimulation.Accelerator && !l.Accelerator.Present) l.Accelerator = axis;
            if (usage == UsageSimulation.Brake && !l.Brake.Present) l.Brake = axis;
        }
    }

    /// <summary>Le nom du produit, lu dans un tampon de 127 caractères.</summary>
    private static string? ReadProduct(nint handle)
    {
        Span<char> buffer = stackalloc char[ProductChars];
        buffer.Clear();
        fixed (char* p = buffer)
        {
            // The byte count allows 126 chars, so the last of the 127 cleared chars always stays a
            // terminator.
            if (HidD_GetProductString(handle, p, (uint)((ProductChars - 1) * 2)) == 0)
                return null;
        }
        int length = 0;
        while (length < ProductChars && buffer[length] != 0)
            length++;
        return PadNaming.CleanProduct(buffer[..length].ToString());
    }

    /// <summary>
    /// Prend sans attendre les rapports arrivés, 32 au plus, et laisse une lecture chevauchée
    /// posée pour le suivant. Toute erreur autre que l'attente ou un rapport tronqué donne
    /// Failed, avec son code dans LastError.
    /// </summary>
    public HidPollResult Poll()
    {
        Updated = false;
        if (_handle == 0)
            return HidPollResult.Failed;
        var result = HidPollResult.Idle;
        for (int i = 0; i < MaxReportsPerPoll; i++)
        {
            int error;
            if (!_pending)
            {
                *_overlapped = default;
                // 997 : ERROR_IO_PENDING, 234 : ERROR_MORE_DATA (rapport plus long que le tampon).
                if (!ReadFile(_handle, _buffer, (uint)_reportLength, null, _overlapped) &&
                    (error = Marshal.GetLastPInvokeError()) is not (997 or 234))
                    return Fail(error);
                _pending = true;
            }
            uint bytes;
            if (!GetOverlappedResult(_handle, _overlapped, &bytes, false))
            {
                error = Marshal.GetLastPInvokeError();
                // 996 : ERROR_IO_INCOMPLETE, la lecture reste posée jusqu'au prochain passage.
                if (error == 996)
                    return result;
                if (error != 234)
                {
                    _pending = false;
                    return Fail(error);
                }
            }
            _pending = false;
            Consume(bytes);
            result = HidPollResult.Data;
        }
        return result;
    }

    private HidPollResult Fail(int error)
    {
        LastError = error;
        return HidPollResult.Failed;
    }

    private void Consume(uint bytes)
    {
        // The byte count is clamped to the buffer size, and a read of zero bytes is not a report.
        int length = (int)Math.Min(bytes, (uint)_reportLength);
        if (length <= 0)
            return;
        var report = new ReadOnlySpan<byte>(_buffer, length);
        // Les manettes PlayStation ont chacune leur décodeur, le reste passe par un code commun.
        var result = Model switch
        {
            HidModel.DualShock4 or HidModel.DualShock4Adapter => PlayStationReports.DecodeDualShock4(
                report, Model == HidModel.DualShock4Adapter, ref _crc, ref _state),
            HidModel.DualSense or HidModel.DualSenseEdge => PlayStationReports.DecodeDualSense(
                report, Bluetooth, ref _crc, ref _state),
            HidModel.SwitchPro => SwitchProReports.Decode(report, _sticks!, ref _state),
            _ => DecodeGeneric(length),
        };
        // State sets WasPresent, which the scanner uses to tell a pad that never reported from one
        // that was unplugged.
        switch (result)
        {
            case ReportResult.State:
                Present = true;
                WasPresent = true;
                Updated = true;
                break;
            // Absent publishes a zeroed state with Updated set, so no stale input stays held.
            case ReportResult.Absent:
                Present = false;
                Updated = true;
                _state = default;
                break;
            default:
                ReportsIgnored++;
                break;
        }
    }

    private ReportResult DecodeGeneric(int length)
    {
        var layout = _layout;
        // After Close, _preparsed is zero, so any later report is ignored.
        if (layout is null || _preparsed == 0)
            return ReportResult.Ignored;
        bool any = false;
        if (_usages is not null)
        {
            // The count goes in as the array capacity and comes back as the number of usages
            // written. It is clamped again before use.
            uint count = _usageCapacity;
            if (HidP_GetUsages(ReportType.Input, UsagePage.Button, 0, _usages, &count, _preparsed,
                _buffer, (uint)length) == 0x00110000)
            {
                // _buttonCount changes only on success, so a failed button read keeps the previous
                // count.
                _buttonCount = Math.Min(count, _usageCapacity);
                any = true;
            }
        }
        // |= is used instead of || so that every axis is read even after an earlier one succeeded.
        any |= ReadValue(layout.X, UsagePage.Generic, UsageGeneric.X, ref _values.X, length);
        any |= ReadValue(layout.Y, UsagePage.Generic, UsageGeneric.Y, ref _values.Y, length);
        any |= ReadValue(layout.Z, UsagePage.Generic, UsageGeneric.Z, ref _values.Z, length);
        any |= ReadValue(layout.Rx, UsagePage.Generic, UsageGeneric.Rx, ref _values.Rx, length);
        any |= ReadValue(layout.Ry, UsagePage.Generic, UsageGeneric.Ry, ref _values.Ry, length);
        any |= ReadValue(layout.Rz, UsagePage.Generic, UsageGeneric.Rz, ref _values.Rz, length);
        any |= ReadValue(layout.Hat, UsagePage.Generic, UsageGeneric.HatSwitch, ref _values.Hat, length);
        any |= ReadValue(layout.Accelerator, UsagePage.Simulation, UsageSimulation.Accelerator,
            ref _values.Accelerator, length);
        any |= ReadValue(layout.Brake, UsagePage.Simulation, UsageSimulation.Brake,
            ref _values.Brake, length);
        // A report from which nothing could be read leaves the state untouched and is counted as
        // ignored.
        if (!any)
            return ReportResult.Ignored;
        // _values still holds the last reading of any axis that this report did not carry.
        _state = GenericPad.Map(layout, _values, new ReadOnlySpan<ushort>(_usages, (int)_buttonCount));
        return ReportResult.State;
    }

    private bool ReadValue(in HidAxis axis, ushort page, ushort usage, ref uint value, int length)
    {
        if (!axis.Present)
            return false;
        uint raw;
        if (HidP_GetUsageValue(ReportType.Input, page, 0, usage, &raw, _preparsed, _buffer,
            (uint)length) != 0x00110000)
            return false;
        // The value is overwritten only on success, so an axis keeps its last reading.
        value = raw;
        return true;
    }

    /// <summary>
    /// Ferme les handles et annule la lecture chevauchée en cours. Le tampon et le cadre
    /// restent en place : TryRelease les libère.
    /// </summary>
    public void Close()
    {
        nint handle = _handle;
        if (handle == 0)
            return;
        // Zeroing the handle first makes a second Close return at once.
        _handle = 0;
        // The pending read is cancelled before the handle closes. The kernel may still complete
        // into the buffer and the frame, which is why they stay allocated.
        if (_pending)
            CancelIoEx(handle, _overlapped);
        Win32.CloseHandle(handle);
        if (_preparsed != 0)
        {
            HidD_FreePreparsedData(_preparsed);
            _preparsed = 0;
        }
        if (_usages is not null)
        {
            NativeMemory.Free(_usages);
            _usages = null;
        }
        Present = false;
    }

    /// <summary>
    /// Libère les tampons que le noyau et la pompe partagent, quand ils ne servent plus.
    /// Retourne true seulement si le cadre est bien libéré : une lecture chevauchée encore
    /// en attente les garde.
    /// </summary>
    public bool TryRelease()
    {
        // Close must run first.
        if (_handle != 0)
            return false;
        // Once the frame is released, repeat calls return true.
        if (_overlapped == null)
            return true;
        // 259 is the pending status that the kernel keeps in InternalLow until the read completes.
        // Freeing the buffer and frame then would let the kernel write into freed memory, so the
        // caller has to try again later.
        if (_pending && (nint)Volatile.Read(ref _overlapped->InternalLow) == 259)
            return false;
        _pending = false;
        NativeMemory.Free(_overlapped);
        _overlapped = null;
        NativeMemory.Free(_buffer);
        _buffer = null;
        return true;
    }
}
