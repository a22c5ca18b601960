using System.Diagnostics;
using CyviRio.Engine.Core;
using CyviRio.Engine.Native;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Input;

/// <summary>
/// Polls the pads and turns their edges into engine commands.
/// </summary>
/// <remarks>
/// XInput slots are read on every pass and HID pads through their scanner; a probe thread looks for XInput
/// arrivals and refreshes batteries every ten seconds. The loop runs at the configured rate while a connected
/// pad has bindings, and at 60Hz otherwise.
/// </remarks>
internal sealed partial class PadPoller : IDisposable
{
    private const int XInputSlots = 4;
    private readonly EngineCore _core;
    private readonly InputRouter _router;
    private readonly IPadListener _listener;
    private readonly PadSlotTable _slotTable = new();
    private readonly bool[] _connected = new bool[XInputSlots];
    private readonly string[] _battery =
    [
        "unknown", "unknown", "unknown", "unknown",
    ];

    /// <summary>
    /// Per slot, the 25 input bits from ComputeBits. They are also the "previous" value that keeps
    /// each analogue input's hysteresis.
    /// </summary>
    private readonly uint[] _bits = new uint[XInputSlots];
    private readonly XInput.Gamepad[] _pads = new XInput.Gamepad[XInputSlots];
    private HidPadScanner? _scanner;
    private readonly HidPad?[] _slotHid = new HidPad?[XInputSlots];

    // The XInput pads currently attached, with whatever VID/PID we know for each, in
    // slot order so the positional pairing in Publish matches them correctly.
    private (ushort VendorId, ushort ProductId)[] _xinputIds = [];
    private readonly List<HidPad> _hidPads = [];
    private readonly List<HidPad> _retired = [];
    private readonly bool _readHid;
    private readonly Thread _thread;

    private const int MaxFailures = 20;

    private readonly Thread _probeThread;
    private volatile int _deadzone = 7849;
    private volatile int _threshold = 30;
    private volatile int _fastHz = 1000;
    /// <summary>
    /// A value of 0 or more marks a known XInput slot, and -1 an empty one. The probe thread reads
    /// it too, so it is read with Volatile.Read there.
    /// </summary>
    private readonly int[] _xinputSlot = [-1, -1, -1, -1];
    private readonly string[] _probedBattery = new string[XInputSlots];
    private volatile bool _stop;
    private volatile bool _uiOpen;
    private volatile bool _pollMouse;
    private readonly ManualResetEventSlim _probeWake = new(false);
    /// <summary>
    /// One bit per slot. The probe thread sets a bit with Interlocked.Or and the loop takes them
    /// all with Interlocked.Exchange, so an arrival is seen once.
    /// </summary>
    private int _arrivedMask;
    /// <summary>
    /// Same protocol as _arrivedMask, for a battery string the probe thread has refreshed.
    /// </summary>
    private int _batteryDirty;
    /// <summary>
    /// Always replaced whole and never edited, so GetPads can clone a consistent array without a
    /// lock.
    /// </summary>
    private PadStatus[] _published = Disconnected();

    // The pad inputs of every connected slot, OR-ed together, as of the last dispatch.
    private uint _combined;

    // The inputs the engine currently holds on our behalf, one bit each. Kept separate from _combined so that a
    // release is only posted for a press that was.
    private uint _posted;

    public PadPoller(EngineCore core, InputRouter router, IPadListener listener, bool readHid = true)
    {
        _core = core;
        _router = router;
        _listener = listener;
        _readHid = readHid;
        _thread = new Thread(Run) { IsBackground = true, Name = "CyviRio.Manette" };

        // Probes empty XInput slots for arrivals and reads batteries on its own thread, so those calls never delay
        // a poll.
        _probeThread = new Thread(ProbeRun) { IsBackground = true, Name = "CyviRio.ManetteSondes" };
    }

    public bool XInputAvailable { get; private set; }

    /// <summary>Whether the tester window is open; only then is input sampled for it.</summary>
    public bool UiOpen
    {
        get => _uiOpen;
        set => _uiOpen = value;
    }

    /// <summary>Whether mouse buttons are read into a live sample.</summary>
    public bool PollMouseButtons
    {
        get => _pollMouse;
        set => _pollMouse = value;
    }

    /// <summary>
    /// Reports whether a mouse hook is installed; when it is, the mouse buttons already sit in the router's bits
    /// and are not polled.
    /// </summary>
    public Func<bool>? MouseHooked { get; set; }

    public void Configure(int deadzone, int triggerThreshold, int pollHz)
    {
        // The clamp keeps the deadzone within a stick's positive range and the threshold within a
        // trigger byte.
        _deadzone = int.Clamp(deadzone, 0, short.MaxValue);
        _threshold = int.Clamp(triggerThreshold, 0, 255);

        // Only 250, 500 and 1000 are taken; anything else, say 800, runs at 1000.
        _fastHz = pollHz is 250 or 500 or 1000 ? pollHz : 1000;
    }

    public void Start()
    {
        _thread.Start();
        _probeThread.Start();
    }

    /// <summary>A copy of the adapter's view of every pad, refreshed when anything changes.</summary>
    public PadStatus[] GetPads() => (PadStatus[])Volatile.Read(ref _published).Clone();

    private static PadStatus[] Disconnected()
    {
        var pads = new PadStatus[XInputSlots];
        for (var i = 0; i < XInputSlots; i++)
            pads[i] = new PadStatus(i, false, "unknown", PadKind.Xbox, HidModel.None, null, 0, 0);
        return pads;
    }

    /// <summary>
    /// Installs the current XInput identities, reporting whether a connected XInput slot has to be published again.
    /// </summary>
    internal bool TakeXInputIds((ushort VendorId, ushort ProductId)[] ids)
    {
        // An array with the same contents as the installed one is not taken, so it causes no
        // publish.
        if (ids == _xinputIds || ids.AsSpan().SequenceEqual(_xinputIds))
            return false;

        _xinputIds = ids;
        // Only a connected slot without a HID pad shows XInput identities, so only such a slot
        // needs publishing again.
        for (var slot = 0; slot < XInputSlots; slot++)
            if (_connected[slot] && _slotHid[slot] == null)
                return true;

        return false;
    }

    internal void Publish()
    {
        var next = new PadStatus[XInputSlots];
        var xinput = _xinputIds;
        // Counts only the XInput-backed slots: the nth connected slot without a HID pad gets the
        // nth identity. With slot 0 on HID and slots 1 and 2 on XInput, slot 1 gets entry 0 and
        // slot 2 gets entry 1. A missing entry gives 0/0.
        var index = 0;
        for (var slot = 0; slot < XInputSlots; slot++)
        {
            var hid = _slotHid[slot];
            if (!_connected[slot])
            {
                next[slot] = new PadStatus(slot, false, "unknown", PadKind.Xbox, HidModel.None, null, 0, 0);
            }
            else if (hid != null)
            {
                next[slot] = new PadStatus(slot, true, _battery[slot], hid.Kind, hid.Model, hid.Product,
                    hid.VendorId, hid.ProductId);
            }
            else
            {
                var (vid, pid) = index < xinput.Length ? xinput[index] : ((ushort)0, (ushort)0);
                index++;
                next[slot] = new PadStatus(slot, true, _battery[slot], PadKind.Xbox, HidModel.None, null, vid, pid);
            }
        }
        // Written only once the array is complete, so a reader of _published never sees it half
        // filled.
        Volatile.Write(ref _published, next);
    }

    /// <remarks>
    /// A failure tears the poller's state down, publishes the result and starts again after a pause that grows with
    /// each failure in a row. After <see cref="MaxFailures"/> failures in a row the poller stops for good.
    /// </remarks>
    private void Run()
    {
        var failures = 0;
        while (!_stop)
        {
            try
            {
                XInputAvailable = XInput.Initialize();
                // Warned once, on the first attempt only, rather than on every retry.
                if (!XInputAvailable && failures == 0)
                    EngineLog.Warn("XInput introuvable : manettes Xbox indisponibles.");

                if (_readHid)
                {
                    _scanner = new HidPadScanner();
                    _scanner.Start();
                }

                using var timer = new WaitableTimer();

                // Raised so the loop keeps its pace while the machine is busy.
                Win32.SetThreadPriority(Win32.GetCurrentThread(), Win32.THREAD_PRIORITY_HIGHEST);
                Win32.OptOutOfThreadPowerThrottling();
                // Loop calls this after its first complete pass, so only an attempt that actually
                // ran resets the failure count.
                Loop(timer, healthy: () => failures = 0);

                // Loop only returns once _stop is set.
                break;
            }
            catch (Exception ex)
            {
                failures++;
                EngineLog.Error($"Fil manette en panne ({failures}e fois de suite)", ex);
                RecoverFromFailure(ex, Stopwatch.GetTimestamp());
            }
            finally
            {
                // Runs on both exits. After a failure it comes after RecoverFromFailure, which has
                // already freed the HID slots.
                CloseHid();
            }

            // Checked before the pause, so the twentieth failure returns without waiting. The
            // longest pause taken is 250 × 19 = 4750 ms.
            if (failures >= MaxFailures)
            {
                EngineLog.Warn("Fil manette arrêté : trop de pannes de suite.");
                return;
            }

            // A quarter second more per failure, up to five seconds. Interrupted the moment the poller stops, so
            // disposing never waits this out.
            _probeWake.Wait(Math.Min(5000, 250 * failures));
        }
    }

    /// <summary>
    /// Everything a fresh attempt relies on being clear: no input still posted into the engine, no slot still owning a
    /// socket, and a published snapshot that does not name pads that are no longer reachable.
    /// </summary>
    /// <remarks>
    /// Run calls this from its catch, before waiting to retry, so the snapshot reads disconnected throughout the
    /// outage rather than only once a new attempt has run. The failure itself is reported last.
    /// </remarks>
    internal void RecoverFromFailure(Exception error, long now)
    {
        // First, so the engine holds no pad input for the length of the outage.
        ReleasePosted(now);
        for (var slot = 0; slot < XInputSlots; slot++)
            if (_slotHid[slot] != null)
                FreeSlot(slot);

        // After the slots are freed, so the snapshot shows the HID slots disconnected.
        Publish();
        // This runs inside Run's catch block, so an exception thrown here would end the poller
        // thread. It is logged instead.
        try
        {
            _listener.OnPadsChanged();
            _listener.OnPadFailed(error);
        }
        catch (Exception ex)
        {
            EngineLog.Error("Signalement de la panne du fil manette", ex);
        }
    }

    /// <summary>Releases every input this poller is holding on the engine's behalf.</summary>
    private void ReleasePosted(long now)
    {
        // Bits 0 to 24 are every input ComputeBits produces; each maps to InputSource.Pad + bit.
        for (var bit = 0; bit < InputIds.PadCount; bit++)
            if ((_posted & (1 << bit)) != 0)
                _core.Post(new CoreCommand(CoreCommandKind.Release, (int)InputSource.Pad + bit, now));

        _posted = 0;
        // With _combined cleared, the next dispatch treats every input still held as a fresh
        // press.
        _combined = 0;
    }

    /// <summary>
    /// Marks a slot connected with these pad bits and dispatches the resulting edges to the engine at
    /// <paramref name="now"/>, as if the hardware had produced them.
    /// </summary>
    internal void InjectForTest(int slot, uint bits, long now)
    {
        _connected[slot] = true;
        _bits[slot] = bits;
        DispatchEdges(now);
    }

    private void Loop(WaitableTimer timer, Action? healthy = null)
    {
        var confirmed = false; // A first pass that gets this far means the whole chain is working.
        var frequency = Stopwatch.Frequency;

        // Starts at now, so the first pass does not sleep.
        var nextPoll = Stopwatch.GetTimestamp();
        var lastSample = 0L;
        var sample = new InputFrame();
        InputFrame? lastFrame = null;
        var wasWindowOpen = false;
        while (!_stop)
        {
            var now = Stopwatch.GetTimestamp();
            var statusChanged = false;

            if (XInputAvailable)
            {
                // A known slot is read on every pass; an empty one once the probe thread has seen it arrive.
                var arrived = Volatile.Read(ref _arrivedMask) != 0 ? Interlocked.Exchange(ref _arrivedMask, 0) : 0;
                for (var slot = 0; slot < XInputSlots; slot++)
                    if (_xinputSlot[slot] >= 0 || (arrived & (1 << slot)) != 0)
                        statusChanged |= ReadXInput(slot);

                if (Volatile.Read(ref _batteryDirty) != 0)
                    statusChanged |= ApplyProbedBatteries(Interlocked.Exchange(ref _batteryDirty, 0));
            }

            if (_scanner != null)
            {
                statusChanged |= PollHid();
                // After PollHid, so the test of which slots have a HID pad sees this pass's
                // assignments.
                statusChanged |= TakeXInputIds(_scanner.XInputDevices);
            }

            // Runs on every pass, because a button change alone does not set statusChanged.
            DispatchEdges(now);

            // Only once: a pass that got this far clears the failure count.
            if (!confirmed)
            {
                confirmed = true;
                healthy?.Invoke();
            }

            if (statusChanged)
            {
                Publish();
                _listener.OnPadsChanged();
            }

            // Only while the window is open, at about 60Hz, and only a frame that differs from the last one sent.
            var windowOpen = _uiOpen;
            // frequency / 60 ticks is about 16.7 ms. With a 10 MHz Stopwatch that is 166,666
            // ticks.
            if (windowOpen && now - lastSample >= frequency / 60)
            {
                lastSample = now;
                Fill(sample);
                // A window that has just opened always gets a frame, even one equal to the last
                // frame sent before it closed.
                if (!wasWindowOpen || !sample.SameAs(lastFrame))
                {
                    // The listener gets a copy, because sample is refilled on the next pass.
                    lastFrame = sample.Clone();
                    _listener.OnInputFrame(lastFrame);
                }
            }

            wasWindowOpen = windowOpen;

            // At the configured rate while a connected pad has bindings, otherwise at 60Hz. Deadlines accrue from
            // their own due instant, so consecutive passes land as far apart as the interval.
            var fast = AnyConnected() && _router.Snapshot.HasPadBindings;
            // With a 10 MHz Stopwatch, 1000Hz gives 10,000 ticks per pass and 60Hz gives 166,666.
            var interval = frequency / (fast ? _fastHz : 60);

            nextPoll += interval;
            now = Stopwatch.GetTimestamp();
            // Once more than one interval behind, the deadline restarts from now. Without this, a
            // 50 ms stall at 1000Hz would be followed by about 50 passes back to back.
            if (nextPoll < now - interval) // Don't bank time after stalls.
                nextPoll = now;

            if (nextPoll > now)
                timer.Sleep(nextPoll - now);
        }
    }

    private bool AnyConnected()
    {
        for (var slot = 0; slot < XInputSlots; slot++)
            if (_connected[slot])
                return true;
        return false;
    }

    private unsafe void ProbeRun()
    {
        try
        {
            Win32.SetThreadPriority(Win32.GetCurrentThread(), Win32.THREAD_PRIORITY_BELOW_NORMAL);
            if (!XInput.Initialize())
                return;

            var frequency = Stopwatch.Frequency;
            // The first battery refresh comes ten seconds after start.
            var batteryDue = Stopwatch.GetTimestamp() + frequency * 10;
            var nextSlot = 0;

            // The first pass probes every empty slot; each later pass probes the next empty one in turn.
            var attempts = XInputSlots;
            while (!_stop)
            {
                // Known slots are skipped without using up an attempt. The loop ends once the
                // attempts are spent.
                for (var i = 0; i < XInputSlots && attempts > 0; i++)
                {
                    var slot = (nextSlot + i) % XInputSlots;
                    if (Volatile.Read(ref _xinputSlot[slot]) >= 0)
                        continue;

                    attempts--;
                    // Rotates the probing. After slot 1 is probed, the next pass starts at slot 2.
                    nextSlot = (slot + 1) % XInputSlots;
                    XInput.State ignored;
                    // Only success marks an arrival. The state read here is discarded, and the
                    // loop reads the slot itself.
                    if (XInput.GetState((uint)slot, &ignored) == XInput.ErrorSuccess)
                    {
                        // The battery is written before the arrival bit is set, so the loop finds
                        // it when it takes the bit.
                        Volatile.Write(ref _probedBattery[slot], XInput.GetBattery((uint)slot));
                        Interlocked.Or(ref _arrivedMask, 1 << slot);
                    }
                }

                // After the first pass, one empty slot is probed per 250 ms wait.
                attempts = 1;
                var now = Stopwatch.GetTimestamp();
                if (now >= batteryDue)
                {
                    batteryDue = now + frequency * 10;
                    for (var slot = 0; slot < XInputSlots; slot++)
                    {
                        if (Volatile.Read(ref _xinputSlot[slot]) < 0)
                            continue;

                        Volatile.Write(ref _probedBattery[slot], XInput.GetBattery((uint)slot));
                        // The dirty bit is set after the battery is written, in the same order as
                        // an arrival.
                        Interlocked.Or(ref _batteryDirty, 1 << slot);
                    }
                }

                // Woken early only when the poller stops.
                _probeWake.Wait(250);
            }
        }
        catch (Exception ex)
        {
            EngineLog.Error("Fil des sondes manette arrêté", ex);
        }
    }

    /// <returns>Whether any pad's state or connection changed since the last call.</returns>
    private bool PollHid()
    {
        var changed = false;
        var scanner = _scanner!;
        while (scanner.TryTake(out var newPad))
        {
            _hidPads.Add(newPad);
        }

        for (var index = 0; index < _hidPads.Count; index++)
        {
            var pad = _hidPads[index];
            var result = pad.Poll();
            // A failed pad loses its slot and is closed. If its socket cannot be released yet, it
            // waits in _retired and is retried on each pass.
            if (result is HidPollResult.Failed)
            {
                if (pad.Slot >= 0)
                {
                    FreeSlot(pad.Slot);
                    pad.Slot = -1;
                    changed = true;
                }
                // The index steps back so the pad that moves into this position is still polled
                // this pass.
                _hidPads.RemoveAt(index--);
                pad.Close();
                if (!pad.TryRelease())
                    _retired.Add(pad);

                scanner.Forget(pad);
                continue;
            }

            if (pad.Slot < 0)
            {
                // A pad takes a slot only once it reports as present.
                if (pad.Present)
                {
                    // With no free slot, the pad stays unslotted and is tried again on the next
                    // pass while it reports present.
                    var slot = _slotTable.Acquire(-1);
                    if (slot >= 0)
                    {
                        TakeSlot(slot, pad);
                        changed = true;
                    }
                }
            }
            else if (!pad.Present)
            {
                // The pad reports that it has gone: its slot goes back.
                FreeSlot(pad.Slot);
                pad.Slot = -1;
                changed = true;
            }
            else if (pad.Updated)
            {
                var slot = pad.Slot;
                _pads[slot] = pad.State;
                // The slot's previous bits are passed in so the analogue hysteresis holds across
                // reports.
                _bits[slot] = ComputeBits(in _pads[slot], _bits[slot]);
            }
        }

        // Walked backwards so RemoveAt does not skip an entry.
        for (var i = _retired.Count - 1; i >= 0; i--)
        {
            if (_retired[i].TryRelease())
                _retired.RemoveAt(i);
        }

        return changed;
    }

    private void TakeSlot(int slot, HidPad pad)
    {
        pad.Slot = slot;
        _slotHid[slot] = pad;
        _battery[slot] = pad.Battery;

        // A slot holds its state until a report arrives (see PollHid), so the press compare has to agree with it.
        _pads[slot] = pad.State;
        // A new slot holds nothing yet, so every analogue input is judged against its press
        // threshold.
        _bits[slot] = ComputeBits(in _pads[slot], 0);
        _connected[slot] = true;
    }

    private void FreeSlot(int slot)
    {
        _connected[slot] = false;
        _bits[slot] = 0;
        _pads[slot] = default;
        _battery[slot] = "unknown";
        _slotHid[slot] = null;

        // The slot goes back to the table only after its state is cleared.
        _slotTable.Release(slot);
    }

    private void CloseHid()
    {
        var scanner = _scanner;
        if (scanner == null)
            return;

        try
        {
            // The scanner is disposed first and then drained, so pads it handed over but that were
            // never taken are closed too.
            scanner.Dispose();
            while (scanner.TryTake(out var pending)) _hidPads.Add(pending);

            foreach (var pad in _hidPads)
            {
                pad.Close();
                if (!pad.TryRelease())
                    _retired.Add(pad);
            }
            _hidPads.Clear();

            // Sockets a completion is still attached to; see HidPad.TryRelease.
            for (var pass = 0; pass < 50 && _retired.Count > 0; pass++)
            {
                // At most 50 passes of 10 ms, about half a second. Any socket still attached after
                // that stays in _retired.
                Thread.Sleep(10);
                _retired.RemoveAll(p => p.TryRelease());
            }
        }
        catch (Exception ex)
        {
            EngineLog.Error("Fermeture des manettes HID", ex);
        }
    }

    internal static uint ComputeBits(in XInput.Gamepad pad, uint previous,
        int deadzone, int threshold)
    {
        // Bits 0 to 14 are buttons, 15 and 16 the triggers, and 17 to 24 the stick directions:
        // left stick up, down, left, right, then the right stick in the same order.
        var bits = 0u;
        var buttons = pad.Buttons;
        if ((buttons & XInput.A) != 0)
            bits |= 1u << 0;
        if ((buttons & XInput.B) != 0)
            bits |= 1u << 1;
        if ((buttons & XInput.X) != 0)
            bits |= 1u << 2;
        if ((buttons & XInput.Y) != 0)
            bits |= 1u << 3;
        if ((buttons & XInput.LeftShoulder) != 0)
            bits |= 1u << 4;
        if ((buttons & XInput.RightShoulder) != 0)
            bits |= 1u << 5;
        if ((buttons & XInput.Back) != 0)
            bits |= 1u << 6;
        if ((buttons & XInput.Start) != 0)
            bits |= 1u << 7;
        if ((buttons & XInput.Guide) != 0)
            bits |= 1u << 8;
        if ((buttons & XInput.LeftThumb) != 0)
            bits |= 1u << 9;
        if ((buttons & XInput.RightThumb) != 0)
            bits |= 1u << 10;
        if ((buttons & XInput.DPadUp) != 0)
            bits |= 1u << 11;
        if ((buttons & XInput.DPadDown) != 0)
            bits |= 1u << 12;
        if ((buttons & XInput.DPadLeft) != 0)
            bits |= 1u << 13;
        if ((buttons & XInput.DPadRight) != 0)
            bits |= 1u << 14;

        // Release sits an eighth lower than press, and at least 1 lower. With threshold 30, a
        // trigger presses above 30 and releases at 27 or below. With threshold 0, both values are
        // 0.
        var hysteresisDown = Math.Max(0, threshold - Math.Max(1, threshold / 8));
        bits |= Analog(pad.LeftTrigger, threshold, hysteresisDown, previous, 15);
        bits |= Analog(pad.RightTrigger, threshold, hysteresisDown, previous, 16);
        // With the default 7849, the release level is 7849 − 981 = 6868.
        var hysteresisDead = deadzone - deadzone / 8;
        bits |= Analog(pad.ThumbLY, deadzone, hysteresisDead, previous, 17);
        // The negation is done in int, so −32768 becomes 32768 without wrapping.
        bits |= Analog(-pad.ThumbLY, deadzone, hysteresisDead, previous, 18);
        bits |= Analog(-pad.ThumbLX, deadzone, hysteresisDead, previous, 19);
        bits |= Analog(pad.ThumbLX, deadzone, hysteresisDead, previous, 20);
        bits |= Analog(pad.ThumbRY, deadzone, hysteresisDead, previous, 21);
        bits |= Analog(-pad.ThumbRY, deadzone, hysteresisDead, previous, 22);
        bits |= Analog(-pad.ThumbRX, deadzone, hysteresisDead, previous, 23);
        bits |= Analog(pad.ThumbRX, deadzone, hysteresisDead, previous, 24);
        return bits;
    }

    private uint ComputeBits(in XInput.Gamepad g, uint previous) =>
        ComputeBits(in g, previous, _deadzone, _threshold);

    private static uint Analog(int value, int press, int release, uint previous, int bit)
    {
        var held = (previous & (1u << bit)) != 0;
        // A strict comparison: a value exactly at the level does not count. A held input is judged
        // against the lower release level.
        return value > (held ? release : press) ? 1u << bit : 0u;
    }

    /// <summary>Posts one command per pad input whose state changed, from the combined state of every connected pad.</summary>
    private void DispatchEdges(long now)
    {
        // The OR across slots means an input held on two pads counts once. It releases only when
        // no pad holds it.
        var bits = 0u;
        for (var slot = 0; slot < XInputSlots; slot++)
            if (_connected[slot])
                bits |= _bits[slot];

        var edges = bits ^ _combined;
        if (edges == 0)
            return;

        // Updated even for presses that are captured or unbound. Those never set _posted, so no
        // release is posted for them later.
        _combined = bits;

        // One configuration snapshot serves every edge of this pass.
        var config = _router.Snapshot;
        for (var bit = 0; bit < InputIds.PadCount; bit++)
        {
            var mask = 1u << bit;
            if ((edges & mask) == 0)
                continue;

            var input = (int)InputSource.Pad + bit;
            if ((bits & mask) != 0)
            {
                // A press the router captures goes no further.
                if (_router.TryCapturePad(input))
                    continue;

                // An input with no binding is not posted.
                if (config.ByInput[input] == null)
                    continue;

                _posted |= mask;
                // Only a press carries the configuration snapshot; a release does not.
                _core.Post(new CoreCommand(CoreCommandKind.Press, input, now, payload: config));
            }
            else if ((_posted & mask) != 0)
            {
                // Only a press that was posted gets a release.
                _posted &= ~mask;
                _core.Post(new CoreCommand(CoreCommandKind.Release, input, now));
            }
        }
    }

    // Left, right and middle button, then the two side buttons.
    private static readonly int[] MouseVirtualKeys = [0x01, 0x02, 0x04, 0x05, 0x06];

    private void Fill(InputFrame frame)
    {
        // Only the lowest connected slot is shown. When none is connected, Slot stays −1.
        frame.Slot = -1;
        for (var slot = 0; slot < XInputSlots; slot++)
        {
            if (!_connected[slot])
                continue;

            var pad = _pads[slot];
            frame.Slot = slot;
            frame.Buttons = pad.Buttons;
            frame.Lt = pad.LeftTrigger;
            frame.Rt = pad.RightTrigger;
            frame.Lx = pad.ThumbLX;
            frame.Ly = pad.ThumbLY;
            frame.Rx = pad.ThumbRX;
            frame.Ry = pad.ThumbRY;
            break;
        }

        var keys = _router.DownBits;
        for (var i = 0; i < keys.Length; i++)
            frame.Keys[i] = Volatile.Read(in keys[i]);

        if (_pollMouse)
        {
            // Same bit layout as the core and the router, so the UI matches the bindings. With the mouse hook
            // installed its buttons are already among the router's bits; without it they are polled here.
            if (MouseHooked?.Invoke() != true)
                for (var i = 0; i < MouseVirtualKeys.Length; i++)
                    if ((Win32.GetAsyncKeyState(MouseVirtualKeys[i]) & 0x8000) != 0)
                    {
                        // For example, x = 70 goes into word 1 at bit 6.
                        var x = (int)InputSource.Mouse + i;
                        frame.Keys[x >> 6] |= 1UL << (x & 63);
                    }
        }
    }

    public void Dispose()
    {
        // _stop is set before the wake, so both threads see it when their waits end.
        _stop = true;
        _probeWake.Set();
        // Each join waits two seconds at most, so Dispose never blocks longer than that per
        // thread.
        if (_thread.IsAlive)
            _thread.Join(TimeSpan.FromSeconds(2));
        if (_probeThread.IsAlive)
            _probeThread.Join(TimeSpan.FromSeconds(2));
    }

}
