using System.Text.Json;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Profiles;

/// <summary>
/// Où sert une entrée de la bibliothèque : le nombre de liaisons qui la désignent et, par
/// profil, combien s'en servent.
/// </summary>
internal sealed record MacroUsage(
    int Bindings,
    List<(string Id, string Name, int Count)> Profiles);

/// <summary>
/// La bibliothèque des macros et combinaisons : <c>macros.json</c>, partagé entre tous les
/// profils, qui s'y réfèrent.
/// </summary>
internal sealed class MacroLibrary
{
    /// <summary>La version de format écrite dans <c>macros.json</c>.</summary>
    public const int FormatVersion = 1;

    public MacrosFileModel Data { get; private set; } = new();

    /// <summary>Incrémenté à chaque écriture effective sur le disque (<see cref="Save"/>).</summary>
    public int Revision { get; private set; } = 1;

    private readonly string _path;
    /// <summary>
    /// Le contenu tel que lu ou enregistré en dernier (chaîne JSON), pour ne pas réécrire un
    /// fichier inchangé.
    /// </summary>
    private string? _saved;

    public string Path => _path;
    public bool Exists { get; private set; }

    private MacroLibrary(string path) => _path = path;

    /// <summary>Bibliothèque vide, sans lecture du disque.</summary>
    public static MacroLibrary Empty(string path) => new(path);

    /// <summary>
    /// Charge <c>macros.json</c> ; absent → bibliothèque vide, sans rien écrire. Un fichier vide
    /// ou illisible lève.
    /// </summary>
    public static MacroLibrary Load(string path)
    {
        var lib = new MacroLibrary(path);
        // A missing file leaves Exists false, so the first Save writes it.
        if (!File.Exists(path)) return lib;
        var data = JsonSerializer.Deserialize(File.ReadAllText(path), EngineJson.Default.MacrosFileModel)
                   ?? throw new InvalidDataException("macros.json est vide ou illisible.");
        lib.Exists = true;
        // _saved is the loaded data serialised again, not the raw text. Formatting alone never
        // triggers a write, but anything Clean changed is written on the next Save.
        lib._saved = JsonSerializer.Serialize(data, EngineJson.Default.MacrosFileModel);
        lib.Data = Clean(data.Macros, data.Combos, data.MacroFolders);
        return lib;
    }

    /// <summary>
    /// Réenregistre <c>macros.json</c> seulement s'il n'existe pas encore ou si son contenu a
    /// changé ; chaque écriture incrémente <see cref="Revision"/>.
    /// </summary>
    public void Save()
    {
        // Set before serialising so the version is part of the comparison with _saved.
        Data.FormatVersion = FormatVersion;
        var json = JsonSerializer.Serialize(Data, EngineJson.Default.MacrosFileModel);
        // A missing file is written even when the content matches, so Save after loading an absent
        // file creates it.
        if (Exists && json == _saved) return;
        var dir = System.IO.Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        SafeFile.WriteAllText(_path, json);
        _saved = json;
        Exists = true;
        Revision++;
    }

    /// <summary>
    /// Remplace le contenu en mémoire par les blocs donnés, nettoyés ; l'écriture attend
    /// <see cref="Save"/>.
    /// </summary>
    public void Replace(IEnumerable<MacroModel>? macros, IEnumerable<ComboModel>? combos,
        IEnumerable<string>? folders)
    {
        Data = Clean(macros, combos, folders);
    }

    /// <summary>
    /// Nettoie les trois blocs (<c>ProfileSanitizer.SanitizeLibrary</c>) en un modèle de fichier
    /// au format courant.
    /// </summary>
    private static MacrosFileModel Clean(
        IEnumerable<MacroModel>? macros, IEnumerable<ComboModel>? combos, IEnumerable<string>? folders)
    {
        var (m, c, f) = ProfileSanitizer.SanitizeLibrary(macros, combos, folders);
        return new MacrosFileModel
        {
            FormatVersion = FormatVersion,
            Macros = m,
            Combos = c,
            MacroFolders = f,
        };
    }

    /// <summary>
    /// Emplois d'une entrée à supprimer : les liaisons (macro, combo) de chaque profil listé
    /// qui la désignent.
    /// </summary>
    public MacroUsage Usage(string id, IEnumerable<ProfileModel> profiles)
    {
        int bindings = 0;
        var list = new List<(string, string, int)>();
        foreach (var p in profiles)
        {
            // Macro ids are counted only in "macro" actions and combo ids only in "keys" actions.
            // Profiles with no use are left out of the list.
            int count = p.Bindings.Count(b =>
                (b.Action.Kind == "macro" && b.Action.MacroId == id)
                || (b.Action.Kind == "keys" && b.Action.Combo == id));
            if (count > 0) { bindings += count; list.Add((p.Id, p.Name, count)); }
        }
        return new MacroUsage(bindings, list);
    }
}
