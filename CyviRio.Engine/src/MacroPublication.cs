namespace CyviRio.Engine;

/// <summary>Une action telle qu'elle a eu lieu, horodatée à l'instant de sa sortie.</summary>
public readonly record struct MacroRunEvent(string Output, bool Down, double PlannedMs, double ActualMs);

/// <summary>Une passe de macro, du départ au relâchement de sa dernière touche.</summary>
public sealed class MacroRunInfo
{
    /// <summary>
    /// Empty rather than null when unset, as are Events, so readers need no null checks.
    /// </summary>
    public string MacroId { get; init; } = "";

    public string MacroName { get; init; } = "";

    public long RunId { get; init; }

    public DateTimeOffset StartedAt { get; init; }

    public bool Test { get; init; }

    public bool Interrupted { get; init; }

    public IReadOnlyList<MacroRunEvent> Events { get; init; } = [];

    public long StartTimestamp { get; init; }
}
