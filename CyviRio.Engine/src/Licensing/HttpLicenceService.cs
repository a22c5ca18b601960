using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CyviRio.Engine.Runtime;

namespace CyviRio.Engine.Licensing;

/// <summary>
/// Client for the activation service, over HTTPS (or a local loopback). A network failure is not a
/// licence problem: it yields no decision, and the caller keeps its stored state in that case.
/// </summary>
internal sealed class HttpLicenceService : ILicenceService, IDisposable
{
    /// <summary>
    /// This is the only limit on a whole call, body read included, because the client's own Timeout
    /// is infinite.
    /// </summary>
    private static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _client;
    private readonly Uri _baseUrl;

    /// <param name="baseUrl">Adresse du service d'activation.</param>
    /// <param name="handler">Transport de substitution, pour les essais — absent en exécution réelle.</param>
    public HttpLicenceService(string baseUrl, HttpMessageHandler? handler = null)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out Uri? uri) || !IsAllowed(uri))
        {
            // https, ou un loopback local pour les essais : jamais d'échange en clair avec un
            // serveur distant.
            throw new ArgumentException("Adresse du service d'activation refusée (https obligatoire).", nameof(baseUrl));
        }

        // Sans cette barre finale, new Uri(base, route) remplace le dernier segment de l'adresse par
        // la route au lieu de s'y ajouter.
        _baseUrl = uri.AbsoluteUri.EndsWith('/') ? uri : new Uri(uri.AbsoluteUri + "/");

        // Ni redirection, ni cookies, ni décompression.
        handler ??= new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            UseCookies = false,
            AutomaticDecompression = DecompressionMethods.None
        };

        // The client owns the handler, including one passed in, and disposes it in Dispose.
        _client = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = Timeout.InfiniteTimeSpan,
        };

        _client.DefaultRequestHeaders.UserAgent.ParseAdd("Nebula/1.2.0");
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// https is accepted for any host; plain http only for a loopback host.
    /// </summary>
    internal static bool IsAllowed(Uri uri) =>
        uri.Scheme == Uri.UriSchemeHttps
        || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);

    /// <summary>
    /// Routes are relative: a base ending in /api resolves this one to /api/activer.
    /// </summary>
    public Task<LicenceReply> ActivateAsync(LicenceRequest request, CancellationToken ct) =>
        CallAsync("activer", request, ct);

    public Task<LicenceReply> TransferAsync(LicenceRequest request, CancellationToken ct) =>
        CallAsync("transferer", request, ct);

    /// <summary>
    /// A null result means nothing was decided: unreachable, timed out, a non-200 reply, or no
    /// status field.
    /// </summary>
    public async Task<string?> CheckAsync(string licenceId, MachinePieces machine, CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["licence"] = licenceId,
            ["machineA"] = machine.A,
            ["machineB"] = machine.B,
        };
        (HttpStatusCode? status, JsonObject? json) = await PostAsync("statut", body, ct).ConfigureAwait(false);

        // Échec du contact : on ne décide rien sur le fond, on ne touche pas au stockage.
        return status == HttpStatusCode.OK ? Json.Str(json, "status") : null;
    }

    private async Task<LicenceReply> CallAsync(string route, LicenceRequest request,
        CancellationToken ct)
    {
        var body = new JsonObject
        {
            ["key"] = request.Key,
            ["machineA"] = request.Machine.A,
            ["machineB"] = request.Machine.B,
            ["machineName"] = request.MachineName,
            ["appVersion"] = request.AppVersion,
        };

        (HttpStatusCode? status, JsonObject? json) = await PostAsync(route, body, ct).ConfigureAwait(false);

        // Only a network failure or the internal timeout gives a null status. Any HTTP status, 5xx
        // included, goes through the switch.
        if (status == null)
        {
            return new LicenceReply(LicenceReplyKind.Offline);
        }

        string? code = Text(json, "status");
        string? error = Text(json, "error");

        switch (status)
        {
            // A 200 without a non-empty certificate falls to default and becomes ServiceError, not
            // Ok.
            case HttpStatusCode.OK when Text(json, "certificate") is { Length: > 0 } certificate:
                return new LicenceReply(LicenceReplyKind.Ok, Certificate: certificate);

            // Conflicts are told apart by the "status" field; 404 and 403 by the "error" field.
            case HttpStatusCode.Conflict when code == "active_elsewhere":
                return new LicenceReply(LicenceReplyKind.ActiveElsewhere,
                    OtherPc: Text(json, "machineName"),
                    TransferAllowedAt: Date(json, "transferAllowedAt"));

            case HttpStatusCode.Conflict when code == "too_soon":
                return new LicenceReply(LicenceReplyKind.TooSoon,
                    OtherPc: Text(json, "machineName"),
                    TransferAllowedAt: Date(json, "transferAllowedAt"));

            case HttpStatusCode.NotFound when error == "unknown_key":
                return new LicenceReply(LicenceReplyKind.UnknownKey);

            case HttpStatusCode.Forbidden when error == "revoked":
                return new LicenceReply(LicenceReplyKind.Revoked);

            default:
                EngineLog.Warn($"Service d'activation : réponse inattendue ({(int)status}, {error ?? code ?? "sans détail"})");
                return new LicenceReply(LicenceReplyKind.ServiceError);
        }
    }

    /// <returns><c>null</c> pour la première valeur en cas d'échec de contact, pas de quoi décider.</returns>
    private async Task<(HttpStatusCode? Status, JsonObject? Json)> PostAsync(
        string route, JsonObject body, CancellationToken ct)
    {
        // The call ends on whichever comes first: the caller's cancellation or CallTimeout.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(CallTimeout);

        try
        {
            using var content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await _client
                .PostAsync(new Uri(_baseUrl, route), content, cts.Token)
                .ConfigureAwait(false);

            // The body is read for every status, because refusal kinds are carried in the JSON.
            string raw = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            // Une réponse illisible ne donne pas d'objet sur lequel se fonder.
            JsonObject? json = null;
            // An empty body, one over 16 × 1024 characters, or JSON that is not an object all give
            // a null json.
            try
            {
                // Une réponse de service tient en quelques octets ; au-delà d'un seuil, elle n'est
                // pas lue.
                json = raw.Length is > 0 and <= 16 * 1024 ? JsonNode.Parse(raw) as JsonObject : null;
            }
            catch (JsonException)
            {
            }

            return (response.StatusCode, json);
        }
        catch (HttpRequestException ex)
        {
            // A connection or protocol failure yields no decision rather than a reply kind.
            EngineLog.Info($"Service d'activation injoignable : {ex.Message}");
            return (null, null);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Délai propre au contact, pas annulation demandée par l'appelant.
            EngineLog.Info("Service d'activation : délai dépassé");
            // A cancellation of ct itself is not caught and propagates to the caller.
            return (null, null);
        }
    }

    private static string? Text(JsonObject? json, string field) =>
        Json.Str(json, field);

    private static DateTime? Date(JsonObject? json, string field)
    {
        string? text = Text(json, field);
        // A timestamp without an offset is read as UTC. Unparseable text gives null.
        return text is { Length: > 0 } && DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out DateTimeOffset value)
            ? value.UtcDateTime
            : null;
    }
}
