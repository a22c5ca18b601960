using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Threading;
using CyviRio.Engine.Native;
using CyviRio.Engine.Runtime;
using static CyviRio.Engine.Native.Hid;

namespace CyviRio.Engine.Input;

/// <summary>
/// Trouve et ouvre les manettes HID reconnues, et relève celles qu'une autre voie relaie
/// déjà en XInput. Le fil de recherche attend l'arrêt, une notice du noyau ou un délai
/// périodique, puis ouvre les interfaces en lecture partagée. Les ouvertures et les
/// fermetures passent par deux files.
/// </summary>
internal sealed partial class HidPadScanner : IDisposable
{
    /// <summary>
    /// With device notices the periodic scan is only a backstop, and without them it runs every 3
    /// seconds.
    /// </summary>
    private const int PeriodicMs = 10000;
    private const int PeriodicWithoutNoticeMs = 3000;
    private const int SettleMs = 300;

    private readonly WaitHandle[] _waits;
    /// <summary>
    /// _opened carries pads from the scan thread to the pump, and _closed carries them back.
    /// </summary>
    private readonly ConcurrentQueue<HidPad> _opened = new();
    private readonly ConcurrentQueue<HidPad> _closed = new();
    /// <summary>
    /// _active is concurrent because Forget removes entries from the pump's side while the scan
    /// thread reads them. _known is touched only on the scan thread.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _active = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Entry> _known = new(StringComparer.OrdinalIgnoreCase);
    private readonly AutoResetEvent _wake = new(false);
    private readonly ManualResetEvent _stop = new(false);
    private readonly Thread _thread;
    /// <summary>
    /// _gate orders Start, Dispose and the enqueue in TryOpen, so no pad is queued after Dispose.
    /// </summary>
    private readonly object _gate = new();
    private nint _notification;                      // enregistrement CM_Register_Notification
    private bool _started;
    private bool _disposed;
    // Manettes XInput vues parmi les interfaces HID, triées par chemin.
    private (ushort Vendor, ushort Product)[] _xinput = [];
    /// <summary>
    /// A published array is replaced, never changed in place.
    /// </summary>
    public (ushort Vendor, ushort Product)[] XInputDevices =>
        Volatile.Read(ref _xinput);

    public HidPadScanner()
    {
        // WaitAny reports the lowest signalled index, so stop wins when both events are set.
        _waits = [_stop, _wake];
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "CyviRio.ManetteHid",
            Priority = ThreadPriority.BelowNormal,
        };
    }

    /// <summary>Démarre le fil de recherche, une seule fois.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_disposed || _started)
                return;
            _started = true;
        }
        _thread.Start();
    }

    /// <summary>La prochaine manette ouverte par le fil de recherche, de quoi la pomper.</summary>
    public bool TryTake([NotNullWhen(true)] out HidPad? pad) => _opened.TryDequeue(out pad);

    /// <summary>Rend une manette fermée au fil de recherche, qui pourra la rouvrir.</summary>
    public void Forget(HidPad pad)
    {
        // Removing the path from _active lets the next scan reopen it. _wake may already be
        // disposed when a pump closes late.
        _active.TryRemove(pad.Path, out _);
        _closed.Enqueue(pad);
        try { _wake.Set(); } catch (ObjectDisposedException) { }
    }

    private void Run()
    {
        try
        {
            Register();
            // The first scan runs before any wait.
            do
            {
                Scan();
            } while (WaitForReason());
        }
        catch (Exception ex)
        {
            EngineLog.Error("Recherche des manettes HID", ex);
        }
        finally
        {
            // Unregistering on every exit stops the callback from signalling after the thread
            // ends.
            Unregister();
        }
    }

    /// <summary>
    /// Attend la prochaine raison de balayer : 10 secondes avec les notices du noyau, 3 sans,
    /// moins si le nouvel essai d'une interface approche (au moins une demi-seconde). L'arrêt
    /// est immédiat. Après une notice, un court repos laisse passer les rafales.
    /// </summary>
    private bool WaitForReason()
    {
        int delay = _notification != 0 ? PeriodicMs : PeriodicWithoutNoticeMs;
        long now = Environment.TickCount64;
        foreach (var e in _known.Values)
            if (e.Model != HidModel.None && e.RetryAt > now)
                delay = (int)Math.Clamp(e.RetryAt - now, 500, delay);
        int index = WaitHandle.WaitAny(_waits, delay);
        if (index == 0)
            return false;
        if (index == 1)
        {
            // Un branchement peut faire passer l'interface plusieurs fois par le noyau.
            if (_stop.WaitOne(SettleMs))
                return false;
            // WaitAny already reset the event, and this drops notices that arrived during the
            // settle pause.
            _wake.Reset();
        }
        return true;
    }

    private void Scan()
    {
        // One tick value serves the whole pass, so every retry deadline is measured from the same
        // instant.
        long now = Environment.TickCount64;
        // 1. Manettes fermées : celle qui n'a jamais donné de rapport attend un nouvel essai,
        // les autres sont débranchées.
        while (_closed.TryDequeue(out var closed))
        {
            string name = Describe(closed.Model, closed.Product, closed.Bluetooth,
                closed.VendorId, closed.ProductId);
            _known.TryGetValue(closed.Path, out var entry);
            // The entry can be null if the interface vanished and was dropped from the cache. A
            // pad that never reported backs off, while one that did report resets its counters.
            if (entry != null && !closed.WasPresent)
            {
                entry.Failures++;
                entry.RetryAt = now + RetryDelayMs(entry.Failures);
                // The warning is logged only on the first failure, so a pad that keeps failing
                // logs once.
                if (entry.Failures == 1)
                    EngineLog.Warn($"Manette ouverte mais illisible : {name}, erreur {closed.LastError}. Nouvel essai plus tard.");
            }
            else
            {
                if (entry != null)
                {
                    entry.Failures = 0;
                    entry.RetryAt = 0;
                }
                EngineLog.Info("Manette débranchée : " + name +
                    (closed.CrcCheckDisabled ? " (contrôle CRC Bluetooth coupé : sommes toujours fausses)" : ""));
            }
        }

        // 2. Les interfaces actuelles, pour chacune : identification mise en cache,
        // ouverture si elle ne tourne pas déjà.
        var paths = ListInterfaces();
        // Entries are marked unseen here, and those still unseen after the listing are swept
        // below.
        foreach (var e in _known.Values)
            e.Seen = false;
        foreach (var path in paths)
        {
            if (!_known.TryGetValue(path, out var entry))
            {
                entry = new Entry();
                _known[path] = entry;
            }
            entry.Seen = true;
            // A probe whose open failed returns Probed false and is tried again on the next scan.
            // An interface that opened but could not be identified stays at the default model and
            // is never opened.
            if (!entry.Probed)
                Probe(path, entry);
            if (entry.Model != HidModel.None && !_active.ContainsKey(path) && now >= entry.RetryAt)
                TryOpen(path, entry, now);
        }

        // 3. Interfaces disparues : retirées du cache.
        List<string>? forgotten = null;
        // Paths are collected first, because the dictionary cannot change while it is enumerated.
        foreach (var p in _known)
            if (!p.Value.Seen)
                (forgotten ??= []).Add(p.Key);
        if (forgotten != null)
            foreach (var f in forgotten)
                _known.Remove(f);

        PublishXInput();
    }

    /// <summary>
    /// Publie la liste des manettes relayées en XInput, dans l'ordre des chemins
    /// d'interface, seulement quand elle a changé.
    /// </summary>
    private void PublishXInput()
    {
        var xinputs = new List<(string Path, ushort Vendor, ushort Product)>();
        // Vendor 0 means the IDs could not be read from the path.
        foreach (var p in _known)
            if (p.Value.XInput && p.Value.Vendor != 0)
                xinputs.Add((p.Key, p.Value.Vendor, p.Value.Product));
        // Sorting by path keeps the order the same from one scan to the next.
        xinputs.Sort(static (a, b) => string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase));
        var ordered = new (ushort Vendor, ushort Product)[xinputs.Count];
        for (int i = 0; i < ordered.Length; i++)
            ordered[i] = (xinputs[i].Vendor, xinputs[i].Product);
        var previous = _xinput;
        // While the list is unchanged, the same array instance stays published.
        if (previous.Length != ordered.Length || !previous.AsSpan().SequenceEqual(ordered))
            Volatile.Write(ref _xinput, ordered);
    }

    /// <summary>Toutes les interfaces HID présentes sur le système.</summary>
    internal static unsafe List<string> ListInterfaces()
    {
        var list = new List<string>();
        var klass = InterfaceClass;
        // If the list keeps growing, four attempts end with an empty list.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            uint length = 0;
            // The length counts the final terminator, so 1 means no interfaces.
            if (CM_Get_Device_Interface_List_SizeW(&length, &klass, null, 0) != 0 ||
                length <= 1)
                return list;
            var buffer = new char[length];
            uint result;
            fixed (char* p = buffer)
                result = CM_Get_Device_Interface_ListW(&klass, null, p, length, 0);
            if (result == 26)
                continue;    // la liste s'est allongée entre les deux appels, on retente
            if (result != 0)
                return list;
            int start = 0;
            // The list is a double-NUL-terminated string list, so "A\0B\0\0" yields ["A", "B"].
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] != 0)
                    continue;
                if (i == start)
                    break;   // double terminal : fin de la liste
                list.Add(new string(buffer, start, i - start));
                start = i + 1;
            }
            return list;
        }
        return list;
    }

    /// <summary>
    /// Identifie une interface : ouverture sans droit de lecture ni d'écriture, avant toute
    /// ouverture réelle. Les interfaces dont le chemin annonce déjà du XInput n'ont pas
    /// besoin de sonde.
    /// </summary>
    internal static unsafe (bool Probed, HidModel Model, ushort Vendor, ushort Product) Probe(string path)
    {
        if (HidPadCatalog.IsXInputPath(path))
        {
            PadModels.TryParseIds(path, out ushort xVendor, out ushort xProduct);
            return (true, HidModel.None, xVendor, xProduct);
        }
        nint handle;
        fixed (char* p = path)
            handle = CreateFileW(p, 0u, 3u, 0, 3u, 0u, 0);
        if (handle == InvalidHandle || handle == 0)
            return (false, HidModel.None, 0, 0);
        try
        {
            var attributes = new Attributes
            {
                Size = (uint)sizeof(Attributes),
            };
            if (HidD_GetAttributes(handle, &attributes) == 0)
                return (true, HidModel.None, 0, 0);
            nint preparsed;
            if (HidD_GetPreparsedData(handle, &preparsed) == 0)
                return (true, HidModel.None, attributes.VendorId, attributes.ProductId);
            Caps caps;
            var status = HidP_GetCaps(preparsed, &caps);
            // The preparsed data is freed before the status check, so it is freed on every path.
            HidD_FreePreparsedData(preparsed);
            if (status != 0x00110000)
                return (true, HidModel.None, attributes.VendorId, attributes.ProductId);
            var model = HidPadCatalog.Identify(path, attributes.VendorId, attributes.ProductId,
                caps.UsagePage, caps.Usage);
            return (true, model, attributes.VendorId, attributes.ProductId);
        }
        finally
        {
            Win32.CloseHandle(handle);
        }
    }

    /// <summary>Sonde et journalise ce qui arrive, pour un problème remonté plus tard.</summary>
    private static void Probe(string path, Entry entry)
    {
        var (probed, model, vendor, product) = Probe(path);
        entry.Probed = probed;
        entry.Model = model;
        entry.Vendor = vendor;
        entry.Product = product;
        entry.XInput = HidPadCatalog.IsXInputPath(path);
        // Only XInput interfaces and identified models are logged, once per probe.
        if (probed && (entry.XInput || model != HidModel.None))
            LogModel(vendor, product, entry.XInput);
    }

    /// <summary>
    /// Ce que la table sait d'une manette : son nom, et le devenir de ses palettes quand il
    /// est connu. Une manette absente de la table a droit à une ligne elle aussi.
    /// </summary>
    private static void LogModel(ushort vendor, ushort product, bool xinput)
    {
        string ids = $"VID {vendor:X4}, PID {product:X4}, {(xinput ? "XInput" : "HID")}";
        var info = PadModels.Identify(vendor, product);
        if (info == null)
        {
            EngineLog.Info("Manette vue (" + ids +
                ") : modèle non reconnu, palettes à régler à la main.");
            return;
        }
        EngineLog.Info($"Manette reconnue : {info.Name} ({ids}) : " +
            (info.PaddlesUnknown ? "palettes inconnues, à régler à la main" : info.Extras.ToString()) +
            (info.Exact ? "" : ", d'après le fabricant seulement, à confirmer") + ".");
    }

    private void TryOpen(string path, Entry entry, long now)
    {
        var pad = HidPad.Open(path, entry.Model, entry.Vendor, entry.Product, out int error);
        if (pad == null)
        {
            entry.Failures++;
            entry.RetryAt = now + RetryDelayMs(entry.Failures);
            if (entry.Failures == 1)
                EngineLog.Warn($"Manette vue mais pas ouverte : {Describe(entry.Model, null, HidPadCatalog.IsBluetoothPath(path), entry.Vendor, entry.Product)}, " +
                    $"erreur {error}{Hint(error)}. Nouvel essai plus tard.");
            return;
        }
        // Failures are kept here and reset only once an open pad has reported and then closed.
        entry.RetryAt = 0;
        lock (_gate)
        {
            // After Dispose no pump will take the pad, so it is closed and released here.
            if (_disposed)
            {
                pad.Close();
                pad.TryRelease();
                return;
            }
            // The path is marked active before the pad is queued, so the next scan does not open
            // it twice.
            _active[path] = 0;
            _opened.Enqueue(pad);
        }
        EngineLog.Info("Manette ouverte en lecture partagée : " + Describe(pad.Model, pad.Product, pad.Bluetooth, pad.VendorId, pad.ProductId));
    }

    /// <summary>
    /// The delay grows with each failure: 2 s after the first, then 5 s and 15 s, and 30 s from the
    /// fourth on.
    /// </summary>
    private static int RetryDelayMs(int failures) => failures switch
    {
        1 => 2000,
        2 => 5000,
        3 => 15000,
        _ => 30000,
    };

    private static string Hint(int error) => error switch
    {
        5 => " (accès refusé : manette masquée, par HidHide par exemple)",
        32 => " (déjà prise en exclusif par un autre logiciel, DS4Windows par exemple)",
        _ => "",
    };

    private static string Describe(HidModel model, string? product, bool bluetooth, ushort vendor, ushort productId) =>
        $"{PadNaming.ModelName(model, product)} ({(bluetooth ? "Bluetooth" : "USB")}, " +
        $"VID {vendor:X4}, PID {productId:X4})";

    private void Unregister()
    {
        // The exchange lets only one caller unregister.
        nint notification = Interlocked.Exchange(ref _notification, 0);
        if (notification != 0)
            CM_Unregister_Notification(notification);
    }

    /// <summary>Notification du gestionnaire de périphériques : réveille le fil de recherche.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvStdcall)])]
    private static uint OnDeviceChange(nint notification, nint context, int action, nint eventData, uint eventDataSize)
    {
        // The context is used as an event handle. The callback only sets it and returns 0, so the
        // notification thread is not held.
        Win32.SetEvent(context);
        return 0;
    }

    public void Dispose()
    {
        bool started;
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            started = _started;
        }
        // Stop is set before the join so that the thread leaves its wait.
        _stop.Set();
        // Le fil n'a peut-être jamais démarré, ou une ouverture prend du temps.
        if (!started || _thread.Join(TimeSpan.FromSeconds(1)))
        {
            _wake.Dispose();
            _stop.Dispose();
        }
        else
        {
            // Le fil tourne encore et se sert des événements : ils restent en vie jusqu'à
            // la fin du processus plutôt que d'être fermés sous lui.
            lock (s_keepAlive)
                s_keepAlive.Add(this);
        }
    }

    /// <summary>
    /// This list keeps a scanner whose thread outlived the join alive with its events, so they are
    /// not finalized under that thread.
    /// </summary>
    private static readonly List<object> s_keepAlive = [];

    /// <summary>
    /// Per-interface cache, used only on the scan thread.
    /// </summary>
    private sealed class Entry
    {
        public HidModel Model;
        public ushort Vendor;
        public ushort Product;
        public bool XInput;
        public bool Probed;
        public bool Seen;
        public int Failures;
        public long RetryAt;              // tick avant lequel la manette reste hors ouverture
    }
}
