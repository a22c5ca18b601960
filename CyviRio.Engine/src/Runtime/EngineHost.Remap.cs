using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Core;
using CyviRio.Engine.Input;
using CyviRio.Engine.Macros;
using CyviRio.Engine.Native;
using CyviRio.Engine.Output;
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine.Runtime;

/// <summary>
/// Le remappage vivant : cœur, routeur, hooks et manettes, le raccourci marche/arrêt, le profil du
/// jeu au premier plan, la capture, l'enregistrement, les essais de macro et le testeur.
/// </summary>
public sealed partial class EngineHost : IRouterListener, IPadListener
{
    private EngineCore _core = null!;
    private InputRouter _router = null!;
    private PadPoller _poller = null!;
    private HookThread? _hooks;
    private LiveConfig _live = LiveConfig.Empty;
    private string _foregroundExe = "";
    private Recorder? _recording;
    private string _recordingName = "";
    private long _lastTestRunId;

    /// <summary>Le cœur, pour qui veut savoir si des macros tournent.</summary>
    internal EngineCore Core => _core;

    /// <summary>Là où le fil des hooks remet les touches et la souris.</summary>
    internal InputRouter Router => _router;

    /// <summary>Le lecteur des manettes.</summary>
    internal PadPoller Pads => _poller;

    /// <summary>Le raccourci de l'overlay a été pressé.</summary>
    public event Action? OverlayHotkey;

    /// <summary>
    /// Le cœur et le routeur existent toujours ; la sortie est celle des options, SendInput quand
    /// l'injection est permise, rien sinon.
    /// </summary>
    private void CreateRemapping()
    {
        IOutputSink? sink = _options.SinkOverride ?? (_options.InjectInput ? new SendInputSink() : null);
        _core = new EngineCore(sink, _options.InjectInput ? new Typer() : null, _options.ManualCore);
        _core.RunCompleted += OnRunCompleted;
        _router = new InputRouter(_core, this);
        _core.Outputs.HeldByUser = _router.IsHeldByUser;
        _poller = new PadPoller(_core, _router, this);
        ApplyInputSettings();
        PickProfile();
    }

    /// <summary>Les threads : le cœur, puis les hooks et les manettes quand les options les veulent.</summary>
    private void StartRemapping()
    {
        _core.Start();
        if (_options.InstallHooks)
        {
            try
            {
                _hooks = new HookThread(_router, OnForegroundWindow, error => EngineLog.Error("Hooks", error));
                _hooks.Start();
                _hooks.SetMouseHookWanted(true);
            }
            catch (Exception error)
            {
                _hooks = null;
                EngineLog.Warn("Hooks clavier et souris indisponibles, le remappage des touches est coupé : " + error.Message);
            }
        }
        if (_options.EnableGamepad && !OperatingSystem.IsWindows())
        {
            // XInput, HID et les minuteries du poller n'existent que sous Windows.
            EngineLog.Warn("Manettes indisponibles hors de Windows.");
        }
        else if (_options.EnableGamepad)
        {
            _poller.MouseHooked = () => _hooks?.MouseHookInstalled == true;
            _poller.Start();
        }
    }

    private void StopRemapping()
    {
        _hooks?.Dispose();
        _poller?.Dispose();
        _core?.Dispose();
    }

    /// <summary>Raccourcis, zone morte, seuil des gâchettes et cadence des réglages en vigueur.</summary>
    private void ApplyInputSettings()
    {
        if (Hotkey.TryParse(_settings.ToggleHotkey, out var hotkey)) _router.Hotkey = hotkey;
        if (Hotkey.TryParse(_settings.OverlayHotkey, out var overlay)) _router.OverlayHotkey = overlay;
        _poller.Configure(_settings.Deadzone, _settings.TriggerThreshold, _settings.PollHz);
    }

    /// <summary>
    /// Le profil lié au jeu au premier plan, sinon le défaut (aucun avec « seulement dans un jeu
    /// lié »). Hors de son jeu, un profil ne remappe touches et souris que s'il les veut partout.
    /// </summary>
    private void PickProfile()
    {
        var linked = _profiles.FindByGame(_foregroundExe);
        var profile = linked ?? (_settings.OnlyInLinkedGame || _profiles.Count == 0 ? null : _profiles.Default);
        _activeProfile = profile?.Id ?? "";
        if (profile is not null && linked is null && !profile.KeysEverywhere)
        {
            profile = ProfileStore.Clone(profile);
            profile.Bindings.RemoveAll(b => InputIds.TryParse(b.Input, out int code) && !InputIds.IsPad(code));
        }
        _live = profile is null ? LiveConfig.Empty : LiveConfig.Build(profile, _profiles.Library.Data);
        ApplyRemapping();
    }

    /// <summary>Remet au routeur la configuration due : vide quand c'est coupé ou bloqué.</summary>
    private void ApplyRemapping()
    {
        if (_router is null) return;
        var next = _enabled && !_blocked ? _live : LiveConfig.Empty;
        if (ReferenceEquals(_router.Snapshot, next)) return;
        _router.Snapshot = next;
        // Ce que l'ancienne configuration tenait est relâché.
        _core.Post(new CoreCommand(CoreCommandKind.StopAll, 0, Stopwatch.GetTimestamp()));
    }

    /// <summary>Un jeu lié à un profil est au premier plan.</summary>
    private bool GameInForeground => _profiles.FindByGame(_foregroundExe) is not null;

    private void OnForegroundWindow(nint window)
    {
        string exe = "";
        try
        {
            exe = ProcessInfo.GetExeName(ProcessInfo.GetWindowProcessId(window)) ?? "";
        }
        catch (Exception error) when (error is DllNotFoundException or EntryPointNotFoundException)
        {
        }
        ThreadPool.QueueUserWorkItem(_ => OnForegroundExe(exe));
    }

    /// <summary>Le programme au premier plan a changé : profil, licence et page suivent.</summary>
    internal void OnForegroundExe(string exe)
    {
        lock (_sync)
        {
            if (_disposed || exe == _foregroundExe) return;
            _foregroundExe = exe;
            string before = _activeProfile;
            PickProfile();
            EvaluateLicence();
            if (before != _activeProfile) Post("state", StateEvent());
        }
    }

    void IRouterListener.OnHotkey()
    {
        // Sur le fil des hooks : la bascule est immédiate, le reste part sur le pool.
        _enabled = !_enabled;
        ApplyRemapping();
        EngineLog.Info(_enabled ? "Remappage activé" : "Remappage coupé");
        ThreadPool.QueueUserWorkItem(_ => Post("state", StateEvent()));
    }

    void IRouterListener.OnOverlayHotkey() => ThreadPool.QueueUserWorkItem(_ => OverlayHotkey?.Invoke());

    void IRouterListener.OnCaptureDone(CaptureRequest capture, int code) => capture.TryComplete(code);

    void IPadListener.OnPadsChanged() => Post("padsChanged", new JsonObject { ["pads"] = PadsJson() });

    void IPadListener.OnPadFailed(Exception error) => EngineLog.Error("Manettes", error);

    void IPadListener.OnInputFrame(InputFrame frame)
    {
        ShowOnOverlay(frame);
        if (!UiOpen) return;
        var keys = new JsonArray();
        for (int code = 0; code < InputIds.CodeCount; code++)
            if ((frame.Keys[code >> 6] & 1UL << (code & 63)) != 0) keys.Add(InputIds.Format(code));
        Post("inputFrame", new JsonObject
        {
            ["slot"] = frame.Slot, ["buttons"] = frame.Buttons, ["lt"] = frame.Lt, ["rt"] = frame.Rt,
            ["lx"] = frame.Lx, ["ly"] = frame.Ly, ["rx"] = frame.Rx, ["ry"] = frame.Ry, ["keys"] = keys,
        });
    }

    private JsonArray PadsJson() => new(_poller.GetPads().Select(p => (JsonNode)new JsonObject
    {
        ["slot"] = p.Slot, ["connected"] = p.Connected, ["battery"] = p.Battery,
        ["kind"] = Camel(p.Kind.ToString()), ["name"] = PadNaming.Name(p, English),
    }).ToArray());

    /// <summary>La prochaine entrée pressée, rendue comme identifiant ; null si Échap annule.</summary>
    private async Task<JsonNode?> CaptureInputAsync(JsonObject? args)
    {
        var capture = new CaptureRequest(Json.Bool(args?["keys"]) ?? true, Json.Bool(args?["pad"]) ?? false,
            Json.Bool(args?["mouse"]) ?? false, Json.Bool(args?["paddle"]) ?? false)
        {
            // Le clic qui a lancé la capture ne la termine pas.
            LeftClickFrom = Stopwatch.GetTimestamp() + CaptureRequest.LeftClickDelayTicks,
        };
        CancelCapture();
        _router.Capture = capture;
        int code = await capture.Task.ConfigureAwait(false);
        return code < 0 ? null : InputIds.Format(code);
    }

    /// <summary>Une capture laissée en plan répond « annulée ».</summary>
    private void CancelCapture()
    {
        var pending = _router.Capture;
        _router.Capture = null;
        pending?.TryComplete(-1);
    }

    private JsonNode? StartRecording(JsonObject? args)
    {
        _recordingName = Json.Str(args?["name"]) ?? "";
        _recording = new Recorder(Stopwatch.GetTimestamp(), (code, down, ms) =>
            Post("recordEvent", new JsonObject { ["input"] = InputIds.Format(code), ["down"] = down, ["ms"] = ms }));
        _router.Recorder = _recording;
        return null;
    }

    private JsonNode StopRecording()
    {
        var recording = _recording ?? throw new EngineRequestException("Aucun enregistrement en cours.", "Nothing is being recorded.");
        _router.Recorder = null;
        _recording = null;
        var macro = Recorder.ToMacro(recording.Snapshot(), Stopwatch.GetTimestamp(), ProfileSanitizer.NewId("m-"),
            ProfileSanitizer.CleanName(_recordingName, English ? "Recording" : "Enregistrement"),
            ProfileSanitizer.CleanColor(null), recording.Overflow);
        return JsonSerializer.SerializeToNode(macro, EngineJson.Default.MacroModel)!;
    }

    /// <summary>Un essai de la macro du moment, rapporté par un évènement macroRun.</summary>
    private JsonNode TestMacro(JsonObject? args)
    {
        var macro = (args?["macro"] as JsonObject)?.Deserialize(EngineJson.Default.MacroModel)
            ?? throw new EngineRequestException("Macro manquante.", "Missing macro.");
        long runId = ++_lastTestRunId;
        _core.Post(new CoreCommand(CoreCommandKind.TestMacro, 0, Stopwatch.GetTimestamp(), MacroCompiler.Compile(macro), runId));
        return new JsonObject { ["runId"] = runId };
    }

    private void StopMacros() => _core.Post(new CoreCommand(CoreCommandKind.StopAll, 0, Stopwatch.GetTimestamp()));

    private void OnRunCompleted(MacroRunInfo run)
    {
        Post("macroRun", new JsonObject
        {
            ["macroId"] = run.MacroId, ["macroName"] = run.MacroName, ["runId"] = run.RunId, ["test"] = run.Test,
            ["interrupted"] = run.Interrupted, ["startedAt"] = run.StartedAt.ToString("O"),
            ["events"] = new JsonArray(run.Events.Select(e => (JsonNode)new JsonObject
                { ["output"] = e.Output, ["down"] = e.Down, ["plannedMs"] = e.PlannedMs, ["actualMs"] = e.ActualMs }).ToArray()),
        });
        MacroRunCompleted?.Invoke(run);
    }
}
