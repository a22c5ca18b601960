using CyviRio.Engine.Input;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Macros;

/// <summary>
/// Compiles a macro to timestamped events, track by track. Overlapping segments on the same track are
/// merged first, by keeping the union of the segments. Wheel tracks only get an event at each segment
/// start.
/// </summary>
internal static class MacroCompiler
{
    /// <summary>
    /// Tracks whose output does not parse, or is not an output code, get no index, so event track
    /// indices count only the kept tracks.
    /// </summary>
    public static CompiledMacro Compile(MacroModel macro)
    {
        var trackCodes = new List<int>();
        var events = new List<(int Ms, int Down, int Track, int Order)>();
        int order = 0;

        foreach (TrackModel track in macro.Tracks ?? [])
        {
            if (track == null
                || !InputIds.TryParse(track.Output, out int output)
                || !InputIds.IsOutput(output))
            {
                continue;
            }

            int trackIndex = trackCodes.Count;
            trackCodes.Add(output);

            var spans = new List<(int Start, int End)>();
            foreach (SegmentModel segment in track.Segments ?? [])
            {
                if (segment == null)
                {
                    continue;
                }

                // Segments are clamped to 0..600000 ms. Those left empty after clamping are
                // dropped.
                int start = Math.Max(0, segment.Start);
                int end = Math.Min(ProfileSanitizer.MaxMs, segment.End);
                if (end > start)
                {
                    spans.Add((start, end));
                }
            }
            // Sorting by start, then end, is what lets the merge below work in a single pass.
            spans.Sort((x, y) => x.Start != y.Start ? x.Start.CompareTo(y.Start) : x.End.CompareTo(y.End));

            // Wheel tracks emit presses only. Their segments are not merged: each segment start
            // becomes its own event.
            if (InputIds.IsWheel(output))
            {
                foreach ((int start, _) in spans)
                {
                    events.Add((start, 1, trackIndex, order++));
                }

                continue;
            }

            int index = 0;
            while (index < spans.Count)
            {
                int runStart = spans[index].Start;
                int runEnd = spans[index].End;
                index++;
                // The test is strict, so touching spans stay separate. (0,100) and (100,200) give
                // a release and a press at 100, while (0,100) and (50,300) merge into 0..300.
                while (index < spans.Count && spans[index].Start < runEnd)
                {
                    runEnd = Math.Max(runEnd, spans[index].End);
                    index++;
                }

                events.Add((runStart, 1, trackIndex, order++));
                events.Add((runEnd, 0, trackIndex, order++));
            }
        }

        // At the same millisecond, releases sort before presses, so a release followed by a
        // re-press on one track stays in that order.
        events.Sort((a, b) =>
            a.Ms != b.Ms ? a.Ms.CompareTo(b.Ms)
            : a.Down != b.Down ? a.Down.CompareTo(b.Down)
            : a.Track != b.Track ? a.Track.CompareTo(b.Track)
            : a.Order.CompareTo(b.Order));

        var compiledEvents = new CompiledEvent[events.Count];
        for (int i = 0; i < events.Count; i++)
        {
            compiledEvents[i] = new CompiledEvent(events[i].Track, events[i].Down == 1, events[i].Ms);
        }

        // An empty id falls back to "macro", and an empty name falls back to the id.
        string id = string.IsNullOrEmpty(macro.Id) ? "macro" : macro.Id!;
        string name = string.IsNullOrEmpty(macro.Name) ? id : macro.Name!;

        return new CompiledMacro(id, name, [.. trackCodes], compiledEvents);
    }
}

/// <summary>
/// Edge of a track at a millisecond of the timeline: a press when <c>Down</c>, a release otherwise.
/// </summary>
internal readonly record struct CompiledEvent(int Track, bool Down, int Ms);
