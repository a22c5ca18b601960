// Stand-in du contrôle WebView2 (un navigateur ne peut pas tourner ici) :
// la navigation demande chaque ressource à l'hôte (WebResourceRequested) comme
// le vrai contrôle, aucun script ne tourne, et un test joue la page par les
// méthodes « page » ci-dessous (RaiseWebMessage, ClickLink, Fetch...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core;

public class CoreWebView2
{
    private const int ShownMessages = 8;

    private readonly WebView2Control _view;
    private readonly List<(Regex Uri, CoreWebView2WebResourceContext Context)> _filters = new();
    private readonly List<string> _posted = new();
    private string _status = "";

    internal CoreWebView2(CoreWebView2Environment environment, WebView2Control view)
    {
        Environment = environment;
        _view = view;
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new();

    // Adresse de la page chargée (ou en cours de chargement).
    public string Source { get; private set; } = "about:blank";

    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
    public event EventHandler<CoreWebView2ProcessFailedEventArgs>? ProcessFailed;

    // Motif du vrai contrôle : « * » pour toute suite de caractères, « ? » pour un seul.
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
    {
        var pattern = "^" + Regex.Escape(uri).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
        _filters.Add((new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline), resourceContext));
    }

    public void Navigate(string uri) => Navigate(uri, userInitiated: false);

    public void Reload() => Navigate(Source, userInitiated: false);

    // Aucun script ne tourne : la valeur JSON d'un script sans résultat, ou ce que rend la page.
    public Task<string> ExecuteScriptAsync(string javaScript) =>
        Task.FromResult(ScriptResult?.Invoke(javaScript) ?? "null");

    public void PostWebMessageAsJson(string webMessageAsJson)
    {
        lock (_posted)
            _posted.Add(webMessageAsJson);
        MessagePosted?.Invoke(webMessageAsJson);
        ShowState();
    }

    // ----- Côté page, pour les tests -----

    // Messages postés à la page, dans l'ordre.
    public IReadOnlyList<string> PostedMessages
    {
        get
        {
            lock (_posted)
                return _posted.ToArray();
        }
    }

    // La page répond à un script de l'hôte par une valeur JSON (null : pas de réponse).
    public Func<string, string?>? ScriptResult { get; set; }

    // Chaque message posté à la page, sur le thread qui l'a posté.
    public event Action<string>? MessagePosted;

    // La page envoie un message (window.chrome.webview.postMessage) ; source : la page chargée.
    public void RaiseWebMessage(string webMessageAsJson, string? source = null) =>
        WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(source ?? Source, webMessageAsJson));

    // Clic de l'utilisateur sur un lien, dans la page ou vers une nouvelle fenêtre.
    public void ClickLink(string uri, bool newWindow = false)
    {
        if (!newWindow)
        {
            Navigate(uri, userInitiated: true);
            return;
        }
        var args = new CoreWebView2NewWindowRequestedEventArgs(uri, isUserInitiated: true);
        NewWindowRequested?.Invoke(this, args);
        if (!args.Handled)
            Navigate(uri, userInitiated: true);   // pas de seconde fenêtre ici : dans la même vue
    }

    // La page demande une ressource (fetch) ; null sans réponse de l'hôte ou tant qu'elle est différée.
    public CoreWebView2WebResourceResponse? Fetch(string uri, string method = "GET")
    {
        CoreWebView2WebResourceResponse? result = null;
        Request(uri, method, CoreWebView2WebResourceContext.Fetch, response => result = response);
        return result;
    }

    public void RaiseProcessFailed(CoreWebView2ProcessFailedKind kind,
        CoreWebView2ProcessFailedReason reason = CoreWebView2ProcessFailedReason.Unexpected) =>
        ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs(kind, reason));

    // ----- Navigation -----

    // NavigationStarting, puis la ressource demandée à l'hôte, puis NavigationCompleted
    // (succès si la réponse est 2xx ; sans réponse, pas de réseau ici : hôte introuvable).
    private void Navigate(string uri, bool userInitiated)
    {
        var starting = new CoreWebView2NavigationStartingEventArgs(uri, userInitiated);
        NavigationStarting?.Invoke(this, starting);
        if (starting.Cancel)
        {
            NavigationCompleted?.Invoke(this,
                new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
            return;
        }
        Source = uri;
        _status = "…";
        ShowState();
        Request(uri, "GET", CoreWebView2WebResourceContext.Document, response =>
        {
            var success = response is { StatusCode: >= 200 and < 300 };
            _status = response is null ? "pas de réponse" : response.StatusCode + " " + response.ReasonPhrase;
            ShowState();
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success,
                response is null ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.Unknown));
        });
    }

    // L'hôte n'est consulté que si un filtre couvre l'adresse et le contexte.
    private void Request(string uri, string method, CoreWebView2WebResourceContext context,
        Action<CoreWebView2WebResourceResponse?> done)
    {
        if (!_filters.Any(f => (f.Context == CoreWebView2WebResourceContext.All || f.Context == context)
                && f.Uri.IsMatch(uri)))
        {
            done(null);
            return;
        }
        var args = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri, method));
        WebResourceRequested?.Invoke(this, args);
        if (args.Deferral is { } deferral)
            deferral.Then(() => done(args.Response));
        else
            done(args.Response);
    }

    private void ShowState()
    {
        var text = new StringBuilder("WebView2 (stand-in) : pas de navigateur ici\r\n");
        text.Append("Page : ").Append(Source).Append(" (").Append(_status).Append(")\r\n\r\nDerniers messages :\r\n");
        foreach (var message in PostedMessages.Reverse().Take(ShownMessages))
            text.Append(message.Length > 300 ? message.Substring(0, 300) + "…" : message).Append("\r\n");
        _view.ShowText(text.ToString());
    }
}

public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool AreHostObjectsAllowed { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool IsPinchZoomEnabled { get; set; } = true;
    public bool IsSwipeNavigationEnabled { get; set; } = true;
    public bool IsGeneralAutofillEnabled { get; set; } = true;
    public bool IsPasswordAutosaveEnabled { get; set; } = true;
    public bool IsReputationCheckingRequired { get; set; } = true;
}
