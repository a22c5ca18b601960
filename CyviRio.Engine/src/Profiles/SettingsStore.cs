using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using CyviRio.Engine.Input;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Profiles;

/// <summary>Stockage de settings.json + fusion atomique des pushes partiels. Sanitiser puissant.</summary>
internal static class SettingsStore
{
    // Défauts / bornes. La source unique reste CyviRio/src/settings/store.ts.
    public static readonly string[] OverlayModes = ["pad", "padSimple", "sticks", "keyboardMouse"];
    /// <summary>
    /// The first entry of each allowed list is what Pick falls back to for an unknown value.
    /// Reordering a list therefore changes its default, for example OverlayModes[0] must stay equal
    /// to OverlayModeDefault.
    /// </summary>
    public static readonly string[] OverlaySticks = ["left", "right"];
    public static readonly string[] OverlaySimpleSticks = ["both", "left"];
    public const string OverlayModeDefault = "pad";
    public const string OverlayCornerDefault = "bottomLeft";
    public const int OverlaySizeDefault = 100;
    public const int OverlaySizeMin = 50, OverlaySizeMax = 300;
    public const int OverlayPadSizeMin = 80, OverlayPadSizeMax = 300;
    public const int OverlayOpacityDefault = 70, OverlayOpacityMin = 10, OverlayOpacityMax = 100;
    /// <summary>Position continue par défaut de l'overlay : coin bas-gauche.</summary>
    public static readonly (double X, double Y) OverlayPositionDefault = (0, 1);
    public const string OverlayStickDefault = "left";
    public const string OverlaySimpleSticksDefault = "both";
    public const string OverlayStyleDefault = "sober";
    public static readonly string[] OverlayStyles = ["sober", "sticker", "neon", "tournament"];
    public static readonly string[] OverlayCorners =
        ["bottomLeft", "bottomRight", "topLeft", "topRight", "center", "topCenter", "middleLeft", "middleRight", "bottomCenter"];
    private const string OverlayModeLeftStickLegacy = "leftStick";
    public const string ThemeDefault = "violet";
    public const string ThemeLavenderLegacy = "lavender";
    public const string ThemeLavenderReplacement = "raspberry";
    public const double OverlayDeadzoneDefault = 0.1;
    public const double OverlayDodgeDeadzoneDefault = 0.50;

    /// <summary>
    /// This order becomes ThemeIds, and its first id is the default Pick returns for an unknown
    /// theme, so "violet" must stay first to match ThemeDefault.
    /// </summary>
    public static readonly (string Id, string Accent, string AccentStrong)[] Themes =
    [
        ("violet", "#8B5CF6", "#E879F9"),
        ("raspberry", "#E0457B", "#FF8FB1"),
        ("coral", "#F2665A", "#FFB36B"),
        ("glacier", "#3D8BFF", "#7DEBFF"),
        ("mint", "#2FC79F", "#C6F74A"),
        ("amber", "#E8A33D", "#FFE05C"),
    ];
    /// <summary>Ordre officiel des thèmes (= THEME_IDS du store) : PLUGIN_PROTOCOL.md + sidebar.</summary>
    public static readonly string[] ThemeIds = Themes.Select(t => t.Id).ToArray();

    /// <summary>
    /// Only called after the OperatingSystem.IsWindows check in ReadWindowsLanguage.
    /// </summary>
    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern ushort GetUserDefaultUILanguage();

    [DllImport("kernel32.dll", ExactSpelling = true)]
    private static extern unsafe int LCIDToLocaleName(uint locale, char* name, int nameLength, uint flags);

    /// <summary>
    /// Lets LCIDToLocaleName return neutral names such as "en" as well as full locales.
    /// </summary>
    private const uint LocaleAllowNeutralNames = 0x08000000;

    // ----- Overlay : conversion héritage → format continu + caps dures -----

    /// <summary>Ancien `overlayCorner` (nommé) → position continue.</summary>
    public static (double X, double Y) PositionOf(string corner)
    {
        var key = Pick(corner, OverlayCorners);
        // An unknown corner becomes "bottomLeft", giving (0, 1). Names without Left or Right map
        // to x = 0.5, and names without top or bottom map to y = 0.5. For example, "center" gives
        // (0.5, 0.5) and "middleRight" gives (1, 0.5).
        var x = key.EndsWith("Left", StringComparison.Ordinal) ? 0.0
            : key.EndsWith("Right", StringComparison.Ordinal) ? 1.0 : 0.5;
        var y = key.StartsWith("top", StringComparison.Ordinal) ? 0.0
            : key.StartsWith("bottom", StringComparison.Ordinal) ? 1.0 : 0.5;
        return (x, y);
    }

    /// <summary>Vrai si `overlayCorner` est un coin nommé connu (insensible à la casse).
    /// Utilisé au merge pour garder l'heuristique héritage (un push ne portant qu'un coin nommé)
    /// sans étendre l'allowlist publique `Pick` à d'anciennes valeurs.</summary>
    public static bool IsKnownCorner(string corner) =>
        OverlayCorners.Any(c => string.Equals(c, corner?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>Ancienne lettre de taille S/M/L/XL/XXL → pourcentage (historique : S=75 M=100 L=135 XL=180 XXL=240).</summary>
    public static int? LegacySize(string? letters) => letters?.Trim().ToLowerInvariant() switch
    {
        "s" => 75,
        "m" => 100,
        "l" => 135,
        "xl" => 180,
        "xxl" => 240,
        _ => null,
    };

    /// <summary>Facette lecture/écriture du désérialiseur de `overlaySize` : accepte l'ancienne
    /// lettre ("S".."XXL") et un nombre hors plage (clampé ensuite), retombe sur 100 sinon.
    /// L'écriture reste un nombre brut, l'enum disparaît.</summary>
    internal sealed class OverlaySizeJsonConverter : JsonConverter<int>
    {
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                {
                    var letters = reader.GetString();
                    // Letters first, then an integer string. For example, "xl" gives 180, "120"
                    // gives 120, and "huge" gives 100. Range limits are applied later by Sanitize.
                    return LegacySize(letters) is { } legacy ? legacy
                        : int.TryParse(letters, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : OverlaySizeDefault;
                }
                case JsonTokenType.Number:
                    if (reader.TryGetInt32(out var number)) return number;
                    // Non-integer numbers are rounded, so 12.6 becomes 13.
                    if (reader.TryGetDouble(out var real) && double.IsFinite(real)) return (int)Math.Round(real);
                    return OverlaySizeDefault;
                default:
                    // A converter must leave the reader on the last token of the value. Skip
                    // consumes a whole object or array, so the surrounding JSON still parses.
                    reader.Skip();
                    return OverlaySizeDefault;
            }
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
            => writer.WriteNumberValue(value);
    }

    /// <summary>Copie de secours à côté de settings.json (Settings/USB : le fichier disparaît).</summary>
    public static string BackupPath(string path) => path + ".bak";

    /// <summary>Code de langue interne (fr/en) d'une langue Windows (« fr-FR », « fr-BE », « en-US », « en »...) :
    /// fr si la langue française l'emporte, en sinon (tout ce qui n'est pas français passe par l'interface anglaise).
    /// Fonction pure, testée.</summary>
    public static string LanguageFor(string? windowsLanguage)
    {
        var tag = windowsLanguage?.Trim() ?? "";
        if (tag.Length == 0) return "fr"; // pas de langue lisible : on garde l'interface d'origine.
        // Accepts "_" as well as "-", so "fr_CA" and "FR-be" give "fr". A private tag such as
        // "x-..." has the primary tag "x" and gives "en".
        var dash = tag.IndexOfAny(['-', '_']);
        var primaryTag = dash < 0 ? tag : tag[..dash];
        return primaryTag.Equals("fr", StringComparison.OrdinalIgnoreCase) ? "fr" : "en";
    }

    /// <summary>Défauts de première utilisation. La langue suit Windows (fr/en) ; le choix explicite
    /// de l'utilisateur prime toujours.</summary>
    public static SettingsModel NewDefaults() => NewDefaults(SystemLanguage);

    /// <summary>Injection de la langue Windows (tests sans lire le poste).</summary>
    internal static SettingsModel NewDefaults(Func<string?> systemLanguage)
    {
        string? windows;
        // A throwing language probe must not block first-run defaults. A null result falls back to
        // "fr".
        try { windows = systemLanguage(); }
        catch (Exception error) { EngineLog.Error("Langue de Windows", error); windows = null; }
        return new SettingsModel { Language = LanguageFor(windows) };
    }

    /// <summary>Ré-initialisation par le client : défauts, mais la langue choisie et l'accuse de
    /// première utilisation gardent leur sens (jamais le « premier lancement » repassé à faux).</summary>
    public static SettingsModel AfterReset(SettingsModel current) =>
        Sanitize(new SettingsModel { Language = current.Language, FirstRunDone = current.FirstRunDone });

    public static SettingsModel Load(string path) => Load(path, SystemLanguage);

    /// <summary>Langue Windows réelle.</summary>
    internal static Func<string?> SystemLanguage { get; set; } = ReadWindowsLanguage;

    /// <summary>Lecture de settings.json qui DISTINGUE l'absent (vrai premier lancement) de l'illisible
    /// (fichier corrompu : l'utilisateur garde ses réglages, sauvegarde de secours tentée).</summary>
    internal static SettingsModel Load(string path, Func<string?> systemLanguage)
    {
        var backup = BackupPath(path);
        switch (TryRead(path, out var settings, out var error))
        {
            case ReadResult.Ok:
                // The backup is created only when absent. Later refreshes happen in Save, before
                // each write.
                if (!File.Exists(backup)) TryCopy(path, backup); // filet dès le premier lancement réussi
                return Sanitize(settings!);
            case ReadResult.Missing:
                // settings.json PERDU (effacé, antivirus, opération en cours) mais la copie de secours
                // est là : l'utilisateur garde ses réglages au lieu d'un retour brutal aux défauts.
                if (TryRead(backup, out var fromBackup, out _) == ReadResult.Ok)
                {
                    EngineLog.Warn("Réglages : settings.json absent, copie de secours reprise");
                    return Sanitize(fromBackup!);
                }
                return NewDefaults(systemLanguage);
            default:
                EngineLog.Error($"Réglages illisibles ({Path.GetFileName(path)})", error);
                // Le fichier illisible est GARDÉ (renommé .illisible-*) et la copie de secours tentée :
                // l'ancien code recopiait l'illisible SUR le bak par-dessus son dernier bon état — seul
                // filet — et l'utilisateur retombait sur des défauts sans trace.
                var aside = SetAside(path);
                var details = aside is null ? "" : $" ; fichier illisible gardé : {Path.GetFileName(aside)}";
                // SetAside runs first so that copying the backup onto path never overwrites the
                // unreadable file. If setting it aside failed, the unreadable file is left where
                // it is and only the in-memory settings come from the backup.
                if (TryRead(backup, out var recovered, out _) == ReadResult.Ok)
                {
                    if (aside is not null) TryCopy(backup, path); // rétablit la copie sur disque, illisible mis de côté
                    EngineLog.Warn($"Réglages repris de la copie de secours {Path.GetFileName(backup)}{details}");
                    return Sanitize(recovered!);
                }
                EngineLog.Warn($"Réglages : pas de copie de secours lisible, valeurs par défaut{details}");
                return NewDefaults(systemLanguage);
        }
    }

    /// <summary>Écriture atomique + secours : copie du fichier lisible AVANT recréation,
    /// ou mise de côté du fichier illisible — jamais d'écrasement d'un
    /// fichier qu'on n'a pas su lire.</summary>
    public static void Save(string path, SettingsModel settings)
    {
        // Created first so that both the read and the write work on a first run.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The existing file is read before anything is written. A readable file is copied to .bak
        // first, so the backup always holds the last good state. An unreadable one must be moved
        // away, or the save is refused. A missing file needs neither.
        switch (TryRead(path, out _, out _))
        {
            case ReadResult.Ok:
                TryCopy(path, BackupPath(path));
                break;
            case ReadResult.Unreadable:
                if (SetAside(path) is null)
                    throw new IOException("settings.json illisible et impossible à mettre de côté : pas écrasé");
                break;
        }
        SafeFile.WriteAllText(path, JsonSerializer.Serialize(settings, EngineJson.Default.SettingsModel));
    }

    private enum ReadResult { Ok, Missing, Unreadable }

    private static ReadResult TryRead(string path, out SettingsModel? settings, out Exception? error)
    {
        settings = null;
        error = null;
        try
        {
            // Any exception, including access errors, is reported as Unreadable, not Missing. A
            // file holding the literal "null" deserializes to null and is also treated as
            // unreadable.
            if (!File.Exists(path)) return ReadResult.Missing;
            settings = JsonSerializer.Deserialize(File.ReadAllText(path), EngineJson.Default.SettingsModel);
            if (settings is null)
            {
                error = new JsonException("contenu « null »");
                return ReadResult.Unreadable;
            }
            return ReadResult.Ok;
        }
        catch (Exception caught)
        {
            error = caught;
            return ReadResult.Unreadable;
        }
    }

    /// <summary>Copie de fichier best-effort (secours, jamais bloquante) : temporaire + déplacement
    /// pour ne jamais exposer un état à moitié copié.</summary>
    private static bool TryCopy(string from, string to)
    {
        try
        {
            // The .tmp file sits next to the destination and both calls overwrite, so a leftover
            // .tmp from an earlier failure does not block the copy. Only IO and access errors are
            // swallowed.
            var temporary = to + ".tmp";
            File.Copy(from, temporary, overwrite: true);
            File.Move(temporary, to, overwrite: true);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            EngineLog.Error($"Réglages : copie de {Path.GetFileName(from)} vers {Path.GetFileName(to)}", error);
            return false;
        }
    }

    /// <summary>Met de côté un settings.json illisible (.illisible-<horodatage>) plutôt que de le
    /// perdre ou de l'écraser. Renommage (fichier entier déplacé) ou, à défaut, copie.</summary>
    private static string? SetAside(string path)
    {
        var directory = Path.GetDirectoryName(path) ?? ".";
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        // Timestamps have a one-second resolution, so repeated failures within the same second get
        // suffixes -2 to -20. After 20 taken names, the method gives up and returns null.
        for (var attempt = 1; attempt <= 20; attempt++)
        {
            var target = Path.Combine(directory,
                Path.GetFileNameWithoutExtension(path) + ".illisible-" + stamp + (attempt > 1 ? "-" + attempt : "") + ".json");
            if (File.Exists(target)) continue;
            try
            {
                File.Move(path, target);
                return target;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Another writer may have claimed the name in the meantime. Otherwise, falling
                // back to a copy keeps a trace of the file even when it cannot be moved.
                if (File.Exists(target)) continue;
                try
                {
                    File.Copy(path, target);
                    return target;
                }
                catch (Exception copyError) when (copyError is IOException or UnauthorizedAccessException)
                {
                    EngineLog.Error("Réglages : impossible de mettre de côté le fichier illisible", copyError);
                    return null;
                }
            }
        }
        return null;
    }

    /// <summary>Sanitiseur PUISSANT : toute entrée est bornée avant usage / écriture.</summary>
    public static SettingsModel Sanitize(SettingsModel s)
    {
        var c = s.Clone();
        // Anything other than "en" becomes "fr", including other languages such as "de".
        // LanguageFor maps those to "en", but that mapping only applies to first-run defaults.
        c.Language = string.Equals(s.Language, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "fr";
        c.ToggleHotkey = Hotkey.TryParse(s.ToggleHotkey, out var hotkey) ? hotkey.ToString() : Hotkey.DefaultText;
        c.Theme = Pick(s.Theme, ThemeIds);
        c.Accent = ProfileSanitizer.CleanColor(s.Accent);
        c.AccentStrong = ProfileSanitizer.CleanColor(s.AccentStrong);
        // A known theme id overrides the cleaned custom accents with that theme's colours. For an
        // unknown id, Theme falls back to the first entry but the cleaned accents are kept.
        foreach (var (id, accent, strong) in Themes)
            if (string.Equals(id, s.Theme?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                c.Accent = accent;
                c.AccentStrong = strong;
            }
        // Must run after the Pick above. Pick has already turned the unknown "lavender" into the
        // first theme, "violet", and this block then redirects it to its replacement id and
        // colours.
        if (string.Equals(s.Theme?.Trim(), ThemeLavenderLegacy, StringComparison.OrdinalIgnoreCase))
        {
            var replacement = Themes.First(t => t.Id == ThemeLavenderReplacement);
            (c.Accent, c.AccentStrong) = (replacement.Accent, replacement.AccentStrong);
            c.Theme = ThemeLavenderReplacement;
        }
        c.PadStyle = CleanPadStyle(s.PadStyle);
        c.Deadzone = Math.Clamp(s.Deadzone, 0, 32767);
        c.TriggerThreshold = Math.Clamp(s.TriggerThreshold, 0, 255);
        // Snaps to the nearest supported rate using the midpoints 375 and 750. For example, 400
        // becomes 500, 800 becomes 1000, and 0 or a negative value becomes 250.
        c.PollHz = s.PollHz <= 375 ? 250 : s.PollHz <= 750 ? 500 : 1000;
        c.RlKeys = SanitizeRlKeys(s.RlKeys);
        SanitizeOverlay(s, c);
        return c;
    }

    /// <summary>Réglages d'overlay : raccourci (jamais vide, jamais le raccourci d'activation),
    /// listes fermées, position continue bornée, succession d'anciennes clés.</summary>
    private static void SanitizeOverlay(SettingsModel s, SettingsModel r)
    {
        var hotkey = Hotkey.TryParse(s.OverlayHotkey, out var overlay) ? overlay.ToString() : Hotkey.OverlayDefaultText;
        // Never lets the overlay key equal the toggle key. The fallback moves to the alternate
        // combination when the toggle already uses the default one.
        if (hotkey == r.ToggleHotkey)
            hotkey = r.ToggleHotkey == Hotkey.OverlayDefaultText ? Hotkey.OverlayFallbackText : Hotkey.OverlayDefaultText;
        r.OverlayHotkey = hotkey;
        r.OverlayMode = Pick(s.OverlayMode, OverlayModes);
        r.OverlayStick = Pick(s.OverlayStick, OverlaySticks);
        r.OverlaySimpleSticks = Pick(s.OverlaySimpleSticks, OverlaySimpleSticks);
        r.OverlayStyle = Pick(s.OverlayStyle, OverlayStyles);
        // Vocabulaire renommé, sans version perdante : l'ancien « leftStick » devient « sticks ».
        if (string.Equals(s.OverlayMode?.Trim(), OverlayModeLeftStickLegacy, StringComparison.OrdinalIgnoreCase))
        {
            r.OverlayMode = "sticks";
            r.OverlayStick = OverlayStickDefault;
        }
        // Position continue ; à défaut, convertie de l'ancien coin nommé.
        if (s.OverlayPosition is { } position && double.IsFinite(position.X) && double.IsFinite(position.Y))
            r.OverlayPosition = new OverlayPositionModel { X = Thousandth(position.X), Y = Thousandth(position.Y) };
        else
        {
            var (px, py) = PositionOf(s.OverlayCorner);
            r.OverlayPosition = new OverlayPositionModel { X = px, Y = py };
        }
        // Cleared once converted to a continuous position, so the named corner is not carried
        // forward. ToJson does not write it either.
        r.OverlayCorner = null;
        r.OverlaySize = Math.Clamp(s.OverlaySize, OverlaySizeMin, OverlaySizeMax);
        r.OverlayOpacity = Math.Clamp(s.OverlayOpacity, OverlayOpacityMin, OverlayOpacityMax);
        r.OverlayDeadzone = Fraction(s.OverlayDeadzone, OverlayDeadzoneDefault);
        r.OverlayDodgeDeadzone = Fraction(s.OverlayDodgeDeadzone, OverlayDodgeDeadzoneDefault);
    }

    private static double Fraction(double value, double fallback)
    {
        if (!double.IsFinite(value)) return fallback;
        // Non-finite values use the fallback. Otherwise the value is clamped to 0..1 and kept to
        // two decimals, so 0.125 becomes 0.13 and -0.2 becomes 0.
        return Math.Round(Math.Clamp(value, 0, 1), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Millièmes, bornes dures : les valeurs ne sont jamais grossières.</summary>
    private static double Thousandth(double value) =>
        Math.Round(Math.Clamp(value, 0, 1), 3, MidpointRounding.AwayFromZero);

    /// <summary>Valeur dans la liste (comparaison insensible à la casse), sinon défaut.</summary>
    private static string Pick(string? value, string[] allowed)
    {
        // Matching trims and ignores case but returns the canonical spelling, so " Neon " is
        // stored as "neon".
        foreach (var candidate in allowed)
            if (string.Equals(candidate, value?.Trim(), StringComparison.OrdinalIgnoreCase))
                return candidate;
        return allowed[0];
    }

    private static bool SameHotkey(string a, string b) =>
        Hotkey.TryParse(a, out var left) && Hotkey.TryParse(b, out var right) && left == right;

    private static RlKeysModel SanitizeRlKeys(RlKeysModel? keys)
    {
        var defaults = new RlKeysModel();
        // A null set gives all defaults. Otherwise each invalid key falls back on its own without
        // affecting the others.
        if (keys is null) return defaults;
        return new RlKeysModel
        {
            Jump = TryCleanRlKey(keys.Jump, out var jump) ? jump : defaults.Jump,
            Forward = TryCleanRlKey(keys.Forward, out var forward) ? forward : defaults.Forward,
            Back = TryCleanRlKey(keys.Back, out var back) ? back : defaults.Back,
            RollLeft = TryCleanRlKey(keys.RollLeft, out var rollLeft) ? rollLeft : defaults.RollLeft,
            RollRight = TryCleanRlKey(keys.RollRight, out var rollRight) ? rollRight : defaults.RollRight,
            SteerLeft = TryCleanRlKey(keys.SteerLeft, out var steerLeft) ? steerLeft : defaults.SteerLeft,
            SteerRight = TryCleanRlKey(keys.SteerRight, out var steerRight) ? steerRight : defaults.SteerRight,
        };
    }

    /// <summary>Borne un identifiant d'entrée Rocket League (touche clavier ou bouton souris, pas de manette).</summary>
    public static bool TryCleanRlKey(string? id, out string clean)
    {
        // On failure, clean is "". On success it is the canonical format, so different spellings
        // of one key are stored identically. Gamepad inputs are rejected.
        clean = "";
        if (InputIds.TryParse(id, out var canonical) && (InputIds.IsKey(canonical) || InputIds.IsMouseButton(canonical)))
        {
            clean = InputIds.Format(canonical);
            return true;
        }
        return false;
    }

    /// <summary>Type de manette attendu : défaut auto si inconnu.</summary>
    public static string CleanPadStyle(string? style) => style?.Trim().ToLowerInvariant() switch
    {
        "xbox" => "xbox",
        "playstation" => "playstation",
        _ => "auto",
    };

    /// <summary>Réglages Rocket League du plugin : ne fusionner QUE les clés présentes et valides,
    /// sur une copie (RlKeysModel.Clone d'abord).</summary>
    private static RlKeysModel MergeRlKeys(RlKeysModel current, JsonObject partial)
    {
        var clone = current.Clone();
        foreach (var (key, value) in partial)
        {
            // Unknown sub-keys are skipped. The first invalid key throws, so a push that mixes
            // valid and invalid keys applies none of them.
            if (key is not ("jump" or "back" or "forward" or "rollLeft" or "rollRight" or "steerLeft" or "steerRight"))
                continue;
            if (!TryCleanRlKey(Json.Str(value), out var id))
                throw new EngineRequestException(
                    $"Touche Rocket League invalide pour « {key} » (touche clavier ou bouton souris attendu).",
                    $"Invalid Rocket League key for \"{key}\" (keyboard key or mouse button expected).");
            // The switch is used only for its assignments. Its default arm is steerRight, which is
            // safe because the check above already filtered the keys.
            var _ = key switch
            {
                "jump" => clone.Jump = id,
                "forward" => clone.Forward = id,
                "back" => clone.Back = id,
                "rollLeft" => clone.RollLeft = id,
                "rollRight" => clone.RollRight = id,
                "steerLeft" => clone.SteerLeft = id,
                _ => clone.SteerRight = id,
            };
        }
        return clone;
    }

    /// <summary>Fusionne un jeu partiel (sparse PluginSettingStore : seules les clés connues).</summary>
    public static SettingsModel Merge(SettingsModel current, JsonObject? partial)
    {
        var c = current.Clone();
        if (partial is null) return c;
        foreach (var (key, node) in partial)
        {
            switch (key)
            {
                // Most values are copied raw. Sanitize at the end bounds them, so nothing out of
                // range leaves Merge.
                case "language": c.Language = Json.Str(node) ?? c.Language; break;
                case "startWithWindows": c.StartWithWindows = Json.Bool(node) ?? c.StartWithWindows; break;
                case "startMinimized": c.StartMinimized = Json.Bool(node) ?? c.StartMinimized; break;
                // Validated strictly here, so a bad shortcut throws instead of being silently
                // replaced by Sanitize's fallback. A null or absent value keeps the current key.
                case "toggleHotkey":
                    var toggleHotkeyText = Json.Str(node);
                    if (toggleHotkeyText is not null && !Hotkey.TryParse(toggleHotkeyText, out _))
                        throw new EngineRequestException("Raccourci invalide.", "Invalid shortcut.");
                    c.ToggleHotkey = toggleHotkeyText ?? c.ToggleHotkey; break; // validé strictement ici (l'UI s'apprête à sauver)
                case "accent": c.Accent = Json.Str(node) ?? c.Accent; break;
                case "accentStrong": c.AccentStrong = Json.Str(node) ?? c.AccentStrong; break;
                // An unrecognised theme name leaves theme and accents unchanged rather than
                // failing.
                case "theme":
                    var theme = Json.Str(node)?.Trim();
                    foreach (var (id, accent, strong) in Themes)
                        if (string.Equals(id, theme, StringComparison.OrdinalIgnoreCase))
                        {
                            c.Theme = id;
                            c.Accent = accent;
                            c.AccentStrong = strong;
                        }
                    break;
                case "padStyle": c.PadStyle = Json.Str(node) ?? c.PadStyle; break;
                case "deadzone": c.Deadzone = Json.Int(node) ?? c.Deadzone; break;
                case "triggerThreshold": c.TriggerThreshold = Json.Int(node) ?? c.TriggerThreshold; break;
                case "pollHz": c.PollHz = Json.Int(node) ?? c.PollHz; break;
                case "onlyInLinkedGame": c.OnlyInLinkedGame = Json.Bool(node) ?? c.OnlyInLinkedGame; break;
                case "firstRunDone": c.FirstRunDone = Json.Bool(node) ?? c.FirstRunDone; break;
                case "autoUpdate": c.AutoUpdate = Json.Bool(node) ?? c.AutoUpdate; break;
                case "overlayHotkey":
                    var overlayHotkeyText = Json.Str(node);
                    if (overlayHotkeyText is not null && !Hotkey.TryParse(overlayHotkeyText, out _))
                        throw new EngineRequestException("Raccourci invalide.", "Invalid shortcut.");
                    c.OverlayHotkey = overlayHotkeyText ?? c.OverlayHotkey; break;
                case "overlayMode": c.OverlayMode = Json.Str(node) ?? c.OverlayMode; break;
                case "overlayStick": c.OverlayStick = Json.Str(node) ?? c.OverlayStick; break;
                case "overlaySimpleSticks": c.OverlaySimpleSticks = Json.Str(node) ?? c.OverlaySimpleSticks; break;
                case "overlayStyle": c.OverlayStyle = Json.Str(node) ?? c.OverlayStyle; break;
                // Only the coordinates present are replaced. For example, {"x":0.3} keeps the
                // current y. A JSON null is ignored, and any other non-object is rejected. Range
                // limits come from Thousandth in Sanitize.
                case "overlayPosition":
                    if (node is JsonObject point)
                    {
                        var position = c.OverlayPosition ?? new OverlayPositionModel
                        {
                            X = OverlayPositionDefault.X,
                            Y = OverlayPositionDefault.Y,
                        };
                        c.OverlayPosition = new OverlayPositionModel
                        {
                            X = Json.Double(point["x"]) ?? position.X,
                            Y = Json.Double(point["y"]) ?? position.Y,
                        };
                    }
                    else if (node is not null)
                        throw new EngineRequestException("Position de l'overlay invalide.", "Invalid overlay position.");
                    break;
                // IsKnownCorner rather than Pick: an unknown corner is ignored here instead of
                // moving the overlay to the default corner. If both overlayPosition and
                // overlayCorner are in one push, the key that comes later in the object wins.
                case "overlayCorner":
                    // Clé héritée : nommée (ancien client) → position continue ; un push ne portant
                    // qu'un coin nommé repositionne l'overlay.
                    if (Json.Str(node) is { } corner && IsKnownCorner(corner))
                    {
                        var (px, py) = PositionOf(corner);
                        c.OverlayPosition = new OverlayPositionModel { X = px, Y = py };
                    }
                    break;
                // A size letter takes priority, so "XL" becomes 180. Otherwise a number is used,
                // or else the current size is kept. Clamping to 50..300 happens in Sanitize.
                case "overlaySize": c.OverlaySize = (node is not null && Json.Str(node) is { } sizeLetters ? LegacySize(sizeLetters) : null) ?? Json.Int(node) ?? c.OverlaySize; break;
                case "overlayOpacity": c.OverlayOpacity = Json.Int(node) ?? c.OverlayOpacity; break;
                case "overlayDeadzone": c.OverlayDeadzone = Json.Double(node) ?? c.OverlayDeadzone; break;
                case "overlayDodgeDeadzone": c.OverlayDodgeDeadzone = Json.Double(node) ?? c.OverlayDodgeDeadzone; break;
                case "overlayAdvanced": c.OverlayAdvanced = Json.Bool(node) ?? c.OverlayAdvanced; break;
                case "rlKeys":
                    if (node is JsonObject rlKeys) c.RlKeys = MergeRlKeys(c.RlKeys ?? new RlKeysModel(), rlKeys);
                    else if (node is not null)
                        throw new EngineRequestException("Touches Rocket League invalides.", "Invalid Rocket League keys.");
                    break;
                // Facettes retirées : clés anciennes ignorées silencieusement, jamais réécrites.
                case "overlayDeadzoneShape":
                case "overlayStickStyle":
                default: break; // clé inconnue (push PARTIEL) : ignorée sans erreur
            }
        }
        // Checked after every key is applied and before Sanitize, so a collision in a push is
        // rejected instead of being silently renamed the way SanitizeOverlay would do. The keys
        // are compared as parsed hotkeys, so two spellings of the same combination still collide.
        // Throwing leaves the caller's current settings untouched because only the clone was
        // changed. If the push carried overlayHotkey, the new overlay key is the one at fault, so
        // the message points to the on/off shortcut.
        if (SameHotkey(c.ToggleHotkey, c.OverlayHotkey))
            throw partial.ContainsKey("overlayHotkey")
                ? new EngineRequestException("Ce raccourci sert déjà à marche/arrêt.", "This shortcut is already used for on/off.")
                : new EngineRequestException("Ce raccourci sert déjà à l'overlay en jeu.", "This shortcut is already used for the in-game overlay.");
        return Sanitize(c);
    }

    // Forme exacte de settings.json (keys attendues par la page).
    public static JsonObject ToJson(SettingsModel s) => new()
    {
        ["language"] = s.Language,
        ["startWithWindows"] = s.StartWithWindows,
        ["startMinimized"] = s.StartMinimized,
        ["toggleHotkey"] = s.ToggleHotkey,
        ["theme"] = s.Theme,
        ["accent"] = s.Accent,
        ["accentStrong"] = s.AccentStrong,
        ["padStyle"] = s.PadStyle,
        ["deadzone"] = s.Deadzone,
        ["triggerThreshold"] = s.TriggerThreshold,
        ["pollHz"] = s.PollHz,
        ["onlyInLinkedGame"] = s.OnlyInLinkedGame,
        ["firstRunDone"] = s.FirstRunDone,
        ["autoUpdate"] = s.AutoUpdate,
        ["overlayHotkey"] = s.OverlayHotkey,
        ["overlayMode"] = s.OverlayMode,
        ["overlayStick"] = s.OverlayStick,
        ["overlaySimpleSticks"] = s.OverlaySimpleSticks,
        ["overlayStyle"] = s.OverlayStyle,
        ["overlayPosition"] = new JsonObject
        {
            ["x"] = s.OverlayPosition?.X ?? OverlayPositionDefault.X,
            ["y"] = s.OverlayPosition?.Y ?? OverlayPositionDefault.Y,
        },
        ["overlaySize"] = s.OverlaySize,
        ["overlayOpacity"] = s.OverlayOpacity,
        ["overlayDeadzone"] = s.OverlayDeadzone,
        ["overlayDodgeDeadzone"] = s.OverlayDodgeDeadzone,
        ["overlayAdvanced"] = s.OverlayAdvanced,
        ["rlKeys"] = new JsonObject
        {
            ["jump"] = s.RlKeys.Jump,
            ["forward"] = s.RlKeys.Forward,
            ["back"] = s.RlKeys.Back,
            ["rollLeft"] = s.RlKeys.RollLeft,
            ["rollRight"] = s.RlKeys.RollRight,
            ["steerLeft"] = s.RlKeys.SteerLeft,
            ["steerRight"] = s.RlKeys.SteerRight,
        },
    };

    /// <summary>GetUserDefaultUILanguage + LCIDToLocaleName : le code de langue RÉEL de Windows
    /// (« fr-FR », « fr-BE », « en-US », « en », « de-DE »...), invariant. Null hors Windows / API
    /// absente : la langue d'origine gagne.</summary>
    internal static unsafe string? ReadWindowsLanguage()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            var lcid = GetUserDefaultUILanguage();
            var buffer = stackalloc char[85]; // LOCALE_NAME_MAX_LENGTH
            var length = LCIDToLocaleName(lcid, buffer, 85, LocaleAllowNeutralNames);
            // The returned length counts the terminating null, and 0 means failure, so only
            // lengths above 1 hold a name.
            if (length > 1) return new string(buffer, 0, length - 1);
            // Conversion impossible : langue principale française → « fr », sinon un code privé
            // « x-<lcid> » (traité comme non français par LanguageFor).
            return (lcid & 0x3FF) == 12 // LANG_FRENCH, sous-langues comprises
                ? "fr"
                : $"x-{lcid.ToString("x4", CultureInfo.InvariantCulture)}";
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
            return null; // exports absents : la langue d'origine gagne
        }
    }
}
