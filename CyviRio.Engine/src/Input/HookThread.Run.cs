using System.ComponentModel;
using System.Runtime.InteropServices;
using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

// La boucle de messages du fil des hooks, et l'adresse des rappels qu'elle installe.
internal sealed partial class HookThread
{
    private static unsafe nint KeyboardProcPointer => (nint)(delegate* unmanaged[Stdcall]<int, nint, nint, nint>)&KeyboardProc;

    private static unsafe nint MouseProcPointer => (nint)(delegate* unmanaged[Stdcall]<int, nint, nint, nint>)&MouseProc;

    private unsafe void Run()
    {
        try
        {
            Win32.MSG msg;
            _threadId = Win32.GetCurrentThreadId();
            _module = Win32.GetModuleHandleW(null);
            // Crée la file du fil, pour qu'un PostThreadMessageW venu avant GetMessageW ne se perde pas.
            Win32.PeekMessageW(&msg, 0, 0, 0, Win32.PM_NOREMOVE);
            _keyboardHook = Win32.SetWindowsHookExW(Win32.WH_KEYBOARD_LL, KeyboardProcPointer, _module, 0);
            if (_keyboardHook == 0)
            {
                _startError = new Win32Exception(Marshal.GetLastPInvokeError());
                return;
            }
            UpdateMouseHook();
            // Hors contexte : les événements arrivent dans la file de ce fil, sans DLL injectée.
            delegate* unmanaged[Stdcall]<nint, uint, nint, int, int, uint, uint, void> proc = &WinEventProc;
            _winEventHook = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_FOREGROUND, Win32.EVENT_SYSTEM_FOREGROUND,
                0, proc, 0, 0, Win32.WINEVENT_OUTOFCONTEXT);
            _desktopHook = Win32.SetWinEventHook(Win32.EVENT_SYSTEM_DESKTOPSWITCH, Win32.EVENT_SYSTEM_DESKTOPSWITCH,
                0, proc, 0, 0, Win32.WINEVENT_OUTOFCONTEXT);
            _refreshTimer = Win32.SetTimer(0, 0, RefreshPeriodMs, 0);
            _foregroundTimer = Win32.SetTimer(0, 0, ForegroundCheckMs, 0);
            _ready.Set();
            // Start a renoncé (délai dépassé) : la place n'est plus à ce fil.
            if (Volatile.Read(ref s_current) != this) return;

            // GetMessageW rend 0 sur WM_QUIT et -1 sur erreur : les deux finissent la boucle.
            while (Win32.GetMessageW(&msg, 0, 0, 0) > 0)
            {
                try
                {
                    if (msg.message == WmUpdateMouseHook) UpdateMouseHook();
                    else if (msg.message != Win32.WM_TIMER) continue;
                    else if (msg.wParam == _refreshTimer) RefreshHooks();
                    else if (msg.wParam == _foregroundTimer) CheckForeground();
                }
                catch (Exception ex) { ReportError(ex); }
            }
        }
        catch (Exception ex) when (!_ready.IsSet)
        {
            _startError = ex;
        }
        finally
        {
            Cleanup();
            // Après un échec, Start attend encore : il lit _startError une fois réveillé.
            if (!_ready.IsSet) _ready.Set();
        }
    }
}
