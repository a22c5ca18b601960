using System.ComponentModel;
using System.Diagnostics;

namespace CyviRio.Engine.Native;

/// <summary>
/// Timer attendable haute résolution via CreateWaitableTimerExW + CREATE_WAITABLE_TIMER_HIGH_RESOLUTION ;
/// à défaut, timer ordinaire + timeBeginPeriod(1), relâché au Dispose.
/// </summary>
internal sealed class WaitableTimer : IDisposable
{
    // Conversion ticks Stopwatch → unités de 100 ns.
    private static readonly double HundredNsPerTick = 1e7 / Stopwatch.Frequency;

    private nint _handle;

    public unsafe WaitableTimer()
    {
        _handle = Win32.CreateWaitableTimerExW(0,
            null, Win32.CREATE_WAITABLE_TIMER_HIGH_RESOLUTION,
            Win32.TIMER_ALL_ACCESS);
        // This call fails on Windows versions without the high-resolution flag.
        if (_handle != 0)
        {
            IsHighResolution = true;
            return;
        }

        // Drapeau haute résolution refusé : timer ordinaire et résolution système à 1 ms.
        _handle = Win32.CreateWaitableTimerExW(0, null, 0, Win32.TIMER_ALL_ACCESS);
        if (_handle == 0)
            throw new Win32Exception();

        // Only this path takes the 1 ms period, and Dispose releases it under the same condition.
        TimerResolution.Acquire();
    }

    public nint Handle => _handle;
    public bool IsHighResolution { get; }

    /// <summary>Programme la prochaine echeance a <paramref name="ticks"/> sans attendre (à synchroniser avec <see cref="Win32.WaitForSingleObject"/>).</summary>
    public unsafe void Arm(long ticks)
    {
        // Échéance relative (valeur négative), au moins 100 ns.
        long dueTime = -Math.Max(1, (long)(ticks * HundredNsPerTick));
        // A period of 0 makes the timer one-shot. With Stopwatch.Frequency at 10,000,000, 5000
        // ticks give -5000 (0.5 ms), and 0 ticks give -1.
        Win32.SetWaitableTimer(_handle, &dueTime, 0, 0, 0, 0);
    }

    /// <summary>Arme puis attend la prochaine echeance.</summary>
    public void Sleep(long ticks)
    {
        // A non-positive duration returns at once instead of arming at least 100 ns.
        if (ticks <= 0) return;
        Arm(ticks);
        Win32.WaitForSingleObject(_handle, Win32.INFINITE);
    }

    public void Dispose()
    {
        // The exchange makes Dispose idempotent: a second call sees 0 and neither closes the
        // handle nor releases the period again.
        nint h = Interlocked.Exchange(ref _handle, 0);
        if (h == 0) return;
        Win32.CloseHandle(h);
        if (!IsHighResolution)
            TimerResolution.Release();
    }
}

/// <summary>Période de résolution système timeBeginPeriod(1), partagée et comptée par références.</summary>
internal static class TimerResolution
{
    private static readonly object Gate = new();
    private static int _count;

    public static void Acquire()
    {
        lock (Gate)
        {
            // Only the first holder raises the system resolution.
            if (_count++ == 0) Win32.timeBeginPeriod(1);
        }
    }

    public static void Release()
    {
        lock (Gate)
        {
            // The guard at 0 keeps an extra Release from unbalancing the count or calling
            // timeEndPeriod without a matching begin.
            if (_count > 0 && --_count == 0) Win32.timeEndPeriod(1);
        }
    }
}
