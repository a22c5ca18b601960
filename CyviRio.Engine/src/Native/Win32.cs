/*
 * Declares the user32, kernel32, advapi32, ntdll, dwmapi and winmm calls behind the input hooks,
 * the hook thread's message loop, window and process queries, timers and injection through
 * SendInput, plus one helper that exempts the calling thread from power throttling. Structures
 * match the Windows layouts exactly, since hook procedures and SendInput read and write them by
 * pointer. Calls declared with SetLastError let the caller fetch the failure code through
 * Marshal.GetLastPInvokeError, as HookThread.Run does when SetWindowsHookExW returns 0.
 */
using System.Runtime.InteropServices;

namespace CyviRio.Engine.Native;

/// <summary>
/// Les appels Win32 du moteur : hooks et messages, processus et fenêtres, minuteries, injection
/// (SendInput). Seules les déclarations ; <see cref="OptOutOfThreadPowerThrottling"/> mis à part.
/// </summary>
internal static unsafe partial class Win32
{
    // ── Constantes ───────────────────────────────────────────────────────────
    public const int HC_ACTION = 0;
    /// <summary>
    /// Low-level hooks are called on the installing thread through its message queue, so that
    /// thread must keep pumping messages, as the GetMessageW loop in HookThread.Run does; thread id
    /// 0 makes them global.
    /// </summary>
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const int ERROR_SUCCESS = 0;

    public const int WM_MOUSEMOVE = 0x200;
    public const int WM_LBUTTONDOWN = 0x201;
    public const int WM_LBUTTONUP = 0x202;
    public const int WM_RBUTTONDOWN = 0x204;
    public const int WM_RBUTTONUP = 0x205;
    public const int WM_MBUTTONDOWN = 0x207;
    public const int WM_MBUTTONUP = 0x208;
    public const int WM_XBUTTONDOWN = 0x20B;
    public const int WM_XBUTTONUP = 0x20C;
    /// <summary>
    /// For the X buttons, which button was pressed sits in the high word of
    /// MSLLHOOKSTRUCT.mouseData; SendInput takes the same values in MOUSEINPUT.mouseData alongside
    /// MOUSEEVENTF_XDOWN or XUP.
    /// </summary>
    public const uint XBUTTON1 = 1;
    public const uint XBUTTON2 = 2;
    /// <summary>
    /// GetMessageW returns 0 for this message, which ends the loop in HookThread.Run.
    /// </summary>
    public const uint WM_QUIT = 0x12;
    /// <summary>
    /// For a timer created without a window, wParam carries the id SetTimer returned; Run tells its
    /// two timers apart this way.
    /// </summary>
    public const uint WM_TIMER = 0x113;
    public const uint PM_NOREMOVE = 0;

    /// <summary>
    /// Passed as both minimum and maximum to SetWinEventHook, so each hook receives exactly one
    /// event kind.
    /// </summary>
    public const uint EVENT_SYSTEM_FOREGROUND = 3;
    public const uint EVENT_SYSTEM_DESKTOPSWITCH = 0x20;
    public const uint WINEVENT_OUTOFCONTEXT = 0;

    public const int THREAD_PRIORITY_BELOW_NORMAL = -1;
    public const int THREAD_PRIORITY_HIGHEST = 2;

    public const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
    public const uint TOKEN_QUERY = 0x0008;
    /// <summary>
    /// This information class fills a TOKEN_ELEVATION; a nonzero TokenIsElevated means the token is
    /// elevated.
    /// </summary>
    public const int TokenElevation = 20;

    public const uint CREATE_WAITABLE_TIMER_HIGH_RESOLUTION = 0x00000002;
    public const uint TIMER_ALL_ACCESS = 0x001F0003;
    public const uint INFINITE = 0xFFFFFFFF;

    public const uint INPUT_MOUSE = 0;
    public const uint INPUT_KEYBOARD = 1;
    /// <summary>
    /// With KEYEVENTF_SCANCODE, SendInput uses wScan and ignores wVk; KEYEVENTF_EXTENDEDKEY adds
    /// the e0 prefix, so "key:e01c" goes out as scan 0x1c with that flag.
    /// </summary>
    public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    /// <summary>
    /// With KEYEVENTF_UNICODE, wScan carries one UTF-16 unit and wVk must be 0.
    /// </summary>
    public const uint KEYEVENTF_UNICODE = 0x0004;
    public const uint KEYEVENTF_SCANCODE = 0x0008;
    public const uint MOUSEEVENTF_LEFTDOWN = 0x0002;
    public const uint MOUSEEVENTF_LEFTUP = 0x0004;
    public const uint MOUSEEVENTF_RIGHTDOWN = 0x0008;
    public const uint MOUSEEVENTF_RIGHTUP = 0x0010;
    public const uint MOUSEEVENTF_MIDDLEDOWN = 0x0020;
    public const uint MOUSEEVENTF_MIDDLEUP = 0x0040;
    public const uint MOUSEEVENTF_XDOWN = 0x0080;
    public const uint MOUSEEVENTF_XUP = 0x0100;
    /// <summary>
    /// Wheel mouseData is signed and counted in WHEEL_DELTA steps: 120 is one notch away from the
    /// user, -120 one notch toward.
    /// </summary>
    public const uint MOUSEEVENTF_WHEEL = 0x0800;
    public const int WHEEL_DELTA = 120;

    // ── Structures ───────────────────────────────────────────────────────────
    [StructLayout(LayoutKind.Sequential)]
    public struct POINT { public int x, y; }

    /// <summary>
    /// In flags, bit 0 marks an extended key and bit 4 (0x10) an injected event.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT { public uint vkCode, scanCode, flags, time; public nuint dwExtraInfo; }

    /// <summary>
    /// mouseData's high word holds the wheel delta or the X button number; flags bit 0 marks
    /// injected input.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSLLHOOKSTRUCT { public POINT pt; public uint mouseData, flags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public nint hwnd; public uint message; public nuint wParam; public nint lParam; public uint time; public POINT pt; public uint lPrivate; }

    [StructLayout(LayoutKind.Sequential)]
    public struct TOKEN_ELEVATION { public uint TokenIsElevated; }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nuint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    public struct HARDWAREINPUT { public uint uMsg; public ushort wParamL, wParamH; }

    /// <summary>Le type, puis l'union alignée sur le pointeur : 40 octets en 64 bits, 28 en 32.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT { public uint type; public INPUTUNION u; }

    [StructLayout(LayoutKind.Explicit)]
    public struct INPUTUNION
    {
        /// <summary>
        /// MOUSEINPUT is the widest member: 20 bytes then an 8-aligned pointer field give 32 bytes
        /// in 64-bit, so INPUT is 4 + 4 padding + 32 = 40; in 32-bit it is 24 + 4 = 28.
        /// </summary>
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] public HARDWAREINPUT hi;
    }

    /// <summary>
    /// Version 1 is the only layout SetThreadInformation accepts for this class.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct THREAD_POWER_THROTTLING_STATE { public uint Version, ControlMask, StateMask; }

    // ── user32 : hooks, messages, clavier ───────────────────────────────────
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookExW(int idHook, nint lpfn, nint hmod, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    /// <summary>
    /// A hook procedure passes input on by returning this call's result; returning nonzero instead
    /// keeps the input from reaching other applications.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// With WINEVENT_OUTOFCONTEXT the module handle is 0; a return of 0 means no hook was
    /// installed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWinEventHook(uint eventMin, uint eventMax, nint hmodWinEventProc,
        delegate* unmanaged[Stdcall]<nint, uint, nint, int, int, uint, uint, void> proc,
        uint idProcess, uint idThread, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(nint hWinEventHook);

    /// <summary>
    /// With hWnd 0 the nIDEvent argument is ignored and the returned value is the new timer's id, 0
    /// on failure; uElapse is in milliseconds.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nuint SetTimer(nint hWnd, nuint nIDEvent, uint uElapse, nint lpTimerFunc);

    [DllImport("user32.dll")]
    public static extern bool KillTimer(nint hWnd, nuint uIDEvent);

    /// <summary>
    /// Returns int rather than bool because -1 reports an error, which a bool would read as true
    /// and keep looping.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern int GetMessageW(MSG* msg, nint hWnd, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    public static extern bool PeekMessageW(MSG* msg, nint hWnd, uint filterMin, uint filterMax, uint remove);

    /// <summary>
    /// Fails when the target thread has no message queue yet.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool PostThreadMessageW(uint idThread, uint msg, nuint wParam, nint lParam);

    /// <summary>
    /// Returns how many inputs were inserted, 0 when blocked, for example by a window of higher
    /// integrity; cbSize must be sizeof(INPUT), 40 in 64-bit.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint cInputs, INPUT* pInputs, int cbSize);

    /// <summary>
    /// The sign bit is set while the key is down, so a negative result means held.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    /// <summary>
    /// lParam packs the scan code in bits 16 to 23 and the extended flag in bit 24: e01c gives
    /// (0x1c &lt;&lt; 16) | (1 &lt;&lt; 24).
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int GetKeyNameTextW(int lParam, char* lpString, int cchSize);

    /// <summary>
    /// With MAPVK_VK_TO_VSC_EX (4), an e0 or e1 prefix lands in the high byte, the format IKeyMap
    /// returns; 0 means no mapping.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint MapVirtualKeyW(uint uCode, uint uMapType);

    /// <summary>
    /// Thread id 0 means the calling thread.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nint GetKeyboardLayout(uint idThread);

    // ── user32 / dwmapi : fenêtres ───────────────────────────────────────────
    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    /// <summary>
    /// Returns the window's thread id and writes its process id through the pointer; 0 when the
    /// window no longer exists.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(nint hWnd, uint* lpdwProcessId);

    /// <summary>
    /// The callback returns nonzero to continue; returning 0 stops the enumeration.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool EnumWindows(delegate* unmanaged[Stdcall]<nint, nint, int> proc, nint lParam);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(nint hWnd);

    [DllImport("user32.dll")]
    public static extern nint GetWindow(nint hWnd, uint cmd);

    [DllImport("user32.dll")]
    public static extern int GetWindowLongW(nint hWnd, int index);

    /// <summary>
    /// Returns an HRESULT, 0 on success; size must match the attribute's data type.
    /// </summary>
    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(nint hWnd, uint attribute, void* value, uint size);

    // ── kernel32 / advapi32 / ntdll : processus, fils, handles ──────────────
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint OpenProcess(uint access, int inherit, uint pid);

    /// <summary>
    /// size is in chars: buffer room on entry, path length without the null on return.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool QueryFullProcessImageNameW(nint hProcess, uint flags, char* buffer, uint* size);

    /// <summary>
    /// A pseudo-handle for the current process; it needs no CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentProcess();

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool OpenProcessToken(nint process, uint access, nint* token);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern bool GetTokenInformation(nint token, int infoClass, void* info, uint length, uint* returned);

    /// <summary>
    /// Returns an NTSTATUS, negative on failure; when the buffer is too small, returned holds the
    /// length needed.
    /// </summary>
    [DllImport("ntdll.dll")]
    public static extern int NtQuerySystemInformation(int infoClass, void* info, uint length, uint* returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(nint handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetEvent(nint hEvent);

    /// <summary>
    /// A pseudo-handle that always means the calling thread, so it only acts on the thread that
    /// obtained it.
    /// </summary>
    [DllImport("kernel32.dll")]
    public static extern nint GetCurrentThread();

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetThreadPriority(nint hThread, int priority);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetThreadInformation(nint hThread, int infoClass, void* info, uint size);

    /// <summary>
    /// A null name gives the executable's own module, passed as hmod when installing the hooks.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GetModuleHandleW(char* moduleName);

    /// <summary>
    /// The ordinal travels in the low word of the name argument; ExactSpelling because
    /// GetProcAddress has no A or W variant.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    public static extern nint GetProcAddress(nint module, nint ordinal);

    // ── kernel32 / winmm : minuteries ────────────────────────────────────────
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint CreateWaitableTimerExW(nint attributes, char* name, uint flags, uint access);

    /// <summary>
    /// A negative dueTime is relative and counted in 100 ns units: -10_000 fires 1 ms later. A
    /// nonzero return means success.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern int SetWaitableTimer(nint timer, long* dueTime, int period, nint routine, nint arg, int resume);

    /// <summary>
    /// Returns WAIT_OBJECT_0 (0) once the handle is signalled; INFINITE waits without a time limit.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint WaitForSingleObject(nint handle, uint milliseconds);

    /// <summary>
    /// Each timeBeginPeriod call must be matched by a timeEndPeriod with the same value.
    /// </summary>
    [DllImport("winmm.dll")]
    public static extern uint timeBeginPeriod(uint milliseconds);

    [DllImport("winmm.dll")]
    public static extern uint timeEndPeriod(uint milliseconds);

    /// <summary>
    /// Soustrait le fil courant au bridage d'énergie (EcoQoS) qui ralentirait la boucle.
    /// Sans effet, erreurs comprises, là où Windows ne connaît pas ce réglage.
    /// </summary>
    public static void OptOutOfThreadPowerThrottling()
    {
        // ThreadPowerThrottling = 3 ; ControlMask = EXECUTION_SPEED et StateMask = 0 : jamais bridé.
        var state = new THREAD_POWER_THROTTLING_STATE { Version = 1, ControlMask = 1, StateMask = 0 };
        // GetCurrentThread's pseudo-handle targets the calling thread, the size is the struct's 12
        // bytes, and the returned bool is ignored, so a refused call changes nothing.
        try { SetThreadInformation(GetCurrentThread(), 3, &state, (uint)sizeof(THREAD_POWER_THROTTLING_STATE)); }
        catch (EntryPointNotFoundException) { }
    }
}
