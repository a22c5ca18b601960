using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using CyviRio.Engine.Native;
using CyviRio.Engine.Runtime;
using CyviRio.Engine.Output;

namespace CyviRio.Engine.Input;

internal sealed partial class HookThread : IDisposable
{
    /// <summary>
    /// Sits in the WM_APP range, so it cannot clash with a system message sent to the hook thread.
    /// </summary>
    private const uint WmUpdateMouseHook = 0x8001;
    private const uint RefreshPeriodMs = 30000;
    private const uint ForegroundCheckMs = 500;
    private const int ErrorInvalidHookHandle = 1404;

    /// <summary>
    /// The hook callbacks are static, as UnmanagedCallersOnly requires, so they reach the live
    /// instance only through this field. Start lets only one instance claim it per process.
    /// </summary>
    private static HookThread? s_current;
    private readonly InputRouter _router;
    private readonly Action<nint> _onForeground;
    private readonly Action<nint> _onForegroundMissed;
    private readonly Func<nint> _foregroundProbe;
    private readonly Action<Exception> _onError;
    private readonly Action? _onHookLost;
    private readonly Action<int>? _onMouseHookFailed;
    private readonly Thread _thread;
    private uint _threadId;
    private nint _module;
    private nint _keyboardHook;
    private nint _mouseHook;
    private nint _winEventHook;
    private nint _desktopHook;
    private nuint _refreshTimer;
    private nuint _foregroundTimer;
    private volatile bool _wantMouse;
    private readonly ForegroundWatch _foregroundWatch = new();
    private readonly ManualResetEventSlim _ready = new(false);
    private Exception? _startError;
    private long _lastErrorTicks;
    private long _lastRefreshWarnTicks;
    private bool _mouseHookFailed;

    public HookThread(InputRouter router, Action<nint> onForeground, Action<Exception> onError,
        Action? onHookLost = null, Action<int>? onMouseHookFailed = null,
        Action<nint>? onForegroundMissed = null, Func<nint>? foregroundProbe = null)
    {
        _router = router;
        _onForeground = onForeground;
        // With no separate handler, a foreground change caught only by the periodic probe is
        // reported the same way as one the event hook saw.
        _onForegroundMissed = onForegroundMissed ?? onForeground;
        _foregroundProbe = foregroundProbe ?? Win32.GetForegroundWindow;
        _onError = onError;
        _onHookLost = onHookLost;
        _onMouseHookFailed = onMouseHookFailed;
        _thread = new Thread(Run) { IsBackground = true, Name = "CyviRio.Hooks" };
    }

    public bool MouseHookInstalled => Volatile.Read(ref _mouseHook) != 0;
    public int LostHooks { get; private set; }

    public void Start()
    {
        // A second engine with hooks in the same process is refused before its thread starts.
        if (Interlocked.CompareExchange(ref s_current, this, null) != null)
            throw new InvalidOperationException("Un seul moteur avec hooks par processus.");

        _thread.Start();
        if (!_ready.Wait(TimeSpan.FromSeconds(5)))
        {
            // The late thread gives the slot back and quits, before or after reaching its loop.
            Interlocked.CompareExchange(ref s_current, null, this);
            if (_threadId != 0) Win32.PostThreadMessageW(_threadId, Win32.WM_QUIT, 0, 0);
            throw new TimeoutException("Le fil des hooks n'a pas démarré.");
        }
        if (_startError != null)
        {
            // On a failed start the slot is released so a later engine can claim it.
            Interlocked.CompareExchange(ref s_current, null, this);
            throw new InvalidOperationException("Hooks clavier impossibles : " + _startError.Message, _startError);
        }
    }

    public void SetMouseHookWanted(bool wanted)
    {
        _wantMouse = wanted;
        // Before the hook thread has an id, only the flag is stored. The next RefreshHooks
        // installs the hook if it is wanted.
        if (_threadId != 0)
            Win32.PostThreadMessageW(_threadId, WmUpdateMouseHook, 0, 0);
    }

    private void UpdateMouseHook()
    {
        if (_wantMouse && _mouseHook == 0)
        {
            var hook = Win32.SetWindowsHookExW(Win32.WH_MOUSE_LL, MouseProcPointer, _module, 0);
            Volatile.Write(ref _mouseHook, hook);
            // A failure is reported once. The periodic refresh retries silently until an install
            // succeeds and clears the flag.
            if (hook == 0 && !_mouseHookFailed)
            {
                _mouseHookFailed = true;
                var error = Marshal.GetLastPInvokeError();
                try { _onMouseHookFailed?.Invoke(error); } catch (Exception ex) { ReportError(ex); }
            }
            else if (hook != 0) _mouseHookFailed = false;
        }
        else if (!_wantMouse && _mouseHook != 0)
        {
            _ = Win32.UnhookWindowsHookEx(_mouseHook);
            Volatile.Write(ref _mouseHook, 0);
            // Any button seen down would never get its up event once the hook is gone, so it is
            // forgotten here.
            _router.ForgetMouseButtons(0);
        }
    }

    private void RefreshHooks()
    {
        // The keyboard hook is always reinstalled. The mouse hook is renewed only if present, or
        // retried if wanted.
        var lost = Refresh(ref _keyboardHook, Win32.WH_KEYBOARD_LL, KeyboardProcPointer);
        if (Volatile.Read(ref _mouseHook) != 0)
            lost |= Refresh(ref _mouseHook, Win32.WH_MOUSE_LL, MouseProcPointer);
        else if (_wantMouse)
            UpdateMouseHook();

        if (lost)
        {
            LostHooks++;
            // Up events may have been missed while a hook was gone, so every held input is
            // released.
            _router.ReleaseAll(Stopwatch.GetTimestamp(), false);
            try { _onHookLost?.Invoke(); } catch (Exception ex) { ReportError(ex); }
        }
    }

    private void CheckForeground()
    {
        try
        {
            var hwnd = _foregroundProbe();
            // Only acts when the probe sees a window the event hook never reported.
            if (!_foregroundWatch.Missed(hwnd)) return;

            RefreshHooks();
            _onForegroundMissed(hwnd);
        }
        catch (Exception ex) { ReportError(ex); }
    }

    // Retourne vrai si l'ancien était bel et bien perdu.
    private bool Refresh(ref nint hook, int kind, nint proc)
    {
        // The new hook is set before the old one is removed, so input is never left without a
        // hook.
        var old = Volatile.Read(ref hook);
        var fresh = Win32.SetWindowsHookExW(kind, proc, _module, 0);
        if (fresh == 0)
        {
            var now = Stopwatch.GetTimestamp();
            // If reinstalling fails, the old hook stays and the warning is logged at most once a
            // minute.
            if (now - _lastRefreshWarnTicks > Stopwatch.Frequency * 60)
            {
                _lastRefreshWarnTicks = now;
                EngineLog.Warn($"Réinstallation du hook {kind} impossible (erreur {Marshal.GetLastPInvokeError()}) : l'ancien est gardé.");
            }
            return false;
        }

        Volatile.Write(ref hook, fresh);
        if (old == 0)
            return false;

        // A successful unhook means the old hook was still alive, so nothing was lost.
        if (Win32.UnhookWindowsHookEx(old))
            return false;

        var error = Marshal.GetLastPInvokeError();
        EngineLog.Warn($"Hook {kind} retiré par Windows (erreur {error}) : réinstallé.");
        // Only an invalid-handle error or no error code counts as a loss. Any other failure is
        // logged but not counted.
        return error == ErrorInvalidHookHandle || error == Win32.ERROR_SUCCESS;
    }

    private void Cleanup()
    {
        // Held inputs are released before the hooks go away.
        try { _router.ReleaseAll(Stopwatch.GetTimestamp(), false); }
        catch (Exception ex) { ReportError(ex); }

        if (_desktopHook != 0) { Win32.UnhookWinEvent(_desktopHook); _desktopHook = 0; }
        if (_refreshTimer != 0) { Win32.KillTimer(0, _refreshTimer); _refreshTimer = 0; }
        if (_foregroundTimer != 0) { Win32.KillTimer(0, _foregroundTimer); _foregroundTimer = 0; }
        if (_mouseHook != 0) { Win32.UnhookWindowsHookEx(_mouseHook); _mouseHook = 0; }
        if (_keyboardHook != 0) { Win32.UnhookWindowsHookEx(_keyboardHook); _keyboardHook = 0; }
        if (_winEventHook != 0) { Win32.UnhookWinEvent(_winEventHook); _winEventHook = 0; }
        Interlocked.CompareExchange(ref s_current, null, this);
    }

    private void ReportError(Exception ex)
    {
        var now = Stopwatch.GetTimestamp();
        // At most one error is passed on per five seconds. Errors inside that window are dropped.
        if (now - _lastErrorTicks <= Stopwatch.Frequency * 5)
            return;
        _lastErrorTicks = now;
        _onError(ex);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe nint KeyboardProc(int nCode, nint wParam, nint lParam)
    {
        var thread = s_current;
        // A negative nCode must be passed on untouched. Exceptions are caught because one escaping
        // an UnmanagedCallersOnly method ends the process.
        if (nCode == Win32.HC_ACTION && thread != null)
        {
            try
            {
                // Returning 1 swallows the key, so later hooks and applications never see it.
                if (RouteKey(thread._router, (Win32.KBDLLHOOKSTRUCT*)lParam))
                    return 1;
            }
            catch (Exception ex) { thread.ReportError(ex); }
        }
        return Win32.CallNextHookEx(0, nCode, wParam, lParam);
    }

    internal static unsafe bool RouteKey(InputRouter router, Win32.KBDLLHOOKSTRUCT* k)
    {
        // Events carrying this extra-info marker bypass the router and pass on.
        if (k->dwExtraInfo == SendInputSink.Marker)
            return false;
        return router.OnRawKey(k->vkCode, k->scanCode, k->flags, Stopwatch.GetTimestamp());
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static unsafe nint MouseProc(int nCode, nint wParam, nint lParam)
    {
        var thread = s_current;
        // Mouse moves are passed on at once, skipping the router on the busiest message.
        if (nCode == Win32.HC_ACTION && thread != null && (int)wParam != Win32.WM_MOUSEMOVE)
        {
            try
            {
                if (RouteMouse(thread._router, (int)wParam, (Win32.MSLLHOOKSTRUCT*)lParam))
                    return 1;
            }
            catch (Exception ex) { thread.ReportError(ex); }
        }
        return Win32.CallNextHookEx(0, nCode, wParam, lParam);
    }

    internal static unsafe bool RouteMouse(InputRouter router, int message, Win32.MSLLHOOKSTRUCT* m)
    {
        if (m->dwExtraInfo == SendInputSink.Marker)
            return false;
        int index;
        bool down;
        switch (message)
        {
            case Win32.WM_LBUTTONDOWN: index = InputIds.MouseLeft; down = true; break;
            case Win32.WM_LBUTTONUP: index = InputIds.MouseLeft; down = false; break;
            case Win32.WM_RBUTTONDOWN: index = InputIds.MouseRight; down = true; break;
            case Win32.WM_RBUTTONUP: index = InputIds.MouseRight; down = false; break;
            case Win32.WM_MBUTTONDOWN: index = InputIds.MouseMiddle; down = true; break;
            case Win32.WM_MBUTTONUP: index = InputIds.MouseMiddle; down = false; break;
            case Win32.WM_XBUTTONDOWN:
            case Win32.WM_XBUTTONUP:
                // The X button number is in the high word of mouseData.
                index = (m->mouseData >> 16) == Win32.XBUTTON1 ? InputIds.MouseX1 : InputIds.MouseX2;
                down = message == Win32.WM_XBUTTONDOWN;
                break;
            default:
                // Wheel and other messages pass through unrouted.
                return false;
        }
        return router.OnMouseButton(index, down, Stopwatch.GetTimestamp());
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void WinEventProc(nint hook, uint eventType, nint hwnd, int idObject, int idChild, uint thread, uint time)
    {
        var current = s_current;
        if (current == null) return;
        try
        {
            if (eventType == Win32.EVENT_SYSTEM_DESKTOPSWITCH)
            {
                // After a desktop switch, held inputs are released.
                current._router.ReleaseAll(Stopwatch.GetTimestamp(), true);
                return;
            }
            if (eventType != Win32.EVENT_SYSTEM_FOREGROUND) return;

            // Recorded before anything else, so the periodic probe does not treat this window as
            // missed.
            current._foregroundWatch.Seen(hwnd);
            current.RefreshHooks();
            current._onForeground(hwnd);
        }
        catch (Exception ex) { current.ReportError(ex); }
    }

    public void Dispose()
    {
        var id = _threadId;
        if (_thread.IsAlive && id != 0)
        {
            // WM_QUIT ends the hook thread's message loop.
            Win32.PostThreadMessageW(id, Win32.WM_QUIT, 0, 0);
            if (!_thread.Join(TimeSpan.FromSeconds(3)))
                Interlocked.CompareExchange(ref s_current, null, this);
        }
        _ready.Dispose();
    }
}
