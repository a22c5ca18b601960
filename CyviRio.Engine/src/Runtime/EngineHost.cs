/*
 * Builds the data folder, settings and profile store in the constructor; Start then brings up
 * remapping and the licence clock, and Dispose stops them. Page requests enter through
 * HandleMessageAsync, which wraps the result or refusal of HandleAsync in a reply. HandleAsync
 * awaits the four waiting commands outside _sync and sends every other command through Dispatch
 * under it. Changes go through ApplySettings or Changed, which pick the active profile again and
 * post events to the page. _disposed is checked before the lock and again inside it, so once
 * Dispose has run, every command is refused.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Runtime;

/// <summary>
/// La façade du moteur : crée, relie, démarre et libère chaque partie, et sert les commandes de
/// la page. Les commandes passent une à une (les magasins ne sont pas sûrs entre fils).
/// </summary>
public sealed partial class EngineHost : IDisposable
{
    /// <summary>
    /// Dispatch, the locked parts of export and import, Language, InterfaceGone and Dispose all
    /// take this lock, so store commands never overlap.
    /// </summary>
    private readonly object _sync = new();
    private readonly EngineOptions _options;
    private readonly IShellServices _shell;
    private readonly string _settingsPath;
    private readonly ProfileStore _profiles;
    private readonly List<string> _loadErrors = [];
    private SettingsModel _settings;
    private string _activeProfile = "";
    /// <summary>
    /// Volatile, so a write from one thread is seen by readers on other threads without taking
    /// _sync.
    /// </summary>
    private volatile bool _enabled = true;
    private bool _disposed;

    public EngineHost(EngineOptions options, IShellServices shell)
    {
        _options = options;
        _shell = shell;
        // A null DataDirectory falls back to EngineOptions.DefaultDataDirectory, and the folder is
        // created before any file in it is read.
        DataDirectory = options.DataDirectory ?? EngineOptions.DefaultDataDirectory();
        Directory.CreateDirectory(DataDirectory);
        _settingsPath = Path.Combine(DataDirectory, "settings.json");
        _settings = SettingsStore.Load(_settingsPath);
        // A missing settings file is written once with the loaded values; if that write fails, the
        // failure is only logged.
        if (!File.Exists(_settingsPath)) TrySaveSettings();

        _profiles = new ProfileStore(Path.Combine(DataDirectory, "profiles"));
        try
        {
            _profiles.Load(_settings.RlKeys);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // Bibliothèque illisible : le programme s'ouvre quand même, sans profil ; l'erreur est dans l'état.
            EngineLog.Error("Chargement des profils", error);
            // The message joins _loadErrors, which State reports to the page; the store's own load
            // errors are appended after it.
            _loadErrors.Add(error.Message);
        }
        _loadErrors.AddRange(_profiles.LoadErrors);
        CreateRemapping();
        _licenceManager = CreateLicence();
    }

    /// <summary>Le dossier où le moteur lit et écrit tout.</summary>
    public string DataDirectory { get; }

    /// <summary>La langue de l'interface, « fr » ou « en ».</summary>
    public string Language
    {
        // Read under _sync because setSettings and resetSettings replace _settings while holding
        // the lock.
        get { lock (_sync) return _settings.Language; }
    }

    /// <summary>
    /// Each read takes _sync; the lock is reentrant, so Dispatch can read English while it already
    /// holds the lock.
    /// </summary>
    private bool English => Language == "en";

    /// <summary>La fenêtre montre l'interface ; l'échantillonnage des entrées n'a lieu qu'alors (ou pour l'overlay).</summary>
    public bool UiOpen
    {
        get => _uiOpen;
        // Sample runs on every assignment, even when the value does not change.
        set { _uiOpen = value; Sample(); }
    }

    private volatile bool _uiOpen;

    /// <summary>Un évènement pour la page : (type, payload). Peut partir de n'importe quel fil.</summary>
    public event Action<string, JsonNode>? EventPosted;

    /// <summary>Chaque exécution de macro terminée ou interrompue.</summary>
    public event Action<MacroRunInfo>? MacroRunCompleted;

    /// <summary>De nouveaux réglages sont en vigueur (l'overlay se redessine).</summary>
    public event Action? SettingsApplied;

    /// <summary>Démarre les parties vivantes du moteur.</summary>
    public void Start()
    {
        EngineLog.Info($"Moteur démarré ({DataDirectory})");
        StartRemapping();
        StartLicenceClock();
    }

    /// <summary>Le rendu de la page est mort : l'état côté interface est oublié.</summary>
    public void InterfaceGone()
    {
        // UiOpen is cleared outside the lock; then capture, recording and any pending import are
        // dropped under the lock, so a new page starts without them.
        UiOpen = false;
        lock (_sync)
        {
            CancelCapture();
            _router.Recorder = _recording = null;
            _pendingImport = null;
        }
    }

    /// <summary>Exécute une commande et rend ses données ; lève EngineRequestException en cas de refus.</summary>
    public async Task<JsonNode?> HandleAsync(string type, JsonNode? payload = null)
    {
        var args = payload as JsonObject;
        // The waiting commands are checked only here, since they return before the second check
        // inside the lock.
        if (_disposed) throw Closed();
        // Celles qui attendent (réseau, dialogue, entrée) ne tiennent pas le verrou pendant l'attente.
        switch (type)
        {
            case "activateLicence": return await ActivateLicenceAsync(args).ConfigureAwait(false);
            case "exportProfile": return await ExportProfileAsync(args).ConfigureAwait(false);
            case "importProfile": return await ImportProfileAsync().ConfigureAwait(false);
            case "captureInput": return await CaptureInputAsync(args).ConfigureAwait(false);
        }
        // Every type not handled above goes to Dispatch under the lock, including unknown ones,
        // which Dispatch refuses.
        lock (_sync)
        {
            if (_disposed) throw Closed();
            return Dispatch(type, args);
        }
    }

    private static EngineRequestException Closed() => new("Moteur fermé.", "Engine closed.");

    /// <summary>Un message brut de la page et sa réponse complète ; ne lève jamais.</summary>
    public async Task<JsonNode> HandleMessageAsync(JsonNode? message)
    {
        var request = message as JsonObject;
        string type = Json.Str(request?["type"]) ?? "";
        var reply = new JsonObject { ["type"] = type };
        // The id is cloned because a JsonNode can have only one parent, and the page uses the id
        // to match the reply to its request.
        if (request?["id"] is { } id) reply["id"] = id.DeepClone();
        JsonObject answer;
        try
        {
            // A missing, non-string or empty type is refused, so {"id":3} gives a reply with type
            // "", id 3 and ok false.
            if (type.Length == 0) throw new EngineRequestException("Message invalide.", "Invalid message.");
            // request cannot be null here, because a null request gives an empty type, which is
            // refused above.
            var data = await HandleAsync(type, request!["payload"]?.DeepClone()).ConfigureAwait(false);
            answer = new JsonObject { ["ok"] = true, ["data"] = data };
        }
        catch (EngineRequestException refused)
        {
            // Refusals carry the text in the interface language; any other exception is logged and
            // its message sent with a localized prefix, so the page always gets a reply.
            answer = new JsonObject { ["ok"] = false, ["error"] = refused.For(English) };
        }
        catch (Exception error)
        {
            EngineLog.Error($"Commande {type}", error);
            answer = new JsonObject
            {
                ["ok"] = false,
                ["error"] = English ? "The command failed: " + error.Message : "La commande a échoué : " + error.Message,
            };
        }
        reply["payload"] = answer;
        return reply;
    }

    private JsonNode? Dispatch(string type, JsonObject? payload)
    {
        switch (type)
        {
            case "getSettings":
                return SettingsStore.ToJson(_settings);
            // The payload is merged into the current settings, which are then saved and applied;
            // the reply is the resulting settings, not the payload.
            case "setSettings":
                ApplySettings(SettingsStore.Merge(_settings, payload));
                return SettingsStore.ToJson(_settings);
            case "resetSettings":
                ApplySettings(SettingsStore.AfterReset(_settings));
                return SettingsStore.ToJson(_settings);
            case "listProfiles":
                return new JsonArray(_profiles.All().Select(p => (JsonNode)Listing(p)).ToArray());
            case "getProfile":
            {
                var id = Id(payload);
                var full = _profiles.GetAssembled(id) ?? throw UnknownProfile();
                var json = JsonSerializer.SerializeToNode(full, EngineJson.Default.ProfileModel)!.AsObject();
                // The store's revision is added to the serialized profile.
                json["revision"] = _profiles.Revision(id);
                return json;
            }
            case "saveProfile":
            {
                // The whole payload is sanitized first, and only an id the store already holds can
                // be saved; unknown ids are refused rather than created.
                var full = ProfileSanitizer.Sanitize(payload?.Deserialize(EngineJson.Default.ProfileModel));
                if (!_profiles.Contains(full.Id)) throw UnknownProfile();
                _profiles.SaveAssembled(full);
                Changed();
                // The listing is built from the stored profile, not from the payload.
                return Listing(_profiles.Get(full.Id)!);
            }
            case "newProfile":
            {
                var p = new ProfileModel { Id = _profiles.NewProfileId(), FormatVersion = ProfileModel.CurrentFormat };
                // A missing or non-string name is passed as empty, together with the localized
                // default name, and the cleaned result then goes through UniqueName with the new
                // id.
                p.Name = _profiles.UniqueName(ProfileSanitizer.CleanName(Json.Str(payload?["name"]) ?? "",
                    English ? "New profile" : "Nouveau profil"), p.Id);
                // newProfile and duplicateProfile save without calling Changed, so no state event
                // is posted for them.
                _profiles.Save(p);
                return Listing(p);
            }
            case "duplicateProfile":
            {
                var p = ProfileStore.Clone(_profiles.Get(Id(payload)) ?? throw UnknownProfile());
                p.Id = _profiles.NewProfileId();
                p.Name = _profiles.UniqueName(p.Name, p.Id);
                // The copy gets a fresh id and never inherits the default flag.
                p.IsDefault = false;
                _profiles.Save(p);
                return Listing(p);
            }
            case "deleteProfile":
                // Delete reports whether it removed anything; false becomes the same
                // unknown-profile refusal.
                if (!_profiles.Delete(Id(payload))) throw UnknownProfile();
                Changed();
                return null;
            case "setDefaultProfile":
                if (!_profiles.Contains(Id(payload))) throw UnknownProfile();
                _profiles.SetDefault(Id(payload));
                Changed();
                return null;
            case "macroUsage":
            {
                var usage = _profiles.Library.Usage(Id(payload), _profiles.All());
                return new JsonObject
                {
                    ["bindings"] = usage.Bindings,
                    ["profiles"] = new JsonArray(usage.Profiles.Select(u => (JsonNode)new JsonObject
                        { ["id"] = u.Id, ["name"] = u.Name, ["count"] = u.Count }).ToArray()),
                };
            }
            case "getState":
                return State();
            case "confirmImport":
                return ConfirmImport(payload);
            case "startRecording":
                return StartRecording(payload);
            case "stopRecording":
                return StopRecording();
            case "testMacro":
                return TestMacro(payload);
            case "stopMacros":
                StopMacros();
                return null;
            case "getLicence":
                // getLicence evaluates the licence again before answering; licenceNotified first
                // records that the page has been notified.
                EvaluateLicence();
                return LicenceJson();
            case "licenceNotified":
                _licenceManager.MarkNotified();
                EvaluateLicence();
                return LicenceJson();
            default:
                throw new EngineRequestException("Commande inconnue : " + type, "Unknown command: " + type);
        }
    }

    /// <summary>Enregistre de nouveaux réglages et les applique aux parties qui en dépendent.</summary>
    private void ApplySettings(SettingsModel next)
    {
        var before = _settings;
        // The settings are saved before they replace _settings, so a failing save leaves the old
        // settings in force and skips every step below.
        SettingsStore.Save(_settingsPath, next);
        _settings = next;
        // The shell is called only when the start-with-Windows flag changes.
        if (next.StartWithWindows != before.StartWithWindows) _shell.ApplyStartWithWindows(next.StartWithWindows);
        ApplyInputSettings();
        // Les liaisons ne sont rebâties (et les sorties tenues relâchées) que si le choix du profil change.
        if (next.OnlyInLinkedGame != before.OnlyInLinkedGame) PickProfile();
        // Raised last, after the input settings and the profile choice have been updated.
        SettingsApplied?.Invoke();
    }

    private void TrySaveSettings()
    {
        try
        {
            SettingsStore.Save(_settingsPath, _settings);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            EngineLog.Error("Réglages non enregistrés", error);
        }
    }

    /// <summary>Les profils ont changé : le profil actif et ses liaisons sont repris.</summary>
    private void Changed()
    {
        // The profile is picked before posting, so the state event carries the new active profile.
        PickProfile();
        Post("state", StateEvent());
    }

    /// <summary>
    /// Listing is the short form the page uses to list profiles; its revision comes from the store,
    /// not from the model.
    /// </summary>
    private JsonObject Listing(ProfileModel p) => new()
    {
        ["id"] = p.Id,
        ["name"] = p.Name,
        ["isDefault"] = p.IsDefault,
        ["games"] = new JsonArray(p.Games.Select(g => (JsonNode)g).ToArray()),
        ["keysEverywhere"] = p.KeysEverywhere,
        ["revision"] = _profiles.Revision(p.Id),
    };

    private JsonObject StateEvent() => new() { ["enabled"] = _enabled, ["activeProfile"] = _activeProfile };

    private JsonObject State()
    {
        // State extends the state event with the foreground exe, the pads, the conversion messages
        // in the interface language, the load errors and the licence.
        var state = StateEvent();
        state["foregroundExe"] = _foregroundExe;
        state["pads"] = PadsJson();
        state["conversion"] = new JsonArray((English ? _profiles.ConversionMessagesEn : _profiles.ConversionMessages)
            .Select(m => (JsonNode)m).ToArray());
        state["loadErrors"] = new JsonArray(_loadErrors.Select(m => (JsonNode)m).ToArray());
        state["licence"] = LicenceJson();
        return state;
    }

    /// <summary>
    /// A missing or non-string id is refused, but an empty string passes through.
    /// </summary>
    private static string Id(JsonObject? payload) =>
        Json.Str(payload?["id"]) ?? throw new EngineRequestException("Identifiant manquant.", "Missing id.");

    private static EngineRequestException UnknownProfile() =>
        new("Ce profil n'existe pas.", "This profile does not exist.");

    /// <summary>
    /// Handlers run synchronously on the posting thread; when the post comes from Changed, that
    /// thread holds _sync.
    /// </summary>
    private void Post(string type, JsonNode payload) => EventPosted?.Invoke(type, payload);

    public void Dispose()
    {
        lock (_sync)
        {
            // The flag is set under the lock, so no Dispatch is under way; a repeated call returns
            // here, and the timer and remapping are stopped outside the lock.
            if (_disposed) return;
            _disposed = true;
        }
        _licenceTimer?.Dispose();
        StopRemapping();
        EngineLog.Info("Moteur arrêté");
    }
}
