using System.Text.Json.Serialization;
using CyviRio.Engine.Input;

namespace CyviRio.Engine.Profiles;

/// <summary>
/// Le modèle de settings.json, clé pour clé (forme de <see cref="SettingsStore.ToJson"/>). Les
/// valeurs initiales sont les défauts de première utilisation.
/// </summary>
internal sealed class SettingsModel
{
    public string Language { get; set; } = "fr";
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public string ToggleHotkey { get; set; } = Hotkey.DefaultText;
    public string Theme { get; set; } = SettingsStore.ThemeDefault;
    public string Accent { get; set; } = "#8B5CF6";
    public string AccentStrong { get; set; } = "#E879F9";
    public string PadStyle { get; set; } = "auto";
    public int Deadzone { get; set; } = 7849;
    public int TriggerThreshold { get; set; } = 30;
    public int PollHz { get; set; } = 1000;
    public bool OnlyInLinkedGame { get; set; }
    public bool FirstRunDone { get; set; }
    public bool AutoUpdate { get; set; } = true;
    public string OverlayHotkey { get; set; } = Hotkey.OverlayDefaultText;
    public string OverlayMode { get; set; } = SettingsStore.OverlayModeDefault;
    public string OverlayStick { get; set; } = SettingsStore.OverlayStickDefault;
    public string OverlaySimpleSticks { get; set; } = SettingsStore.OverlaySimpleSticksDefault;
    public string OverlayStyle { get; set; } = SettingsStore.OverlayStyleDefault;
    /// <summary>Nulle tant qu'un ancien fichier n'a que son coin nommé : Sanitize la déduit alors.</summary>
    public OverlayPositionModel? OverlayPosition { get; set; }
    /// <summary>Clé héritée, lue seulement : jamais réécrite.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? OverlayCorner { get; set; }
    [JsonConverter(typeof(SettingsStore.OverlaySizeJsonConverter))]
    public int OverlaySize { get; set; } = SettingsStore.OverlaySizeDefault;
    public int OverlayOpacity { get; set; } = SettingsStore.OverlayOpacityDefault;
    public double OverlayDeadzone { get; set; } = SettingsStore.OverlayDeadzoneDefault;
    public double OverlayDodgeDeadzone { get; set; } = SettingsStore.OverlayDodgeDeadzoneDefault;
    public bool OverlayAdvanced { get; set; }
    public RlKeysModel RlKeys { get; set; } = new();

    /// <summary>Copie superficielle : Merge et Sanitize remplacent les objets imbriqués.</summary>
    public SettingsModel Clone() => (SettingsModel)MemberwiseClone();
}

/// <summary>Les touches de Rocket League du joueur (défauts du jeu sur PC).</summary>
internal sealed class RlKeysModel
{
    public string Jump { get; set; } = "mouse:Right";
    public string Forward { get; set; } = "key:11";
    public string Back { get; set; } = "key:1f";
    public string RollLeft { get; set; } = "key:10";
    public string RollRight { get; set; } = "key:12";
    public string SteerLeft { get; set; } = "key:1e";
    public string SteerRight { get; set; } = "key:20";

    public RlKeysModel Clone() => (RlKeysModel)MemberwiseClone();
}

/// <summary>Position continue de l'overlay, de 0 à 1 sur chaque axe.</summary>
internal sealed class OverlayPositionModel
{
    public double X { get; set; }
    public double Y { get; set; }
}

/// <summary>Une macro de la bibliothèque : une piste par sortie, des segments en ms.</summary>
internal sealed class MacroModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Color { get; set; } = ProfileSanitizer.DefaultColor;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Folder { get; set; }
    public List<TrackModel> Tracks { get; set; } = [];
}

internal sealed class TrackModel
{
    public string Output { get; set; } = "";
    public List<SegmentModel> Segments { get; set; } = [];
}

/// <summary>Un appui de la piste, de Start à End (ms, fin exclue).</summary>
internal sealed record SegmentModel(int Start, int End);

/// <summary>Une combinaison de la bibliothèque : des touches tenues ensemble.</summary>
internal sealed class ComboModel
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public List<string> Outputs { get; set; } = [];
}

/// <summary>
/// Ce que fait une liaison : none, key/mouse (Output), keys (Outputs, Jump, Combo), macro
/// (MacroId, Trigger, RepeatMs, ReleaseCancels) ou text (Text, Enter). Les champs nuls sont omis.
/// </summary>
internal sealed class ActionModel
{
    public string Kind { get; set; } = "none";
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Output { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<string>? Outputs { get; set; }
    /// <summary>Celle des Outputs pressée 10 ms après les autres (HeldOutputsRuntime).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Jump { get; set; }
    /// <summary>La combinaison de la bibliothèque d'où viennent les Outputs.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Combo { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MacroId { get; set; }
    /// <summary>"once" (défaut), "repeat" ou "toggle" (TriggerMode, casse indifférente).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Trigger { get; set; }
    /// <summary>Période de répétition en ms (0 par défaut : la durée de la macro).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RepeatMs { get; set; }
    /// <summary>Relâcher la touche coupe la macro en cours (faux par défaut).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? ReleaseCancels { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Text { get; set; }
    /// <summary>Entrée après le texte ; faux sauf si vrai.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enter { get; set; }
}

/// <summary>Un profil exporté : le profil avec les macros et combinaisons qu'il lance.</summary>
internal sealed class ExportFileModel
{
    public int FormatVersion { get; set; } = ProfileModel.CurrentFormat;
    public ProfileModel Profile { get; set; } = new();
}
