using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace CyviRio.Engine.Native;

/// <summary>Lookups PID → processus / fenêtres (Win32).</summary>
internal static class ProcessInfo
{
    public static unsafe uint GetWindowProcessId(nint hwnd)
    {
        if (hwnd == 0) return 0;
        uint pid = 0;
        // pid stays 0 if the handle is not a valid window.
        Win32.GetWindowThreadProcessId(hwnd, &pid);
        return pid;
    }

    private const int SystemProcessIdInformation = 88;

    private const uint GwOwner = 4;
    private const int GwlExStyle = -20;
    private const int WsExToolWindow = 0x80;
    private const uint DwmwaCloaked = 14;

    // Nom de l'exécutable d'un PID : d'abord OpenProcess + QueryFullProcessImageNameW,
    // sinon NtQuerySystemInformation (SystemProcessIdInformation).
    public static unsafe string? GetExeName(uint pid)
    {
        if (pid == 0) return null;

        // Both lookups share this buffer: 1024 characters, which is 2048 bytes for the
        // UNICODE_STRING below.
        char* pathBuf = stackalloc char[1024];
        nint h = Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, 0, pid);
        if (h != 0)
        {
            try
            {
                // On input this is the capacity in characters. On output it is the number of
                // characters written, without the terminator.
                uint size = 1024;
                if (Win32.QueryFullProcessImageNameW(h, 0, pathBuf, &size) && size > 0)
                    return FileNameOf(new ReadOnlySpan<char>(pathBuf, (int)size));
            }
            finally { Win32.CloseHandle(h); }
        }

        // This fallback is reached when OpenProcess or the image query fails, and it asks by PID
        // without opening the process.
        SystemProcessIdInfo spi = default;
        spi.ProcessId = (nint)pid;
        spi.ImageName.Length = 0;
        // UNICODE_STRING lengths are counted in bytes, not characters.
        spi.ImageName.MaximumLength = 1024 * sizeof(char);
        spi.ImageName.Buffer = pathBuf;
        uint returned = 0;
        if (Win32.NtQuerySystemInformation(SystemProcessIdInformation, &spi, (uint)sizeof(SystemProcessIdInfo), &returned) == 0
            && spi.ImageName.Length > 0)
        {
            // The length is in bytes, so it is halved to get the character count.
            return FileNameOf(new ReadOnlySpan<char>(pathBuf, spi.ImageName.Length / sizeof(char)));
        }

        return null;
    }

    /// <summary>True si le processus est élevé (admin/SYSTEM), false sinon ; null si illisible.</summary>
    public static unsafe bool? IsElevated(uint pid)
    {
        if (pid == 0) return null;
        // For the current process the pseudo-handle is nonzero, so the zero check below only
        // catches a failed OpenProcess.
        nint h = (int)pid == Environment.ProcessId
            ? Win32.GetCurrentProcess()
            : Win32.OpenProcess(Win32.PROCESS_QUERY_LIMITED_INFORMATION, 0, pid);
        if (h == 0) return null;
        try
        {
            nint token = 0;
            if (!Win32.OpenProcessToken(h, Win32.TOKEN_QUERY, &token) || token == 0)
                return null;

            try
            {
                Win32.TOKEN_ELEVATION te;
                uint got = 0;
                if (!Win32.GetTokenInformation(token, Win32.TokenElevation, &te,
                        (uint)sizeof(Win32.TOKEN_ELEVATION), &got))
                    return null;

                return te.TokenIsElevated != 0;
            }
            finally { Win32.CloseHandle(token); }
        }
        finally
        {
            // Le pseudo-handle du processus courant ne se ferme pas ; sinon, refermer l'ouverture ici.
            if ((int)pid != Environment.ProcessId)
                Win32.CloseHandle(h);
        }
    }

    // Nom de fichier d'un chemin complet.
    private static string? FileNameOf(ReadOnlySpan<char> path)
    {
        int sep = path.LastIndexOfAny('\\', '/');
        var nameSpan = sep >= 0 ? path[(sep + 1)..] : path;
        // A path that ends in a separator yields null rather than an empty name.
        return nameSpan.IsEmpty ? null : nameSpan.ToString();
    }

    /// <summary>Les fenêtres de premier niveau qu'un utilisateur voit, dans l'ordre de Windows.</summary>
    public static unsafe List<nint> VisibleWindows()
    {
        var list = new List<nint>();
        var handle = GCHandle.Alloc(list);
        try { Win32.EnumWindows(&EnumProc, GCHandle.ToIntPtr(handle)); }
        finally { handle.Free(); }
        return list;
    }

    // Rappel d'énumération des fenêtres : garde les fenêtres visibles, sans propriétaire,
    // hors fenêtres outils et non masquées (cloaked), dans la liste passée par GCHandle.
    [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvStdcall) })]
    private static unsafe int EnumProc(nint hwnd, nint lParam)
    {
        // An exception must not escape an UnmanagedCallersOnly method into the native caller,
        // hence the catch-all.
        try
        {
            if (!Win32.IsWindowVisible(hwnd) || Win32.GetWindow(hwnd, GwOwner) != 0) return 1;
            if ((Win32.GetWindowLongW(hwnd, GwlExStyle) & WsExToolWindow) != 0) return 1;
            int cloaked = 0;
            // A failed query (nonzero HRESULT) counts as not cloaked, so the window is kept.
            if (Win32.DwmGetWindowAttribute(hwnd, DwmwaCloaked, &cloaked, sizeof(int)) == 0 && cloaked != 0) return 1;
            if (GCHandle.FromIntPtr(lParam).Target is List<nint> list) list.Add(hwnd);
        }
        catch { }
        // A nonzero return continues enumeration. Rejected windows also return 1, so one rejection
        // never stops the walk.
        return 1;
    }

    /// <summary>
    /// This layout must match the native structure: a pointer-sized PID followed by a
    /// UNICODE_STRING.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SystemProcessIdInfo { public nint ProcessId; public UnicodeString ImageName; }
    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString { public ushort Length; public ushort MaximumLength; public unsafe char* Buffer; }
}
