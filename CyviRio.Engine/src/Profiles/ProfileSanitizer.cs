using System.Security.Cryptography;
using CyviRio.Engine.Input;

namespace CyviRio.Engine.Profiles;

/// <summary>
/// Borne tout profil ou bibliothèque lu d'un fichier ou reçu de l'interface avant usage :
/// identifiants, noms, couleurs, entrées et actions des liaisons, pistes des macros.
/// </summary>
internal static class ProfileSanitizer
{
    public const int MaxName = 64, MaxMacros = 256, MaxCombos = 64, MaxFolders = 32, MaxMs = 600_000;
    public const string DefaultColor = "#8B5CF6";

    /// <summary>Un profil propre, jamais nul ; un id invalide devient "" (le magasin en donne un).</summary>
    public static ProfileModel Sanitize(ProfileModel? model)
    {
        var p = model ?? new ProfileModel();
        var id = p.Id?.Trim() ?? "";
        var (macros, combos, folders) = SanitizeLibrary(p.Macros, p.Combos, p.MacroFolders);
        var games = new List<string>();
        foreach (var g in p.Games ?? [])
        {
            var game = g?.Trim();
            if (!string.IsNullOrEmpty(game) && !games.Contains(game, StringComparer.OrdinalIgnoreCase))
                games.Add(game!);
        }
        var bindings = new List<BindingModel>();
        // Une seule liaison par entrée (et par mode palette) : la première gagne.
        var seen = new HashSet<(int, bool)>();
        foreach (var b in p.Bindings ?? [])
        {
            if (b is null || !InputIds.TryParse(b.Input, out var input) || !InputIds.IsTrigger(input)
                || !seen.Add((input, b.IsPaddle)))
                continue;
            bindings.Add(new BindingModel
            {
                Input = InputIds.Format(input),
                Action = CleanAction(b.Action),
                Paddle = b.IsPaddle ? true : null,
                PassThrough = b.IsPassThrough ? true : null,
                Label = string.IsNullOrWhiteSpace(b.Label) ? null : Cut(b.Label!.Trim()),
            });
        }
        return new ProfileModel
        {
            Id = IsValidId(id) ? id : "",
            Name = CleanName(p.Name, "Profil"),
            IsDefault = p.IsDefault,
            Games = games,
            Bindings = bindings,
            KeysEverywhere = p.KeysEverywhere,
            Macros = macros,
            Combos = combos,
            MacroFolders = folders,
            FormatVersion = p.FormatVersion,
        };
    }

    /// <summary>L'id sert de nom de fichier : lettres, chiffres, « - » et « _ », 64 au plus.</summary>
    public static bool IsValidId(string? id) =>
        !string.IsNullOrEmpty(id) && id!.Length <= MaxName
        && id.All(c => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '-' or '_');

    /// <summary>Un id aléatoire (« p-3f9a0c1d ») ; l'appelant retire en cas de collision.</summary>
    public static string NewId(string prefix)
    {
        var bytes = new byte[4];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return prefix + string.Concat(bytes.Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Nettoie les trois blocs de la bibliothèque : au plus 256 macros, 64 combos et 32 dossiers,
    /// ids uniques (un id absent ou repris en reçoit un neuf), segments bornés à 0..600000 ms.
    /// </summary>
    public static (List<MacroModel> Macros, List<ComboModel> Combos, List<string> Folders) SanitizeLibrary(
        IEnumerable<MacroModel>? macros, IEnumerable<ComboModel>? combos, IEnumerable<string>? folders)
    {
        var cleanFolders = new List<string>();
        foreach (var f in folders ?? [])
            if (CleanFolderName(f) is { } name && cleanFolders.Count < MaxFolders
                && !cleanFolders.Contains(name, StringComparer.OrdinalIgnoreCase))
                cleanFolders.Add(name);

        var ids = new HashSet<string>(StringComparer.Ordinal);
        string IdOf(string? id, string prefix)
        {
            var clean = id?.Trim() ?? "";
            if (clean.Length > 0 && clean.Length <= MaxName && ids.Add(clean)) return clean;
            do clean = NewId(prefix); while (!ids.Add(clean));
            return clean;
        }

        var cleanMacros = new List<MacroModel>();
        foreach (var m in macros ?? [])
        {
            if (m is null || cleanMacros.Count >= MaxMacros) continue;
            var tracks = new List<TrackModel>();
            foreach (var t in m.Tracks ?? [])
            {
                if (t is null || !InputIds.TryParse(t.Output, out var output) || !InputIds.IsOutput(output)) continue;
                var segments = (t.Segments ?? [])
                    .Where(s => s is not null)
                    .Select(s => new SegmentModel(Math.Clamp(s.Start, 0, MaxMs), Math.Clamp(s.End, 0, MaxMs)))
                    .Where(s => s.End > s.Start)
                    .OrderBy(s => s.Start).ToList();
                tracks.Add(new TrackModel { Output = InputIds.Format(output), Segments = segments });
            }
            // Un dossier inconnu est ajouté à la liste tant qu'il reste de la place.
            var folder = CleanFolderName(m.Folder);
            if (folder is not null)
                folder = cleanFolders.Find(x => x.Equals(folder, StringComparison.OrdinalIgnoreCase))
                         ?? (cleanFolders.Count < MaxFolders ? folder : null);
            if (folder is not null && !cleanFolders.Contains(folder)) cleanFolders.Add(folder);
            cleanMacros.Add(new MacroModel
            {
                Id = IdOf(m.Id, "m-"),
                Name = CleanName(m.Name, "Macro"),
                Color = CleanColor(m.Color),
                Folder = folder,
                Tracks = tracks,
            });
        }

        ids.Clear();
        var cleanCombos = new List<ComboModel>();
        foreach (var c in combos ?? [])
        {
            if (c is null || cleanCombos.Count >= MaxCombos) continue;
            cleanCombos.Add(new ComboModel
            {
                Id = IdOf(c.Id, "c-"),
                Name = CleanName(c.Name, "Combo"),
                Outputs = Outputs(c.Outputs),
            });
        }
        return (cleanMacros, cleanCombos, cleanFolders);
    }

    /// <summary>Nom sans caractère de contrôle ni espace en bord, 64 au plus ; fallback si vide.</summary>
    public static string CleanName(string? name, string fallback)
    {
        var clean = Cut(new string((name ?? "").Where(c => !char.IsControl(c)).ToArray()).Trim());
        return clean.Length == 0 ? fallback : clean;
    }

    /// <summary>Nom de dossier nettoyé comme un nom, ou null s'il est vide.</summary>
    public static string? CleanFolderName(string? name)
    {
        var clean = CleanName(name, "");
        return clean.Length == 0 ? null : clean;
    }

    /// <summary>Couleur « #RRGGBB » (« #RGB » accepté et déplié), en majuscules ; sinon le violet d'origine.</summary>
    public static string CleanColor(string? color)
    {
        var hex = color?.Trim() ?? "";
        if (hex.Length == 4 && hex[0] == '#') hex = "#" + string.Concat(hex.Skip(1).Select(c => new string(c, 2)));
        return hex.Length == 7 && hex[0] == '#' && hex.Skip(1).All(Uri.IsHexDigit)
            ? hex.ToUpperInvariant() : DefaultColor;
    }

    /// <summary>L'action ramenée aux seuls champs de son genre ; invalide → « none ».</summary>
    private static ActionModel CleanAction(ActionModel? a)
    {
        var none = new ActionModel { Kind = "none" };
        if (a is null) return none;
        switch (a.Kind?.Trim().ToLowerInvariant())
        {
            case "key" or "mouse":
                if (!InputIds.TryParse(a.Output, out var output) || !InputIds.IsOutput(output)) return none;
                return new ActionModel { Kind = InputIds.IsMouse(output) ? "mouse" : "key", Output = InputIds.Format(output) };
            case "keys":
                var outputs = Outputs(a.Outputs);
                if (outputs.Count == 0) return none;
                var jump = InputIds.TryParse(a.Jump, out var j) ? InputIds.Format(j) : null;
                return new ActionModel
                {
                    Kind = "keys",
                    Outputs = outputs,
                    Jump = jump is not null && outputs.Contains(jump) ? jump : null,
                    Combo = string.IsNullOrWhiteSpace(a.Combo) ? null : a.Combo!.Trim(),
                };
            case "macro":
                if (string.IsNullOrWhiteSpace(a.MacroId)) return none;
                var trigger = a.Trigger?.Trim().ToLowerInvariant();
                return new ActionModel
                {
                    Kind = "macro",
                    MacroId = a.MacroId!.Trim(),
                    Trigger = trigger is "repeat" or "toggle" ? trigger : null,
                    RepeatMs = a.RepeatMs is { } ms ? Math.Clamp(ms, 0, MaxMs) : null,
                    ReleaseCancels = a.ReleaseCancels == true ? true : null,
                };
            case "text":
                return new ActionModel
                {
                    Kind = "text",
                    Text = a.Text ?? "",
                    Enter = a.Enter == true ? true : null,
                };
            default:
                return none;
        }
    }

    /// <summary>Sorties valides (touches, boutons, molette), sans doublon, au format canonique.</summary>
    private static List<string> Outputs(IEnumerable<string>? outputs)
    {
        var list = new List<string>();
        foreach (var o in outputs ?? [])
            if (InputIds.TryParse(o, out var code) && InputIds.IsOutput(code) && !list.Contains(InputIds.Format(code)))
                list.Add(InputIds.Format(code));
        return list;
    }

    private static string Cut(string text) => text.Length > MaxName ? text[..MaxName] : text;
}
