using System;
using System.Diagnostics;
using System.Threading;
using CyviRio.Engine.Core;
using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

/// <summary>
/// Routes hook events to hotkeys, capture and bindings. Each OnX return value means "block this
/// event"; false lets it reach the system.
/// </summary>
internal sealed class InputRouter
{
    /// <summary>
    /// Per-input state. Passed means the press went through. Swallowed means it was eaten by a
    /// hotkey or capture. Routed means it was posted to the core and blocked, and RoutedNotBlocked
    /// means it was posted but let through.
    /// </summary>
    private const byte Passed = 0;
    private const byte Swallowed = 1;
    private const byte Routed = 2;
    private const byte RoutedNotBlocked = 3;

    /// <summary>
    /// 1.5 s. A second down on a held key counts as auto-repeat only within this time of the
    /// previous down; after that the up is taken as lost.
    /// </summary>
    private static readonly long StaleKeyTicks = Stopwatch.Frequency * 3 / 2;

    private readonly EngineCore _core;
    private readonly IRouterListener _listener;
    private CaptureRequest? _capture;
    private Recorder? _recorder;
    private bool _altGrCtrl;
    private readonly byte[] _keyState = new byte[InputIds.KeyCount];
    /// <summary>
    /// Buttons 0..4, exposed as codes 512..516.
    /// </summary>
    private readonly byte[] _mouseState = new byte[InputIds.MouseButtonCount];
    /// <summary>
    /// 16 x 64 bits cover codes 0..1023, keys and mouse buttons together.
    /// </summary>
    private readonly ulong[] _down = new ulong[16];
    private readonly long[] _lastKeyDown = new long[InputIds.KeyCount];
    private LiveConfig _snapshot = LiveConfig.Empty;
    private Hotkey _hotkey = Hotkey.Default;
    private Hotkey _overlayHotkey = Hotkey.OverlayDefault;

    public IKeyMap KeyMap { get; set; } = Win32KeyMap.Instance;

    public InputRouter(EngineCore core, IRouterListener listener)
    {
        _core = core;
        _listener = listener;
        ModifierProbe = static (_, vk) =>
            (Win32.GetAsyncKeyState(vk) & 0x8000) != 0;
    }

    public Func<int, int, bool> ModifierProbe { get; set; }

    public LiveConfig Snapshot
    {
        get => Volatile.Read(ref _snapshot);
        set => Volatile.Write(ref _snapshot, value);
    }

    public Hotkey Hotkey
    {
        get => Volatile.Read(ref _hotkey);
        set => Volatile.Write(ref _hotkey, value);
    }

    public Hotkey OverlayHotkey
    {
        get => Volatile.Read(ref _overlayHotkey);
        set => Volatile.Write(ref _overlayHotkey, value);
    }

    public CaptureRequest? Capture
    {
        get => Volatile.Read(ref _capture);
        set => Volatile.Write(ref _capture, value);
    }

    public Recorder? Recorder
    {
        get => Volatile.Read(ref _recorder);
        set => Volatile.Write(ref _recorder, value);
    }

    public ulong[] DownBits => _down;

    /// <summary>
    /// The uint cast also rejects negative codes.
    /// </summary>
    public bool IsDown(int code) => (uint)code < InputIds.CodeCount && (_down[code >> 6] & 1UL << (code & 63)) is not 0;

    /// <summary>
    /// Reads the ends of every state table and of the snapshot's tables; callers get only the sum.
    /// </summary>
    public int Touch()
    {
        var snapshot = Snapshot;
        return _keyState[0] + _keyState[^1] + _mouseState[0] + (int)(Volatile.Read(ref _down[0]) & 1UL) + (snapshot.KeyBound[0] ? 1 : 0)
            + (snapshot.KeyBound[^1] ? 1 : 0) + (snapshot.MouseBound[0] ? 1 : 0) + (snapshot.ByInput[0] is not null ? 1 : 0)
            + (snapshot.ByInput[^1] is not null ? 1 : 0);
    }

    public bool OnRawKey(uint vk, uint scan, uint flags, long timestamp)
    {
        var code = KeyDecoder.Decode(vk, scan, flags, KeyMap);
        // Flag 0x80 is the key-up bit of the low-level hook.
        bool up = (flags & 0x80) is not 0;
        if (code is KeyDecoder.AltGrCtrl)
        {
            // AltGr's extra Ctrl is only remembered for ModifiersMatch and is never routed or
            // blocked.
            _altGrCtrl = !up;
            return false;
        }

        return code is not KeyDecoder.Ignore && OnKey(code, up, timestamp);
    }

    public bool OnKey(int code, bool up, long timestamp)
    {
        if (!InputIds.IsKey(code))
        {
            return false;
        }

        // unchecked keeps the difference correct if the timestamp wraps.
        bool repeat = !up && IsDown(code) && unchecked(timestamp - _lastKeyDown[code]) <= StaleKeyTicks;
        // The recorder sees every event, including repeats and swallowed ones.
        Recorder?.Add(code, !up, timestamp, repeat);
        if (up)
        {
            SetBit(code, false);
            byte state = _keyState[code];
            if (state is Passed)
            {
                return false;
            }

            // The release of a Swallowed press is also blocked, so the system never sees an up
            // without its down.
            _keyState[code] = Passed;
            if (state is Routed or RoutedNotBlocked)
            {
                _core.Post(new(CoreCommandKind.Release, code, timestamp, null, 0));
            }

            return state is not RoutedNotBlocked;
        }

        SetBit(code, true);
        byte previous = _keyState[code];
        // Refreshed on every repeat, so a long hold stays within StaleKeyTicks.
        _lastKeyDown[code] = timestamp;
        if (previous is not Passed)
        {
            if (repeat)
            {
                if (previous is Routed or RoutedNotBlocked)
                {
                    _core.Post(new(CoreCommandKind.Repeat, code, timestamp, null, 0));
                }

                // A repeat keeps the blocking decision of its press. Repeats of a Passed key fall
                // through and are matched again.
                return previous is not RoutedNotBlocked;
            }

            // Down without up: close the old press first. ForgetKey clears the bit, so it is set
            // again.
            ForgetKey(code, timestamp);
            SetBit(code, true);
        }

        // Order matters: main hotkey, overlay hotkey, capture, then bindings.
        var hotkey = Hotkey;
        if (code == hotkey.KeyCode && ModifiersMatch(hotkey))
        {
            _keyState[code] = Swallowed;
            _listener.OnHotkey();
            return true;
        }

        var overlayHotkey = OverlayHotkey;
        if (overlayHotkey is not null && code == overlayHotkey.KeyCode && ModifiersMatch(overlayHotkey))
        {
            _keyState[code] = Swallowed;
            _listener.OnOverlayHotkey();
            return true;
        }

        // Échap annule la capture.
        var capture = Capture;
        // TakeCapture lets only one caller finish a given request.
        if (capture is not null && !repeat && (capture.Accepts(code) || code is InputIds.KeyEscape) && TakeCapture(capture))
        {
            _keyState[code] = Swallowed;
            _listener.OnCaptureDone(capture, code is InputIds.KeyEscape ? -1 : code);
            return true;
        }

        var snapshot = Snapshot;
        if (snapshot.KeyBound[code])
        {
            bool pass = snapshot.Pass[code];
            _keyState[code] = pass ? RoutedNotBlocked : Routed;
            _core.Post(new(CoreCommandKind.Press, code, timestamp, snapshot, 0));
            return !pass;
        }

        return false;
    }

    public bool OnMouseButton(int button, bool down, long timestamp)
    {
        if ((uint)button >= InputIds.MouseButtonCount)
        {
            return false;
        }

        int code = InputIds.MouseBase + button;
        Recorder?.Add(code, down, timestamp, false);
        if (!down)
        {
            SetBit(code, false);
            byte state = _mouseState[button];
            if (state is Passed)
            {
                return false;
            }

            _mouseState[button] = Passed;
            if (state is Routed or RoutedNotBlocked)
            {
                _core.Post(new(CoreCommandKind.Release, code, timestamp, null, 0));
            }

            return state is not RoutedNotBlocked;
        }

        SetBit(code, true);
        // Mouse buttons have no repeat; any second down restarts the press.
        if (_mouseState[button] is not Passed)
        {
            ForgetMouseButton(button, timestamp);
            SetBit(code, true);
        }

        var capture = Capture;
        // A left click stamped before LeftClickFrom is not captured.
        if (capture is { WantsMouse: true } && (button is not InputIds.MouseLeft || timestamp >= capture.LeftClickFrom) && TakeCapture(capture))
        {
            _mouseState[button] = Swallowed;
            _listener.OnCaptureDone(capture, code);
            return true;
        }

        var snapshot = Snapshot;
        if (snapshot.MouseBound[button])
        {
            bool block = !snapshot.Pass[code];
            _mouseState[button] = block ? Routed : RoutedNotBlocked;
            _core.Post(new(CoreCommandKind.Press, code, timestamp, snapshot, 0));
            return block;
        }

        return false;
    }

    /// <summary>
    /// A timestamp of 0 means now.
    /// </summary>
    public void ForgetMouseButtons(long timestamp = 0)
    {
        if (timestamp is 0)
        {
            timestamp = Stopwatch.GetTimestamp();
        }

        for (int button = 0; button < _mouseState.Length; button++)
        {
            ForgetMouseButton(button, timestamp);
        }
    }

    public void ReleaseAll(long timestamp, bool stopMacros = false)
    {
        for (int code = 1; code < _keyState.Length; code++)
        {
            ForgetKey(code, timestamp);
        }

        ForgetMouseButtons(timestamp);
        // Cleared with the keys so a lost AltGr up cannot skew later hotkey checks.
        _altGrCtrl = false;
        if (stopMacros)
        {
            _core.Post(new(CoreCommandKind.StopAll, 0, timestamp, null, 0));
        }
    }

    /// <summary>
    /// True only if the input is down and its press reached the system (Passed or
    /// RoutedNotBlocked).
    /// </summary>
    public bool IsHeldByUser(int code)
    {
        if (!IsDown(code))
        {
            return false;
        }

        byte state;
        if (InputIds.IsKey(code))
        {
            state = Volatile.Read(ref _keyState[code]);
        }
        else if (InputIds.IsMouseButton(code))
        {
            state = Volatile.Read(ref _mouseState[code - InputIds.MouseBase]);
        }
        else
        {
            return false;
        }

        return state is Passed or RoutedNotBlocked;
    }

    /// <summary>
    /// Posts a Release for a routed key so the core never keeps a press without its release.
    /// </summary>
    private void ForgetKey(int code, long timestamp)
    {
        byte state = _keyState[code];
        _keyState[code] = Passed;
        SetBit(code, false);
        if (state is Routed or RoutedNotBlocked)
        {
            _core.Post(new(CoreCommandKind.Release, code, timestamp, null, 0));
        }
    }

    private void ForgetMouseButton(int button, long timestamp)
    {
        int code = InputIds.MouseBase + button;
        byte state = _mouseState[button];
        _mouseState[button] = Passed;
        SetBit(code, false);
        if (state is Routed or RoutedNotBlocked)
        {
            _core.Post(new(CoreCommandKind.Release, code, timestamp, null, 0));
        }
    }

    public bool TryCapturePad(int code)
    {
        var capture = Capture;
        if (capture is not { WantsPad: true } || !TakeCapture(capture))
        {
            return false;
        }

        _listener.OnCaptureDone(capture, code);
        return true;
    }

    /// <summary>
    /// Clears _capture only if it still holds this request; the winner alone reports OnCaptureDone.
    /// </summary>
    private bool TakeCapture(CaptureRequest capture) =>
        ReferenceEquals(Interlocked.CompareExchange(ref _capture, null, capture), capture);

    // Codes : Ctrl 29/285, Alt 56/312, Shift 42/54, Win 347/348 ; _altGrCtrl écarte le Ctrl fictif d'AltGr.
    private bool ModifiersMatch(Hotkey hk) =>
        ((_altGrCtrl ? IsDown(29) : ModifierDown(29, 0xA2)) || ModifierDown(285, 0xA3)) == hk.Ctrl &&
        (ModifierDown(56, 0xA4) || ModifierDown(312, 0xA5)) == hk.Alt &&
        (ModifierDown(42, 0xA0) || ModifierDown(54, 0xA1)) == hk.Shift &&
        (ModifierDown(347, 0x5B) || ModifierDown(348, 0x5C)) == hk.Win;

    // Touche non suivie par le routeur : on retombe sur la sonde (GetAsyncKeyState par défaut).
    private bool ModifierDown(int code, int vk) => _keyState[code] is Passed ? ModifierProbe(code, vk) : IsDown(code);

    /// <summary>
    /// Word code &gt;&gt; 6, bit code &amp; 63. For example, 513 gives word 8, bit 1. There is no
    /// bounds check, so callers keep code below 1024.
    /// </summary>
    private void SetBit(int code, bool down)
    {
        ref var bits = ref _down[code >> 6];
        ulong mask = 1UL << (code & 63);
        bits = down ? bits | mask : bits & ~mask;
    }
}
