using System.Text.Json.Serialization;

namespace CyviRio.Engine.Profiles;

/// <summary>
/// Le profil en mémoire : ses jeux, ses liaisons et, pour une sauvegarde pas encore versée
/// dans la bibliothèque, les macros, dossiers et combos qu'elle porte
/// (voir <see cref="LibraryMerge"/>).
/// </summary>
internal sealed class ProfileModel
{
    /// <summary>
    /// The FormatVersion property below defaults to 1, not to this value.
    /// </summary>
    public const int CurrentFormat = 3;

    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    public List<string> Games { get; set; } = [];
    public List<BindingModel> Bindings { get; set; } = [];
    public bool KeysEverywhere { get; set; }
    /// <summary>
    /// Filled only for a backup not yet merged; LibraryMerge empties these three lists.
    /// </summary>
    public List<MacroModel> Macros { get; set; } = [];
    public List<string> MacroFolders { get; set; } = [];
    public List<ComboModel> Combos { get; set; } = [];

    public int FormatVersion { get; set; } = 1;
}

/// <summary>Le profil tel qu'enregistré dans <c>profiles.json</c>.</summary>
internal sealed class ProfileFileModel
{
    /// <summary>
    /// Carries no macros, combos or folders: bindings refer to them by id, and their content lives
    /// in macros.json.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsDefault { get; set; }
    /// <summary>cf. ProfileModel.KeysEverywhere</summary>
    public bool KeysEverywhere { get; set; }
    public List<string> Games { get; set; } = [];
    public List<BindingModel> Bindings { get; set; } = [];
    public int FormatVersion { get; set; } = ProfileModel.CurrentFormat;
}

/// <summary>Le modèle de <c>macros.json</c>.</summary>
internal sealed class MacrosFileModel
{
    public int FormatVersion { get; set; } = MacroLibrary.FormatVersion;
    public List<MacroModel> Macros { get; set; } = [];
    public List<ComboModel> Combos { get; set; } = [];
    public List<string> MacroFolders { get; set; } = [];
}

/// <summary>
/// Une liaison du profil : une entrée et l'action qu'elle déclenche.
/// </summary>
internal sealed class BindingModel
{
    public string Input { get; set; } = "";
    public ActionModel Action { get; set; } = new();
    /// <summary>
    /// Null leaves the field out of the JSON; IsPaddle reads null as false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Paddle { get; set; }
    /// <summary>Laisse passer la touche physique en plus de l'action.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? PassThrough { get; set; }
    /// <summary>Le nom affiché de la touche ; absent quand il est nul.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Label { get; set; }

    /// <summary>
    /// Computed from the nullable field and kept out of the JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsPaddle => Paddle == true;

    [JsonIgnore]
    public bool IsPassThrough => PassThrough == true;
}
