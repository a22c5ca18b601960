/*
 * Hosts the HTML interface in a WebView2 control and bridges it to the engine. InitializeAsync
 * creates the environment with retries, locks down the settings, wires handlers and navigates to
 * AppOrigin, where every request is answered from embedded resources. Page messages go to the
 * engine and its answers are posted back. Engine events travel the other way through PostEvent,
 * which queues them from any thread and lets one scheduled Pump flush them on the UI thread.
 * _ready gates all posting: it is raised only after wiring and lowered on closing and disposal,
 * and closing first gives the page a bounded chance to save a pending edit.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CyviRio.Engine;
using CyviRio.Engine.Runtime;

namespace CyviRio.App;

// Fenêtre de l'hôte : WebView2 dans une Form WinForms, pages servies depuis
// les ressources embarquées sous https://nebula.invalid/.
internal sealed class MainWindow : Form
{
    /// <summary>
    /// Request filtering, navigation and message handling all check against these; anything else is
    /// refused or handed to the shell.
    /// </summary>
    public const string AppHost = "nebula.invalid";
    public const string AppOrigin = "https://nebula.invalid/";

    // Clic « Fermer » : la page rend d'abord sa modification en attente, puis le moteur l'enregistre.
    private const string PendingSaveScript = "typeof window.nebulaPendingSave === 'function' ? window.nebulaPendingSave() : null";
    /// <summary>
    /// The longest SavePendingEdit waits for the page before letting the window close.
    /// </summary>
    private const int PendingSaveTimeoutMs = 1500;

    /// <summary>
    /// Static, so the startup time is logged once per process even across reloads.
    /// </summary>
    private static bool s_startupLogged;

    public static readonly Color Background = Color.FromArgb(9, 11, 14);   // --app

    /// <summary>
    /// Appended to every synthetic response, error responses included.
    /// </summary>
    private const string ResponseHeaders =
        "Cache-Control: no-cache\r\nX-Content-Type-Options: nosniff";

    private readonly EngineHost _engine;
    private readonly WinFormsShell _shell;
    private readonly string _webViewDataDirectory;
    private readonly WebView2 _webView;
    /// <summary>
    /// Holds non-frame events in order. PostEvent fills it from any thread and Pump drains it on
    /// the UI thread.
    /// </summary>
    private readonly ConcurrentQueue<string> _outbox = new();

    private CoreWebView2Environment? _environment;
    private CoreWebView2? _core;
    private string? _latestFrame;     // la dernière inputFrame écrase les précédentes
    /// <summary>
    /// The poster that flips this to 1 schedules Pump, and Pump resets it to 0 before draining. An
    /// event posted during draining therefore schedules a new pump instead of being stranded.
    /// </summary>
    private int _pumpScheduled;       // 0/1 : une seule invocation en attente
    /// <summary>
    /// Volatile because PostEvent reads it on the engine thread.
    /// </summary>
    private volatile bool _ready;
    private bool _pageLoaded;         // navigation vers l'interface réussie
    /// <summary>
    /// While set, OnFormClosing cancels further close requests that DoEvents may deliver.
    /// </summary>
    private bool _savingBeforeClose;  // réentrance du clic (reçu pendant l'attente)

    public MainWindow(EngineHost engine, WinFormsShell shell, string webViewDataDirectory, Icon icon)
    {
        _engine = engine;
        _shell = shell;
        _webViewDataDirectory = webViewDataDirectory;
        _webView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = Background,
            BackColor = Background,
        };

        // Layout is suspended while scaling, size and the control are set, then resumed without an
        // immediate layout pass.
        SuspendLayout();
        AutoScaleDimensions = new SizeF(96F, 96F);
        // The sizes below are given at 96 DPI and scaled to the monitor.
        AutoScaleMode = AutoScaleMode.Dpi;
        Text = "Nebula";
        Icon = icon;
        BackColor = Background;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1200, 760);
        MinimumSize = new Size(960, 600);
        Controls.Add(_webView);
        ResumeLayout(false);

        // Shrinks the window if it is larger than the working area of the screen under the cursor.
        FitToScreen();
    }

    /// <summary>
    /// Raised with the data object from a setSettings answer.
    /// </summary>
    public event Action<JsonObject>? SettingsChanged;

    // Déclenché à chaque chargement réussi de l'interface.
    public event Action? InterfaceLoaded;

    // Interface chargée, fenêtre non minimisée et pas encore libérée.
    public bool ShowsInterface =>
        _pageLoaded && WindowState != FormWindowState.Minimized && !IsDisposed;

    // Thread du moteur : jamais de Control.Invoke (il bloquerait si l'UI est
    // occupée pendant la fermeture). Les inputFrame accumulées pendant un
    // blocage UI se remplacent.
    public void PostEvent(string type, JsonNode payload)
    {
        // Events that arrive before the handlers are wired, or after closing has begun, are
        // dropped.
        if (!_ready)
            return;
        // Builds the envelope {"type":...,"payload":...}. The type goes through the serializer so
        // it is quoted and escaped.
        var json = "{\"type\":" + System.Text.Json.JsonSerializer.Serialize(type)
            + ",\"payload\":" + payload.ToJsonString() + "}";
        // Frames share one slot: three frames posted before the pump runs yield only the third.
        if (type == "inputFrame")
            Interlocked.Exchange(ref _latestFrame, json);
        else
            _outbox.Enqueue(json);
        // Only the caller that flips 0 to 1 schedules a pump. BeginInvoke returns at once, so the
        // engine thread never waits on the UI.
        if (Interlocked.Exchange(ref _pumpScheduled, 1) == 0)
        {
            try
            {
                BeginInvoke(new Action(Pump));
            }
            catch (InvalidOperationException)
            {
                // Reset so that a later post can try again.
                Volatile.Write(ref _pumpScheduled, 0);  // handle détruit
            }
        }
    }

    // La fenêtre est restaurée, affichée et mise au premier plan.
    public void BringToFrontAndActivate()
    {
        if (WindowState == FormWindowState.Minimized)
            WindowState = FormWindowState.Normal;
        if (!Visible)
            Show();
        Activate();
        Native.SetForegroundWindow(Handle);
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Passes Background packed as a Win32 COLORREF, with red in the low byte, then green, then
        // blue.
        Native.UseDarkTitleBar(Handle, Background.R | (Background.G << 8) | (Background.B << 16));
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Fire-and-forget: InitializeAsync catches and reports its own errors.
        _ = InitializeAsync();
    }

    // Minimisée : le WebView2 est masqué et le moteur sait que l'interface
    // n'est plus visible.
    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        var minimized = WindowState == FormWindowState.Minimized;
        // Visibility changes only when it differs from the wanted state, and restoring the window
        // shows the control again.
        if (_webView.Visible == minimized)
            _webView.Visible = !minimized;
        // Recomputed on every resize, so minimising or restoring keeps the engine's flag in step.
        _engine.UiOpen = ShowsInterface;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        base.OnFormClosing(e);
        // A cancellation already set by the base handlers is respected.
        if (e.Cancel)
            return;
        // DoEvents inside SavePendingEdit can deliver a second close request; it is refused unless
        // Windows is shutting down.
        if (_savingBeforeClose)
        {
            // Déjà dans l'attente de la page : seule l'extinction de Windows passe.
            if (e.CloseReason != CloseReason.WindowsShutDown)
                e.Cancel = true;
            return;
        }
        // Runs before _ready drops, because both SavePendingEdit and PostToWeb need _ready to be
        // true.
        SavePendingEdit();
        // From here on, PostEvent and PostToWeb do nothing.
        _ready = false;
        _pageLoaded = false;
        _engine.UiOpen = false;
    }

    // Attente bornée de l'enregistrement : une page gelée ne retient pas la
    // fermeture au-delà du délai, et la file des messages Windows reste pompée.
    private void SavePendingEdit()
    {
        var core = _core;
        // Skipped when the page never loaded or the browser is not set up.
        if (core is null || !_ready || !_pageLoaded)
            return;
        _savingBeforeClose = true;
        try
        {
            var saving = SavePendingEditAsync(core);
            var clock = Stopwatch.StartNew();
            // Polls every 5 ms and pumps messages, so the script result and the continuations
            // posted to this thread can run.
            while (!saving.IsCompleted && clock.ElapsedMilliseconds < PendingSaveTimeoutMs)
            {
                Application.DoEvents();
                if (!saving.IsCompleted)
                    Thread.Sleep(5);
            }
            // On timeout the task is abandoned and closing continues.
            if (!saving.IsCompleted)
                EngineLog.Warn($"Fermeture : la page n'a pas répondu en {PendingSaveTimeoutMs} ms,"
                    + " dernière modification peut-être pas enregistrée");
        }
        finally
        {
            _savingBeforeClose = false;
        }
    }

    private async Task SavePendingEditAsync(CoreWebView2 core)
    {
        try
        {
            // The script result arrives as JSON text. "null" or any non-object fails the cast and
            // counts as nothing pending.
            var pending = JsonNode.Parse(await core.ExecuteScriptAsync(PendingSaveScript))
                as JsonObject;
            if (pending is null)
                return;   // rien en attente
            // ConfigureAwait(false) lets the save finish off the UI thread; the loop above only
            // watches IsCompleted.
            await _engine.HandleAsync("saveProfile", pending).ConfigureAwait(false);
            EngineLog.Info("Fermeture : dernière modification du profil enregistrée");
        }
        catch (Exception ex) when (ex is EngineRequestException or System.Text.Json.JsonException
            or InvalidOperationException or COMException)
        {
            EngineLog.Warn($"Fermeture : dernière modification pas enregistrée ({ex.Message})");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The flags drop first, so a late PostEvent or pump stops posting to the core being
            // released.
            _ready = false;
            _pageLoaded = false;
            var core = _core;
            _core = null;
            if (core is not null)
            {
                // Handlers are detached before the control is disposed.
                core.WebResourceRequested -= OnWebResourceRequested;
                core.WebMessageReceived -= OnWebMessageReceived;
                core.NavigationStarting -= OnNavigationStarting;
                core.NavigationCompleted -= OnNavigationCompleted;
                core.NewWindowRequested -= OnNewWindowRequested;
                core.ProcessFailed -= OnProcessFailed;
            }
            _webView.Dispose();
            _environment = null;
        }
        base.Dispose(disposing);
    }

    private void FitToScreen()
    {
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        if (Width > area.Width || Height > area.Height)
            Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
    }

    private async Task InitializeAsync()
    {
        try
        {
            // The window can be disposed during either await, hence the IsDisposed checks after
            // each one.
            var environment = await CreateEnvironmentAsync();
            if (IsDisposed)
                return;
            _environment = environment;
            await _webView.EnsureCoreWebView2Async(environment);
            if (IsDisposed)
                return;

            var core = _webView.CoreWebView2;
            Configure(core.Settings);
            // "*" with All routes every request through OnWebResourceRequested, which decides how
            // to answer.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += OnWebResourceRequested;
            core.WebMessageReceived += OnWebMessageReceived;
            core.NavigationStarting += OnNavigationStarting;
            core.NavigationCompleted += OnNavigationCompleted;
            core.NewWindowRequested += OnNewWindowRequested;
            core.ProcessFailed += OnProcessFailed;
            // _core and _ready are set only after every handler is attached, and only then does
            // navigation start.
            _core = core;
            _ready = true;
            core.Navigate(AppOrigin);
        }
        catch (Exception ex)
        {
            EngineLog.Error("Ouverture de WebView2", ex);
            if (!IsDisposed)
            {
                // The message text follows the shell's language setting, and the window closes
                // afterwards.
                MessageBox.Show(this, Texts.WebViewFailed(_shell.English()), "Nebula",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
    }

    private async Task<CoreWebView2Environment> CreateEnvironmentAsync()
    {
        Directory.CreateDirectory(_webViewDataDirectory);
        // Up to three attempts, 400 ms apart. If attempts 1 and 2 fail with a COM error, a warning
        // is logged each time; a third failure, or a missing runtime on any attempt, propagates to
        // InitializeAsync.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                return await CoreWebView2Environment.CreateAsync(
                    null, _webViewDataDirectory, null);
            }
            catch (Exception ex) when (attempt < 3
                && ex is not WebView2RuntimeNotFoundException)
            {
                EngineLog.Warn($"WebView2 pas encore prêt (essai {attempt}) : {ex.Message}");
                await Task.Delay(400);
            }
        }
    }

    // Navigateur réduit à l'interface : ni menus, ni outils, ni zoom.
    private static void Configure(CoreWebView2Settings settings)
    {
        settings.AreDefaultContextMenusEnabled = false;
        settings.AreDevToolsEnabled = false;
        settings.AreHostObjectsAllowed = false;
        settings.IsStatusBarEnabled = false;
        settings.IsZoomControlEnabled = false;
        // Réglages de versions récentes de WebView2 : peuvent manquer sur un
        // runtime plus ancien, d'où l'accès tolérant.
        TrySet(() => settings.AreBrowserAcceleratorKeysEnabled = false);
        TrySet(() => settings.IsPinchZoomEnabled = false);
        TrySet(() => settings.IsSwipeNavigationEnabled = false);
        TrySet(() => settings.IsGeneralAutofillEnabled = false);
        TrySet(() => settings.IsPasswordAutosaveEnabled = false);
        TrySet(() => settings.IsReputationCheckingRequired = false);
    }

    private static void TrySet(Action apply)
    {
        try
        {
            apply();
        }
        catch (Exception ex) when (ex is NotImplementedException or InvalidCastException or COMException)
        {
            EngineLog.Warn($"Réglage WebView2 indisponible : {ex.Message}");
        }
    }

    // Seule l'origine de l'application : les ressources viennent de
    // l'assembly, jamais du disque ; 403 hors origine, 404 si absente.
    private void OnWebResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // _environment peut être nul : repli sur l'environnement du sender.
        var environment = _environment ?? EnvironmentOf(sender);
        if (environment is null)
        {
            e.GetDeferral();   // sans environnement, il n'y a rien à répondre
            return;
        }
        // A malformed URI, plain http on AppHost, or any other host all get 403.
        if (!Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, AppHost, StringComparison.OrdinalIgnoreCase))
        {
            e.Response = environment.CreateWebResourceResponse(
                null, 403, "Forbidden", ResponseHeaders);
            return;
        }
        // Only GET and HEAD are served; anything else gets 405.
        if (e.Request.Method is not ("GET" or "HEAD"))
        {
            e.Response = environment.CreateWebResourceResponse(
                null, 405, "Method Not Allowed", ResponseHeaders);
            return;
        }
        // The path is unescaped and its leading slashes removed. "/" maps to index.html and
        // "/docs/" to docs/index.html.
        var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/');
        if (path.Length == 0 || path.EndsWith('/'))
            path += "index.html";
        // A null stream means no embedded resource exists, which is answered with 404.
        var stream = UiResources.Open(path);
        e.Response = stream is null
            ? environment.CreateWebResourceResponse(
                null, 404, "Not Found", ResponseHeaders)
            : environment.CreateWebResourceResponse(stream, 200, "OK",
                "Content-Type: " + UiResources.ContentType(path) + "\r\n" + ResponseHeaders);
    }

    // Lecture tolérante : l'objet COM peut déjà être libéré.
    private static CoreWebView2Environment? EnvironmentOf(object? sender)
    {
        try
        {
            return (sender as CoreWebView2)?.Environment;
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
            return null;
        }
    }

    private async void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages from any origin other than AppOrigin are ignored, as is JSON that fails to
        // parse.
        if (!e.Source.StartsWith(AppOrigin, StringComparison.OrdinalIgnoreCase))
            return;
        JsonNode? message;
        try
        {
            message = JsonNode.Parse(e.WebMessageAsJson);
        }
        catch (System.Text.Json.JsonException)
        {
            return;
        }
        // type is read only when the message is an object with a string "type". Otherwise it is
        // null, and the message still goes to the engine.
        var type = message is JsonObject obj
            && obj["type"] is JsonValue v && v.TryGetValue<string>(out var t) ? t : null;
        var answer = await _engine.HandleMessageAsync(message);
        PostToWeb(answer.ToJsonString());
        // Settings listeners fire only when the answer carries a payload.data object.
        if (type == "setSettings"
            && answer["payload"] is JsonObject payload
            && payload["data"] is JsonObject data)
        {
            SettingsChanged?.Invoke(data);
        }
    }

    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // In-app navigation proceeds. Anything else is cancelled, and it is handed to the shell
        // only when the user started it.
        if (e.Uri.StartsWith(AppOrigin, StringComparison.OrdinalIgnoreCase))
            return;
        e.Cancel = true;
        if (e.IsUserInitiated)
            _shell.OpenUrl(e.Uri);
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;   // jamais de fenêtre secondaire
        if (e.IsUserInitiated)
            _shell.OpenUrl(e.Uri);
    }

    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess)
        {
            EngineLog.Warn("Chargement de l'interface : " + e.WebErrorStatus);
            return;
        }
        // Every successful load, reloads after a renderer failure included, sets _pageLoaded and
        // raises InterfaceLoaded.
        _pageLoaded = true;
        _engine.UiOpen = ShowsInterface;
        InterfaceLoaded?.Invoke();
        _webView.Focus();
        if (!s_startupLogged)
        {
            s_startupLogged = true;
            using var self = Process.GetCurrentProcess();
            // Time from process start to the first successful load, with local time on both sides.
            var ms = (DateTime.Now - self.StartTime).TotalMilliseconds;
            EngineLog.Info($"Interface chargée {ms:F0} ms après le lancement"
                + $" ({UiResources.Count} fichiers embarqués)");
        }
    }

    // Navigateur arrêté : fermeture. Rendu arrêté ou figé : le moteur oublie
    // l'interface et la page est rechargée.
    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        EngineLog.Warn($"Processus WebView2 arrêté : {e.ProcessFailedKind} ({e.Reason})");
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                // BeginInvoke defers Close until the event handler has returned.
                BeginInvoke(new Action(Close));
                break;
            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                // The engine is told the interface is gone before the reload; the next
                // NavigationCompleted marks it loaded again.
                _engine.InterfaceGone();
                _core?.Reload();
                break;
        }
    }

    // Thread UI : la file d'abord, puis la dernière inputFrame.
    private void Pump()
    {
        // Reset before draining, so a post made after this point schedules another pump and
        // nothing is left behind.
        Volatile.Write(ref _pumpScheduled, 0);
        while (_outbox.TryDequeue(out var json))
            PostToWeb(json);
        // The frame is taken last, so it is sent after the queued events, and clearing the slot
        // sends it only once.
        var frame = Interlocked.Exchange(ref _latestFrame, null);
        if (frame is not null)
            PostToWeb(frame);
    }

    private void PostToWeb(string json)
    {
        var core = _core;
        // Same _ready gate as PostEvent, since queued items can still drain after closing has
        // started.
        if (core is null || !_ready)
            return;
        // Pendant la fermeture, l'objet COM peut être déjà libéré : on ignore.
        try
        {
            core.PostWebMessageAsJson(json);
        }
        catch (Exception ex) when (ex is InvalidOperationException or COMException)
        {
        }
    }
}
