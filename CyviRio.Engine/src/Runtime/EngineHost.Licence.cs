using System.Text.Json.Nodes;
using CyviRio.Engine.Licensing;

namespace CyviRio.Engine.Runtime;

/// <summary>La licence : essai, blocage à la fin, activation et vérification en ligne.</summary>
public sealed partial class EngineHost
{
    private static readonly TimeSpan LicenceTick = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan OnlineCheckEvery = TimeSpan.FromHours(6);

    private readonly LicenceManager _licenceManager;
    private LicenceSnapshot _licence = LicenceSnapshot.Off;
    private bool _blocked;
    private Timer? _licenceTimer;
    private DateTime _nextOnlineCheck;

    /// <summary>La porte demande l'overlay : l'essai a pris fin, le jeu au premier plan.</summary>
    public event Action? LicenceOverlayRequested;

    /// <summary>
    /// Aucune clé, aucune adresse de service n'est livrée : sans elles l'activation répond
    /// « pas prête » et l'essai court puis bloque.
    /// </summary>
    private LicenceManager CreateLicence()
    {
        string key = _options.LicencePublicKey ?? "";
        var environment = _options.LicenceEnvironment ?? WindowsLicenceEnvironment.Create(null, key);
        var manager = new LicenceManager(environment, _options.LicenceService!, key);
        _licence = manager.Load();
        ApplyLicence(atStartup: true);
        return manager;
    }

    private void StartLicenceClock()
    {
        _nextOnlineCheck = DateTime.UtcNow + LicenceTick;
        _licenceTimer = new Timer(_ => OnLicenceTick(), null, LicenceTick, LicenceTick);
    }

    private void OnLicenceTick()
    {
        lock (_sync)
        {
            if (_disposed) return;
            EvaluateLicence();
        }
        if (_licence.Status == LicenceStatus.Licensed && DateTime.UtcNow >= _nextOnlineCheck)
        {
            _nextOnlineCheck = DateTime.UtcNow + OnlineCheckEvery;
            _ = CheckLicenceAsync();
        }
    }

    /// <summary>Vérification en ligne : une licence transférée ou révoquée désactive ce PC.</summary>
    internal async Task CheckLicenceAsync()
    {
        if (!await _licenceManager.CheckAsync(CancellationToken.None).ConfigureAwait(false)) return;
        lock (_sync) EvaluateLicence();
    }

    /// <summary>L'heure d'un serveur (en-tête Date) contre l'horloge du PC reculée.</summary>
    public void NoteServerTime(DateTime serverUtc) => _licenceManager.NoteServerDate(serverUtc);

    /// <summary>Décide de nouveau ; la page et l'overlay sont prévenus d'un changement.</summary>
    private void EvaluateLicence()
    {
        var before = (_licence.Status, _blocked, _licence.Notified);
        _licence = _licenceManager.Evaluate();
        bool showOverlay = ApplyLicence(atStartup: false);
        if (showOverlay || before != (_licence.Status, _blocked, _licence.Notified))
        {
            var payload = LicenceJson();
            payload["showOverlay"] = showOverlay;
            Post("licence", payload);
        }
        if (showOverlay) LicenceOverlayRequested?.Invoke();
    }

    /// <summary>La porte décide du blocage ; bloqué, le remappage s'arrête.</summary>
    private bool ApplyLicence(bool atStartup)
    {
        var (blocked, showOverlay) = LicenceGate.Apply(_licence.Blocks, _blocked, GameInForeground, atStartup);
        if (blocked != _blocked)
        {
            _blocked = blocked;
            EngineLog.Info(blocked ? "Licence : remappage bloqué" : "Licence : remappage rétabli");
            ApplyRemapping();
        }
        return showOverlay;
    }

    private async Task<JsonNode?> ActivateLicenceAsync(JsonObject? args)
    {
        var outcome = await _licenceManager.ActivateAsync(Json.Str(args?["key"]) ?? "",
            Json.Bool(args?["transfer"]) ?? false, CancellationToken.None).ConfigureAwait(false);
        lock (_sync)
        {
            EvaluateLicence();
            var data = LicenceJson();
            data["outcome"] = new JsonObject
            {
                ["kind"] = Camel(outcome.Kind.ToString()),
                ["otherPc"] = outcome.OtherPc,
                ["transferAllowedAt"] = outcome.TransferAllowedAt?.ToString("O"),
            };
            return data;
        }
    }

    private JsonObject LicenceJson() => new()
    {
        ["status"] = Camel(_licence.Status.ToString()),
        ["remainingMs"] = (long)_licence.Remaining.TotalMilliseconds,
        ["reason"] = _licence.Reason,
        ["expires"] = _licence.Expires?.ToString("O"),
        ["notified"] = _licence.Notified,
        ["blocked"] = _blocked,
        ["canActivate"] = _licenceManager?.CanActivate ?? false,
    };

    private static string Camel(string name) => char.ToLowerInvariant(name[0]) + name[1..];
}
