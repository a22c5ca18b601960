using System.Diagnostics;
using CyviRio.Engine.Input;

namespace CyviRio.Engine.Macros;

/// <summary>
/// Compiled macro: the output codes of its tracks and its time-ordered edge events, with the instants
/// precomputed in <see cref="Stopwatch"/> ticks.
/// </summary>
internal sealed class CompiledMacro
{
    public CompiledMacro(string id, string name, int[] trackCodes, CompiledEvent[] events)
    {
        Id = id;
        Name = name;
        TrackCodes = trackCodes;

        // Track identifiers are formatted once, at construction.
        TrackIds = new string[trackCodes.Length];
        for (int i = 0; i < trackCodes.Length; i++)
        {
            TrackIds[i] = InputIds.Format(trackCodes[i]);
        }

        Events = events;
        EventTicks = new long[events.Length];
        for (int i = 0; i < events.Length; i++)
        {
            EventTicks[i] = MsToTicks(events[i].Ms);
        }

        // Events are time-sorted, so the last one gives the duration. A wheel-only macro therefore
        // ends at its last press.
        DurationMs = events.Length == 0 ? 0 : events[events.Length - 1].Ms;
        DurationTicks = MsToTicks(DurationMs);
    }

    public string Id { get; }

    public string Name { get; }

    /// <summary>The macro's output codes, at track index.</summary>
    public int[] TrackCodes { get; }

    public string[] TrackIds { get; }

    public CompiledEvent[] Events { get; }

    /// <summary>
    /// The event instants, converted once to ticks.
    /// </summary>
    public long[] EventTicks { get; }

    public int DurationMs { get; }

    public long DurationTicks { get; }

    public bool IsEmpty => Events.Length == 0;

    /// <summary>
    /// Frequency is a long, so the product is computed in 64 bits. Multiplying before dividing
    /// keeps precision: at 10 MHz, 1500 ms gives 15,000,000 ticks.
    /// </summary>
    public static long MsToTicks(int ms) => ms * Stopwatch.Frequency / 1000L;
}
