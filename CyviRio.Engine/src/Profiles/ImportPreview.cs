using System.Text.Json.Nodes;

namespace CyviRio.Engine.Profiles;

/// Builds a JSON object describing what one exported profile would bring in,
/// so import can ask before it writes anything. It only reads the profile,
/// what was neutralised and the conflicts it is handed.
internal static class ImportPreview
{
    /// Keys listed per macro. The rest are only counted, so "17 of 31" still
    /// shows how much was not on screen.
    public const int MaxKeysListed = 64;

    /// First [MaxKeysListed] key positions in time order, and how many more
    /// positions there were beyond those. Ties keep track order.
    internal static (List<string> Keys, int More) PressOrder(MacroModel macro)
    {
        // Each segment is one press of its track's output key, stamped with its start instant and
        // track index.
        var presses = new List<(int At, int Track, string Key)>();

        for (var t = 0; t < macro.Tracks.Count; t++)
        {
            foreach (var segment in macro.Tracks[t].Segments)
            {
                presses.Add((segment.Start, t, macro.Tracks[t].Output));
            }
        }

        // Start time decides the order. Equal starts fall back to track index, so earlier tracks
        // list first.
        presses.Sort((a, b) => a.At != b.At ? a.At.CompareTo(b.At) : a.Track.CompareTo(b.Track));
        // With 100 presses the first 64 are listed and More is 36. With 10, all 10 are listed and
        // More is 0.
        var shown = Math.Min(presses.Count, MaxKeysListed);

        return (presses.Take(shown).Select(p => p.Key).ToList(), presses.Count - shown);
    }

    /// <summary>
    /// Reads p, done and conflicts without changing them. Counts and dangers reflect p as it stands
    /// when this is called.
    /// </summary>
    public static JsonObject ToJson(
        ProfileModel p, ImportGuard.Neutralization done, JsonArray conflicts)
    {
        var macros = new JsonArray();

        foreach (var macro in p.Macros)
        {
            var (keys, more) = PressOrder(macro);

            macros.Add(new JsonObject
            {
                ["name"] = macro.Name,
                ["keys"] = Strings(keys),
                ["more"] = more
            });
        }

        // Type-text bindings, in full, so the importer can read what they
        // would type before accepting them.
        var texts = new JsonArray();

        foreach (var binding in p.Bindings)
        {
            if (binding.Action.Kind == "text")
            {
                // A missing text is written as an empty string, and enter is false unless the
                // action's Enter is true.
                texts.Add(new JsonObject
                {
                    ["input"] = binding.Input,
                    ["label"] = binding.Label,
                    ["text"] = binding.Action.Text ?? "",
                    ["enter"] = binding.Action.Enter == true
                });
            }
        }

        return new JsonObject
        {
            ["name"] = p.Name,
            ["games"] = Strings(p.Games),
            ["bindings"] = p.Bindings.Count,
            ["macros"] = p.Macros.Count,
            ["removedMacros"] = Strings(done.RemovedMacros),
            ["removedBindings"] = done.RemovedBindings,
            ["removedGames"] = Strings(done.RemovedPrograms),
            ["keysEverywhereRemoved"] = done.KeysEverywhereRemoved,
            ["macroDetails"] = macros,
            ["texts"] = texts,
            ["dangers"] = Dangers(p),
            ["conflicts"] = conflicts
        };
    }

    /// Every Windows combo a macro, a binding or a combo in this profile can
    /// press, one entry per source that presses any.
    public static JsonArray Dangers(ProfileModel p)
    {
        var list = new JsonArray();

        foreach (var macro in p.Macros)
        {
            var combos = ImportGuard.ComboDangers(macro);
            // A source with no dangerous combo gets no entry, so an empty array means nothing was
            // found.
            if (combos.Count > 0)
            {
                list.Add(new JsonObject
                {
                    ["kind"] = "macro",
                    ["name"] = macro.Name,
                    ["combos"] = Strings(combos)
                });
            }
        }

        foreach (var binding in p.Bindings)
        {
            var action = binding.Action;

            // Only key and keys actions are checked here. Any other kind, mouse included, adds no
            // entry.
            IEnumerable<string>? pressed = action.Kind switch
            {
                "keys" => action.Outputs,
                "key" => new[] { action.Output! },
                _ => null
            };

            if (pressed != null)
            {
                var combos = ImportGuard.ComboDangers(pressed);
                if (combos.Count > 0)
                {
                    list.Add(new JsonObject
                    {
                        ["kind"] = "binding",
                        ["input"] = binding.Input,
                        ["label"] = binding.Label,
                        ["combos"] = Strings(combos)
                    });
                }
            }
        }

        foreach (var combo in p.Combos)
        {
            var combos = ImportGuard.ComboDangers(combo.Outputs);

            if (combos.Count > 0)
            {
                list.Add(new JsonObject
                {
                    ["kind"] = "combo",
                    ["name"] = combo.Name,
                    ["combos"] = Strings(combos)
                });
            }
        }

        return list;
    }

    /// <summary>
    /// Each value becomes a JSON string node, in input order. The cast lets the array take them as
    /// JsonNode items.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> values)
    {
        return new JsonArray(values.Select(v =>
            (JsonNode?)JsonValue.Create(v)).ToArray());
    }
}
