using System.Text.Json;

namespace CyviRio.Engine.Profiles;

/// <summary>Ce qui arrive quand une sauvegarde revient dans la bibliothèque.</summary>
internal sealed record MergeReport(
    int Merged,
    int Renamed,
    int Reidentified,
    int Dropped,
    List<string> Messages,
    List<string> MessagesEn);

/// <summary>
/// La fusion d'une sauvegarde dans la bibliothèque : la sauvegarde rend les macros, combos et
/// dossiers qu'elle portait, avec les renommages et les liens rompus que cela impose.
/// </summary>
internal static class LibraryMerge
{
    /// <summary>Le nom que prend, dans la bibliothèque, une macro imposée par une sauvegarde.</summary>
    public static string Renamed(string name, string profileName)
        => ProfileSanitizer.CleanName(name + " (" + profileName + ")", "Macro");

    /// <summary>« Même contenu » : sorties et tracés, à l'exclusion du nom, de la couleur et de l'identifiant.</summary>
    private static string Key(MacroModel m) => JsonSerializer.Serialize((
        from t in m.Tracks
        select new { t.Output, Segments = (from s in t.Segments select new[] { s.Start, s.End }).ToArray() })
        .ToArray());

    /// <summary>Une combinaison n'a pas de contenu propre : les touches qu'elle envoie suffisent.</summary>
    private static string Key(ComboModel c) => string.Join("|", c.Outputs);

    /// <summary>« Même nom » à la casse près, y compris la copie déjà renommée par une fusion.</summary>
    private static bool NameMatches(string existing, string name, string profileName)
    {
        // Also matches the renamed copy a previous merge left, and its numbered variants: "Dash"
        // from profile "Pro" matches "Dash (Pro)" and "Dash (Pro) 2". NumberStyles.None takes
        // digits only, so "Dash (Pro) -2" does not match.
        if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) return true;
        var renamed = Renamed(name, profileName);
        return string.Equals(existing, renamed, StringComparison.OrdinalIgnoreCase)
            || existing.Length > renamed.Length + 1
               && existing.StartsWith(renamed, StringComparison.OrdinalIgnoreCase)
               && existing[renamed.Length] == ' '
               && int.TryParse(existing.AsSpan(renamed.Length + 1), System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out _);
    }

    /// <summary>
    /// Returns wanted if free, otherwise the first free "wanted N" from N = 2. Wanted is cut so the
    /// result stays within 64 characters: a 63-character name keeps 62 characters plus " 2". The
    /// set is not updated here; the caller adds the result.
    /// </summary>
    private static string UniqueName(string wanted, HashSet<string> taken)
    {
        if (!taken.Contains(wanted)) return wanted;
        for (var i = 2; ; i++)
        {
            var suffix = " " + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var candidate = (wanted.Length + suffix.Length > ProfileSanitizer.MaxName
                ? wanted[..(ProfileSanitizer.MaxName - suffix.Length)] : wanted) + suffix;
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private static string FreshId(string prefix, HashSet<string> ids)
    {
        string id;
        // HashSet.Add returns false on a duplicate, so the loop draws until the id is new, and the
        // id is already reserved on return.
        do id = ProfileSanitizer.NewId(prefix);
        while (!ids.Add(id));
        return id;
    }

    /// <summary>
    /// Verse les macros, combos et dossiers de la sauvegarde dans la bibliothèque ;
    /// <paramref name="source"/> en est vidé et ses liaisons suivent les nouveaux identifiants.
    /// </summary>
    public static MergeReport Merge(MacroLibrary lib, ProfileModel source, bool fuseTemplates = false)
    {
        var data = lib.Data;
        int merged = 0, renamed = 0, reidentified = 0, dropped = 0;
        var messages = new List<string>(); var messagesEn = new List<string>();

        // Les dossiers de la sauvegarde sont repris ou créés dans la bibliothèque.
        string? FolderIn(string? name)
        {
            var f = ProfileSanitizer.CleanFolderName(name);
            if (f is null) return null;
            var existing = data.MacroFolders.Find(x => x.Equals(f, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) return existing;
            // At 32 library folders nothing new is created and the caller gets null, so the macro
            // lands outside any folder.
            if (data.MacroFolders.Count >= ProfileSanitizer.MaxFolders) return null;
            data.MacroFolders.Add(f); return f;
        }
        foreach (var f in source.MacroFolders) FolderIn(f);

        var macroIds = new HashSet<string>(data.Macros.Select(m => m.Id), StringComparer.Ordinal);
        var macroNames = new HashSet<string>(data.Macros.Select(m => m.Name), StringComparer.OrdinalIgnoreCase);
        var macroMap = new Dictionary<string, string?>(StringComparer.Ordinal);
        int droppedMacros = 0;

        foreach (var m in source.Macros)
        {
            var key = Key(m);
            // An existing entry is reused only when both content and name match; the same tracks
            // under another name become a new entry.
            var match = data.Macros.Find(e => Key(e) == key && NameMatches(e.Name, m.Name, source.Name));
            if (match is not null) { macroMap[m.Id] = match.Id; merged++; continue; }

            // Une copie du modèle de wall dash se réunit avec celle de la bibliothèque :
            // une seule macro pour deux touches.
            if (fuseTemplates && FuseTemplate(data, m, source.Name, messages, messagesEn) is string fused)
            { macroMap[m.Id] = fused; merged++; continue; }

            // The count includes entries added earlier in this loop, so merging never takes the
            // library past 256 macros. A null in the map marks a dropped macro.
            if (data.Macros.Count >= ProfileSanitizer.MaxMacros)
            {
                macroMap[m.Id] = null; dropped++; droppedMacros++;
                continue;
            }

            var copy = new MacroModel { Id = m.Id, Name = m.Name, Color = m.Color, Folder = FolderIn(m.Folder), Tracks = m.Tracks };
            // The backup's id is kept when free, so its bindings still point at the same macro.
            // Otherwise a fresh id is drawn and the map records the change.
            if (macroIds.Contains(copy.Id)) { copy.Id = FreshId("m-", macroIds); reidentified++; }
            else macroIds.Add(copy.Id);

            if (macroNames.Contains(copy.Name))
            {
                copy.Name = UniqueName(Renamed(m.Name, source.Name), macroNames);
                renamed++;
            }
            macroNames.Add(copy.Name);

            data.Macros.Add(copy);
            macroMap[m.Id] = copy.Id;
        }

        var comboIds = new HashSet<string>(data.Combos.Select(c => c.Id), StringComparer.Ordinal);
        var comboNames = new HashSet<string>(data.Combos.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        var comboMap = new Dictionary<string, string?>(StringComparer.Ordinal);
        int droppedCombos = 0;

        foreach (var c in source.Combos)
        {
            var key = Key(c);
            var match = data.Combos.Find(e => Key(e) == key && NameMatches(e.Name, c.Name, source.Name));
            if (match is not null) { comboMap[c.Id] = match.Id; merged++; continue; }
            // Same rules as for macros, with a limit of 64 and no folders.
            if (data.Combos.Count >= ProfileSanitizer.MaxCombos)
            {
                comboMap[c.Id] = null; dropped++; droppedCombos++;
                continue;
            }
            var copy = new ComboModel { Id = c.Id, Name = c.Name, Outputs = c.Outputs };
            if (comboIds.Contains(copy.Id)) { copy.Id = FreshId("c-", comboIds); reidentified++; }
            else comboIds.Add(copy.Id);
            if (comboNames.Contains(copy.Name))
            {
                copy.Name = UniqueName(Renamed(c.Name, source.Name), comboNames);
                renamed++;
            }
            comboNames.Add(copy.Name);
            data.Combos.Add(copy);
            comboMap[c.Id] = copy.Id;
        }

        // Les liens de la sauvegarde suivent ; sans ressource, la touche retrouve sa situation normale.
        foreach (var b in source.Bindings)
        {
            // Bindings are rewritten only once both maps are complete. A macro binding whose
            // target is missing or dropped becomes "none" and loses its pass-through. A dropped or
            // unknown combo is only cleared, and the keys action stays.
            var act = b.Action;
            if (act.Kind == "macro")
            {
                if (act.MacroId is not null && macroMap.TryGetValue(act.MacroId, out var id) && id is not null) act.MacroId = id;
                else { b.Action = new ActionModel { Kind = "none" }; b.PassThrough = null; }
            }
            else if (act.Kind == "keys" && act.Combo is not null)
            {
                act.Combo = comboMap.TryGetValue(act.Combo, out var id) ? id : null;
            }
        }

        if (droppedMacros > 0)
        {
            messages.Add($"Profil « {source.Name} » : {droppedMacros} macro(s) n'ont pas pu être "
                       + "versées dans la bibliothèque (limite de 256) ; "
                       + "leurs touches sont à « aucune action ». Elles restent dans la sauvegarde.");
            messagesEn.Add($"Profile \"{source.Name}\": {droppedMacros} macro(s) could not be moved to "
                       + "the library (limit of 256); their keys are set to "
                       + "\"no action\". They stay in the backup.");
        }
        if (droppedCombos > 0)
        {
            messages.Add($"Profil « {source.Name} » : {droppedCombos} combo(s) n'ont pas pu être "
                       + "versés dans la bibliothèque (limite de 64). "
                       + "Ils restent dans la sauvegarde.");
            messagesEn.Add($"Profile \"{source.Name}\": {droppedCombos} combo(s) could not be moved to "
                       + "the library (limit of 64). They stay in the backup.");
        }
        // La sauvegarde ne porte plus rien : la bibliothèque fait foi.
        source.Macros = [];
        source.Combos = [];
        source.MacroFolders = [];

        return new MergeReport(merged, renamed, reidentified, dropped, messages, messagesEn);
    }

    /// <summary>
    /// Réunit une copie du modèle de wall dash avec la copie de même nom et mêmes sorties
    /// déjà présente dans la bibliothèque. Rend l'identifiant de la copie gardée, ou null.
    /// </summary>
    private static string? FuseTemplate(MacrosFileModel data, MacroModel m, string profileName,
                                        List<string> messages, List<string> messagesEn)
    {
        // Only a macro whose id is a wall dash template copy qualifies. The library copy must come
        // from the same template and have the same name and outputs.
        var template = DefaultContent.WallDashTemplate(m.Id);
        if (template is null) return null;
        var copy = data.Macros.Find(e =>
            DefaultContent.WallDashTemplate(e.Id) == template
            && string.Equals(e.Name, m.Name, StringComparison.OrdinalIgnoreCase)
            && e.Tracks.Select(t => t.Output).SequenceEqual(m.Tracks.Select(t => t.Output), StringComparer.Ordinal));
        if (copy is null) return null;
        var libVer = DefaultContent.WallDashVersion(copy);
        var incVer = DefaultContent.WallDashVersion(m);
        // When WallDashVersion is negative for both copies, nothing is fused and the macro takes
        // the normal path.
        if (libVer < 0 && incVer < 0) return null;
        if (libVer >= 0 && (incVer < 0 || incVer < libVer)) copy.Tracks = m.Tracks;
        // Built after the tracks may have been replaced, so the message reports the timing that is
        // kept.
        var segs = string.Join(" et ", copy.Tracks[0].Segments.Select(s => s.Start + "-" + s.End));
        messages.Add($"« {copy.Name} » : la copie du profil « {profileName} » réunie avec celle de la "
                   + $"bibliothèque, une seule macro (saut à {segs} ms).");
        messagesEn.Add($"\"{copy.Name}\": the copy from profile \"{profileName}\" was merged with the "
                   + $"library one, a single macro (jump at {string.Join(" and ", copy.Tracks[0].Segments.Select(s => s.Start + "-" + s.End))} ms).");
        return copy.Id;
    }
}
