using System.Globalization;
using System.Text.Json;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Profiles;

internal sealed class ProfileStore
{
    private const string BackupPrefix = "sauvegarde-bibliotheque-";

    private readonly string _dir;
    private readonly string _dataDir;
    private readonly string _libraryPath;
    private MacroLibrary _library;
    private readonly Dictionary<string, ProfileModel> _profiles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _revisions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _unconverted = new(StringComparer.Ordinal);

    public List<string> ConversionMessages { get; } = new();
    public List<string> ConversionMessagesEn { get; } = new();
    public List<string> LoadErrors { get; } = new();

    public ProfileStore(string directory)
    {
        _dir = directory;
        // Data lives in the parent of the profile directory. macros.json and the backup folders
        // sit beside the profiles, never inside, so the "*.json" scan does not pick them up as
        // profiles.
        _dataDir = Path.GetDirectoryName(Path.GetFullPath(directory)) ?? directory;
        _libraryPath = Path.Combine(_dataDir, "macros.json");
        _library = MacroLibrary.Empty(_libraryPath);
    }

    /// La réserve de macros et de combinaisons, commune à tous les profils.
    public MacroLibrary Library => _library;

    /// Le rapport de la conversion exécutée au chargement, quand il y en a une.
    public ConversionReport? LastConversion { get; private set; }

    /// Des profils chargés n'ont pas encore été réécrits dans le format récent.
    public bool ConversionPending => _unconverted.Count > 0;

    public string DirectoryPath => _dir;
    public bool CreatedDefaults { get; private set; }

    public int Count => _profiles.Count;

    public List<ProfileModel> All()
    {
        var list = new List<ProfileModel>(_profiles.Values);
        // Default en premier, puis ordre alphabétique.
        list.Sort((a, b) =>
        {
            if (a.IsDefault != b.IsDefault) return a.IsDefault ? -1 : 1;
            int c = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.CompareOrdinal(a.Id, b.Id);
        });
        return list;
    }

    public ProfileModel? Get(string id) =>
        id != null && _profiles.TryGetValue(id, out var p) ? p : null;

    public bool Contains(string id) => _profiles.ContainsKey(id);

    /// <summary>
    /// Adds the profile's own counter to the library's, so any change to the shared library raises
    /// every profile's value. Example: profile 3 with library 5 gives 8, and a library save that
    /// moves it to 6 gives 9.
    /// </summary>
    public int Revision(string id) =>
        (_revisions.TryGetValue(id, out var r) ? r : 0) + _library.Revision;

    public ProfileModel Default
    {
        get
        {
            foreach (var p in _profiles.Values) if (p.IsDefault) return p;
            // Requires at least one profile, since All()[0] throws on an empty store. Load and
            // Delete keep at least one.
            return All()[0];
        }
    }

    /// Profil dont un des exécutables correspond au jeu.
    public ProfileModel? FindByGame(string exe)
    {
        if (string.IsNullOrEmpty(exe)) return null;
        // Searched in All() order, so when two profiles list the same executable the default wins,
        // then the first by name.
        foreach (var p in All())
        foreach (var g in p.Games)
            if (string.Equals(g, exe, StringComparison.OrdinalIgnoreCase)) return p;
        return null;
    }

    public void Load(RlKeysModel? rlKeys = null)
    {
        _profiles.Clear();
        _revisions.Clear();
        _unconverted.Clear();
        LoadErrors.Clear();
        ConversionMessages.Clear();
        ConversionMessagesEn.Clear();
        LastConversion = null;
        CreatedDefaults = false;
        Directory.CreateDirectory(_dir);
        _library = MacroLibrary.Load(_libraryPath);

        string[] files = Directory.GetFiles(_dir, "*.json");
        // A stable order decides which file keeps an id when two files claim the same one.
        Array.Sort(files, StringComparer.OrdinalIgnoreCase);

        var pending = new List<(ProfileModel Profile, string File, string FileKey)>();
        foreach (var file in files)
        {
            try
            {
                var model = JsonSerializer.Deserialize(File.ReadAllText(file), EngineJson.Default.ProfileModel);
                int formatVersion = model?.FormatVersion ?? 1;
                var p = ProfileSanitizer.Sanitize(model);
                string fileKey = Path.GetFileNameWithoutExtension(file);
                bool idChanged = false;
                if (p.Id.Length == 0)
                {
                    // id absent (fichier jamais réécrit) : il prend le nom de fichier.
                    p.Id = ProfileSanitizer.IsValidId(fileKey) ? fileKey : NewProfileId();
                    idChanged = true;
                }
                // The id check is ordinal, but file names are compared ignoring case. A profile
                // whose id maps onto another existing file gets a fresh id, so no file is
                // overwritten.
                if (_profiles.ContainsKey(p.Id) ||
                    (!string.Equals(fileKey, p.Id, StringComparison.OrdinalIgnoreCase) &&
                     File.Exists(PathOf(p.Id))))
                {
                    // Doublon d'id, ou nom de fichier déjà pris sur casse : on en donne un neuf.
                    p.Id = NewProfileId();
                    idChanged = true;
                }
                _profiles[p.Id] = p;
                _revisions[p.Id] = 1;
                // A missing or null model counts as format 1. A format-3 file that still carries
                // macros, combos or folders is also sent through conversion so it gets rewritten
                // without them.
                if (formatVersion < ProfileModel.CurrentFormat ||
                    p.Macros.Count + p.Combos.Count + p.MacroFolders.Count > 0)
                {
                    // A convertir, ou encore à nettoyer : le fichier sera réécrit sans
                    // ses macros, au point de conversion du chargement.
                    pending.Add((p, file, fileKey));
                }
                else if (idChanged || !string.Equals(fileKey, p.Id, StringComparison.Ordinal))
                {
                    // Déjà converti : plus besoin de macros.json ni de sauvegarde.
                    WriteFile(p);
                    // The old file is deleted only when its name differs from the id beyond letter
                    // case. On a case-insensitive file system a case-only difference is the same
                    // file as Id.json, so deleting it would remove the copy just written.
                    if (!string.Equals(fileKey, p.Id, StringComparison.OrdinalIgnoreCase))
                        File.Delete(file); // remplacé par Id.json
                }
            }
            catch (Exception ex)
            {
                // Fichier illisible : on signale, on remplacera par des défauts.
                LoadErrors.Add(Path.GetFileName(file));
                EngineLog.Error("Profil illisible ignoré : " + Path.GetFileName(file), ex);
            }
        }

        if (pending.Count > 0)
            Convert(pending);

        // Les modèles wall dash arrière n'ont plus leur place comme modèles :
        // un profil qui en utilise garde sa macro (il est sauvegardé dès ici).
        RemoveRetiredTemplates();

        if (_profiles.Count == 0)
        {
            // Only a profile directory with no *.json at all counts as a first run. Unreadable
            // files never cause the starter profiles to be recreated.
            if (files.Length == 0)
            {
                // Premier démarrage : deux profils modèles, auto-activés par leur jeu.
                CreatedDefaults = true;
                Save(DefaultContent.CreateDefaultProfile());
                var rl = DefaultContent.CreateRocketLeagueProfile(rlKeys);
                // The Rocket League profile's macros are merged and macros.json is saved before
                // the profile itself. Save keeps only the light fields, so the macros would
                // otherwise be lost.
                LibraryMerge.Merge(_library, rl, false);
                _library.Save();
                Save(rl);
            }
            else
            {
                // Rien d'exploitable mais des fichiers : tout est en erreur.
                // On ne bloque pas l'utilisateur (App signale) - on crée un défaut.
                var d = DefaultContent.CreateDefaultProfile();
                // A fresh id keeps the new default from overwriting an unreadable file that
                // already has that name.
                if (_profiles.ContainsKey(d.Id) || File.Exists(PathOf(d.Id))) d.Id = NewProfileId();
                Save(d);
            }
        }

        EnsureSingleDefault();
    }

    /// <summary>
    /// Convertit les profils d'une ancienne version : copie de sauvegarde d'abord,
    /// fusion des macros et combinaisons dans la bibliothèque, puis réécriture
    /// des profils allégés (binding, keysEverywhere et jeux seulement).
    /// </summary>
    private void Convert(List<(ProfileModel Profile, string File, string FileKey)> pending)
    {
        // Default d'abord, puis ordre alphabétique.
        pending.Sort((x, y) =>
        {
            if (x.Profile.IsDefault != y.Profile.IsDefault)
                return x.Profile.IsDefault ? -1 : 1;
            int c = string.Compare(x.Profile.Name, y.Profile.Name, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.CompareOrdinal(x.Profile.Id, y.Profile.Id);
        });

        // La copie de sauvegarde se fait avant toute écriture : si elle échoue,
        // les profils repassent en erreur sans rien perdre.
        string? backup = null;
        // Only one backup is ever taken. Once any folder with this prefix exists, later
        // conversions run without a new copy and report a null backup.
        if (Directory.GetDirectories(_dataDir, BackupPrefix + "*").Length == 0)
        {
            try
            {
                // The invariant culture keeps the folder name in the same digits and format on
                // every locale.
                backup = Path.Combine(_dataDir, BackupPrefix + DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(backup);
                foreach (var f in Directory.GetFiles(_dir, "*.json"))
                    File.Copy(f, Path.Combine(backup, Path.GetFileName(f)), overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                EngineLog.Error("Conversion des macros : copie de sauvegarde impossible", ex);
                // When the backup fails, pending profiles leave memory and count as load errors
                // while their files stay untouched. If none remain, Load still creates a default
                // beside them.
                foreach (var (p, file, _) in pending)
                {
                    _profiles.Remove(p.Id);
                    _revisions.Remove(p.Id);
                    LoadErrors.Add(Path.GetFileName(file));
                }
                ConversionMessages.Add("Conversion des macros repoussée : la copie de sauvegarde des profils a échoué.");
                ConversionMessagesEn.Add("Macro conversion postponed: the profile backup copy failed.");
                return;
            }
        }

        int macrosBefore = pending.Sum(x => x.Profile.Macros.Count);
        int combosBefore = pending.Sum(x => x.Profile.Combos.Count);
        int merged = 0, renamed = 0, reidentified = 0, dropped = 0;
        foreach (var (p, _, _) in pending)
        {
            var r = LibraryMerge.Merge(_library, p, true);
            merged += r.Merged; renamed += r.Renamed; reidentified += r.Reidentified; dropped += r.Dropped;
            ConversionMessages.AddRange(r.Messages);
            ConversionMessagesEn.AddRange(r.MessagesEn);
            _unconverted.Add(p.Id);
        }
        LastConversion = new ConversionReport(
            pending.Count, macrosBefore, combosBefore, _library.Data.Macros.Count,
            _library.Data.Combos.Count, merged, renamed, reidentified, dropped, backup);
        EngineLog.Info($"Conversion des macros : {pending.Count} profil(s), {macrosBefore} macro(s) avant, {_library.Data.Macros.Count} après " +
            $"({merged} fusion(s), {renamed} renommage(s), {reidentified} nouvel(s) id, {dropped} non versée(s))");
        // The library is written before any profile is rewritten without its macros. If
        // macros.json cannot be written, every profile file keeps its macros and the conversion
        // runs again on the next load.
        FlushUnconverted();
        foreach (var (p, file, fileKey) in pending)
        {
            // An old file is deleted only for a profile that was actually rewritten. A profile
            // still in _unconverted keeps its original file and stays pending.
            if (!_unconverted.Contains(p.Id) &&
                !string.Equals(fileKey, p.Id, StringComparison.OrdinalIgnoreCase) && File.Exists(file))
                File.Delete(file); // remplacé par Id.json
        }
    }

    /// <summary>
    /// Écrit macros.json puis réécrit un à un les profils convertis en attente.
    /// Si macros.json ne peut être écrit, le passage s'arrête ; un profil non
    /// réécrit reste en attente et sera repris au prochain lancement.
    /// </summary>
    private void FlushUnconverted()
    {
        if (_unconverted.Count == 0) return;
        try
        {
            _library.Save();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Les profils gardent macros et combinaisons le temps que macros.json
            // soit écrit - rien n'est perdu, ce passage reprendra au lancement.
            EngineLog.Error("Conversion des macros : macros.json non écrit", ex);
            AddPendingMessage();
            return;
        }
        // The set is copied because ids are removed from it during the loop. A profile that fails
        // to be written stays pending.
        foreach (string id in _unconverted.ToList())
        {
            try
            {
                WriteFile(_profiles[id]);
                Bump(id);
                _unconverted.Remove(id);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                EngineLog.Error("Conversion des macros : profil " + id + " non réécrit", ex);
            }
        }
        if (_unconverted.Count > 0) AddPendingMessage();
    }

    private void AddPendingMessage()
    {
        ConversionMessages.Add("Conversion des macros incomplète : un profil n'a pas pu être réécrit. Rien n'est perdu, elle reprendra au prochain démarrage.");
        ConversionMessagesEn.Add("Macro conversion incomplete: a profile could not be rewritten. Nothing is lost; it will resume at the next start.");
    }

    /// <summary>
    /// Retire de la bibliothèque les modèles wall dash arrière devenus sans
    /// objet, en gardant ceux que des profils utilisent encore - ces profils-là
    /// gardent leur macro. Une copie du fichier est prise avant.
    /// </summary>
    private void RemoveRetiredTemplates()
    {
        var bound = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in _profiles.Values)
            foreach (var b in p.Bindings)
                if (b.Action.Kind == "macro" && b.Action.MacroId != null)
                    bound.Add(b.Action.MacroId);
        // A retired template stays while any profile binding still launches it.
        var retired = _library.Data.Macros.FindAll(
            m => DefaultContent.IsRetiredTemplate(m.Id) && !bound.Contains(m.Id));
        if (retired.Count == 0) return;
        try
        {
            // Saving first makes sure macros.json exists and matches memory before it is copied.
            // The templates are removed only after the copy succeeds.
            _library.Save();
            var backup = Path.Combine(_dataDir, "sauvegarde-modeles-" +
                DateTime.Now.ToString("yyyy-MM-dd-HHmmss", CultureInfo.InvariantCulture));
            Directory.CreateDirectory(backup);
            File.Copy(_libraryPath, Path.Combine(backup, "macros.json"), overwrite: true);
            _library.Data.Macros.RemoveAll(retired.Contains);
            _library.Save();
            EngineLog.Info("Bibliothèque : modèles wall dash arrière sans liaison retirés (" +
                           string.Join(", ", retired.Select(m => m.Id)) + ") ; ancien fichier dans " + backup);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // La copie de sauvegarde a échoué : les modèles restent, on réessaiera
            // au prochain chargement.
            EngineLog.Warn("Modèles wall dash arrière gardés : copie de sauvegarde impossible (" + ex.Message + ")");
        }
    }

    /// <summary>Enregistre un profil allégé (binding, keysEverywhere, jeux).</summary>
    public void Save(ProfileModel profile)
    {
        if (!ProfileSanitizer.IsValidId(profile.Id)) profile.Id = NewProfileId();
        profile.FormatVersion = ProfileModel.CurrentFormat;
        // Any conversion still pending is finished first, so the library is on disk before this
        // profile or any other is written without its macros. While macros.json cannot be written,
        // a pending profile that this save would rewrite (itself, or the default it replaces)
        // keeps its file, and the library's error is raised.
        FlushUnconverted();
        if (_profiles.Values.Any(o => _unconverted.Contains(o.Id) && (o.Id == profile.Id || profile.IsDefault && o.IsDefault)))
            _library.Save();
        // Only the light fields are kept. Games and Bindings are the caller's lists, assigned by
        // reference, so the stored profile and the caller share them.
        var p = new ProfileModel
        {
            Id = profile.Id, Name = profile.Name, Games = profile.Games,
            IsDefault = profile.IsDefault, Bindings = profile.Bindings,
            KeysEverywhere = profile.KeysEverywhere, FormatVersion = ProfileModel.CurrentFormat
        };
        if (p.IsDefault)
        {
            foreach (var other in _profiles.Values)
                if (other.IsDefault && other.Id != p.Id)
                {
                    other.IsDefault = false;     // un seul Default
                    WriteFile(other);
                    Bump(other.Id);
                }
        }
        _profiles[p.Id] = p;
        WriteFile(p);
        _unconverted.Remove(p.Id); // réécrit au format récent
        Bump(p.Id);
        EnsureSingleDefault();
    }

    /// <summary>
    /// Enregistre un profil assemblé : la part globale (macros, combos,
    /// dossiers) va dans la bibliothèque, le reste dans le fichier profil.
    /// Les liaisons composites sont nettoyées partout des ids disparus.
    /// </summary>
    public void SaveAssembled(ProfileModel full)
    {
        _library.Replace(full.Macros, full.Combos, full.MacroFolders);
        _library.Save();
        // Bindings are cleaned against the library just saved before Save writes the profile, so
        // its file never points at an id that was just removed.
        DropDanglingLinks(full.Bindings);
        Save(full);
        foreach (var other in _profiles.Values.ToList())
            if (other.Id != full.Id && DropDanglingLinks(other.Bindings))
            {
                WriteFile(other);
                Bump(other.Id);
            }
    }

    /// <summary>Retire les liaisons pointant une macro ou une combinaison disparue.</summary>
    private bool DropDanglingLinks(List<BindingModel> bindings)
    {
        var macroIds = new HashSet<string>(
            _library.Data.Macros.Select(m => m.Id), StringComparer.Ordinal);
        var comboIds = new HashSet<string>(
            _library.Data.Combos.Select(c => c.Id), StringComparer.Ordinal);
        bool changed = false;
        foreach (var b in bindings)
        {
            // A macro binding whose id is not in the library becomes "none" and loses its
            // PassThrough. A keys binding keeps its keys and loses only the combo link.
            if (b.Action.Kind == "macro" && !macroIds.Contains(b.Action.MacroId ?? ""))
            {
                b.Action = new ActionModel { Kind = "none" };
                b.PassThrough = null;
                changed = true;
                continue;
            }
            if (b.Action.Kind == "keys" && b.Action.Combo != null
                && !comboIds.Contains(b.Action.Combo))
            {
                b.Action.Combo = null;
                changed = true;
            }
        }
        return changed;
    }

    /// <summary>
    /// Profil avec sa part globale : copie de la bibliothèque pour l'édition.
    /// Avec onlyUsed, la copie est limitée aux macros et combinaisons que
    /// ses liaisons lancent.
    /// </summary>
    public ProfileModel Assemble(ProfileModel p, bool onlyUsed = false)
    {
        var full = new ProfileModel
        {
            Id = p.Id, Name = p.Name, Games = p.Games, IsDefault = p.IsDefault,
            Bindings = p.Bindings, KeysEverywhere = p.KeysEverywhere,
            FormatVersion = p.FormatVersion
        };
        var lib = _library.Data;
        if (!onlyUsed)
        {
            // New lists, so editing the copy does not change the library's lists. The macro and
            // combo objects inside are still shared with the library.
            full.Macros = new List<MacroModel>(lib.Macros);
            full.Combos = new List<ComboModel>(lib.Combos);
            full.MacroFolders = new List<string>(lib.MacroFolders);
            return full;
        }
        var macroIds = new HashSet<string>(StringComparer.Ordinal);
        var comboIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in p.Bindings)
        {
            if (b.Action.Kind == "macro" && b.Action.MacroId != null)
                macroIds.Add(b.Action.MacroId);
            else if (b.Action.Kind == "keys" && b.Action.Combo != null)
                comboIds.Add(b.Action.Combo);
        }
        // Only macros and combos bound directly are kept. Folders are always copied in full.
        full.Macros = lib.Macros.FindAll(m => macroIds.Contains(m.Id));
        full.Combos = lib.Combos.FindAll(c => comboIds.Contains(c.Id));
        full.MacroFolders = new List<string>(lib.MacroFolders);
        return full;
    }

    public ProfileModel? GetAssembled(string id, bool onlyUsed = false)
    {
        var p = Get(id);
        return p == null ? null : Assemble(p, onlyUsed);
    }

    /// Supprime un profil. S'il n'en reste aucun, on en recrée un par défaut.
    public bool Delete(string id)
    {
        if (!_profiles.Remove(id)) return false;
        _revisions.Remove(id);
        _unconverted.Remove(id);
        string f = PathOf(id);
        if (File.Exists(f)) File.Delete(f);
        if (_profiles.Count == 0)
        {
            var d = DefaultContent.CreateDefaultProfile();
            // The recreated profile never reuses the id just deleted.
            if (d.Id == id) d.Id = NewProfileId();
            Save(d);
        }
        EnsureSingleDefault();
        return true;
    }

    public void SetDefault(string id)
    {
        var p = Get(id) ?? throw new KeyNotFoundException(id);
        p.IsDefault = true;
        Save(p);
    }

    public string NewProfileId()
    {
        string id;
        do { id = ProfileSanitizer.NewId("p-"); }
        while (_profiles.ContainsKey(id) || File.Exists(PathOf(id)));
        return id;
    }

    /// Nom unique : "X", "X (2)", "X (3)"… (la borne reste <= 64).
    public string UniqueName(string name, string exceptId)
    {
        bool Taken(string candidate)
        {
            foreach (var p in _profiles.Values)
                if (p.Id != exceptId &&
                    string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        if (!Taken(name)) return name;
        for (int n = 2; n < 1000; n++)
        {
            string suffix = " (" + n + ")";
            // The base name is cut so that name plus suffix stays within 64 characters. Example: a
            // 64-character name with " (2)" keeps its first 60 characters.
            string room = name.Length + suffix.Length > ProfileSanitizer.MaxName
                ? name.Substring(0, ProfileSanitizer.MaxName - suffix.Length) : name;
            string candidate = room + suffix;
            if (!Taken(candidate)) return candidate;
        }
        return name + " " + Guid.NewGuid().ToString("N")[..4];
    }

    /// <summary>
    /// A deep copy made through JSON, so only serialized members are carried over.
    /// </summary>
    public static ProfileModel Clone(ProfileModel p) =>
        JsonSerializer.Deserialize(JsonSerializer.Serialize(p, EngineJson.Default.ProfileModel),
                                   EngineJson.Default.ProfileModel)!;

    private void EnsureSingleDefault()
    {
        ProfileModel? keep = null;
        // All() sorts defaults first and then by name, so the first default by name is kept and
        // the others are cleared and rewritten. A profile still pending conversion is rewritten
        // only by FlushUnconverted, once macros.json is on disk, so its file keeps its macros.
        foreach (var p in All())
        {
            if (!p.IsDefault) continue;
            if (keep == null) keep = p;
            else { p.IsDefault = false; if (!_unconverted.Contains(p.Id)) WriteFile(p); Bump(p.Id); }
        }
        if (keep == null && _profiles.Count > 0)
        {
            // With no default left, the profile with id "default" is preferred, otherwise the
            // first by name.
            var p = Get(DefaultContent.DefaultProfileId) ?? All()[0];
            p.IsDefault = true;
            if (!_unconverted.Contains(p.Id)) WriteFile(p);
            Bump(p.Id);
        }
    }

    private void Bump(string id) =>
        _revisions[id] = (_revisions.TryGetValue(id, out int r) ? r : 0) + 1;

    private string PathOf(string id) => Path.Combine(_dir, id + ".json");

    private void WriteFile(ProfileModel p)
    {
        Directory.CreateDirectory(_dir);
        var file = new ProfileFileModel
        {
            Id = p.Id, Name = p.Name, Games = p.Games, IsDefault = p.IsDefault,
            Bindings = p.Bindings, KeysEverywhere = p.KeysEverywhere,
            FormatVersion = ProfileModel.CurrentFormat
        };
        // Every profile file is written as format 3 with no macros, combos or folders, whatever
        // the in-memory model still holds.
        SafeFile.WriteAllText(PathOf(p.Id),
            JsonSerializer.Serialize(file, EngineJson.Default.ProfileFileModel));
    }
}
