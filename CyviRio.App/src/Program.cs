using CyviRio.App.Updates;
using CyviRio.Engine;
using CyviRio.Engine.Runtime;

namespace CyviRio.App;

// Démarrage : une instance, le moteur, la fenêtre (sauf --minimized) et l'icône de notification.
internal static class Program
{
    private const int SignalPollMs = 250;

    [STAThread]
    private static void Main(string[] args)
    {
        var options = AppOptions.Parse(args);
        // Avant tout le reste : l'essai d'une mise à jour reprend, ou l'ancienne version revient.
        using var instance = UpdateRestart.OpenSingleInstance(options.InstanceKey, args);
        if (!instance.IsFirst)
        {
            // Déjà lancé : la première instance se montre, ou quitte avec --quit.
            instance.Send(options.Quit ? SingleInstance.QuitSignal : SingleInstance.ShowSignal);
            return;
        }
        if (options.Quit)
            return;

        var dataDirectory = options.DataDirectory ?? EngineOptions.DefaultDataDirectory();
        EngineLog.Configure(Path.Combine(dataDirectory, "logs"));
        ExtractionCleanup.Run(dryRun: options.DataDirectory is not null);

#if NET
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
#endif
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        var shell = new WinFormsShell();
        using var engine = new EngineHost(new EngineOptions { DataDirectory = options.DataDirectory }, shell);
        shell.Engine = engine;
        engine.Start();

        using var icon = LoadIcon();
        MainWindow? window = null;
        using var overlay = OverlayWindow.Attach(engine, options.OverlayDemo);
        engine.EventPosted += (type, payload) => Volatile.Read(ref window)?.PostEvent(type, payload);
        // Appelés depuis le pool de threads : l'arrêt repasse par le fil de l'interface.
        var ui = SynchronizationContext.Current!;
        using var updater = new AutoUpdater(engine, () => Volatile.Read(ref window) is not null,
            () => ui.Post(_ => Application.Exit(), null));
        updater.Start();

        void ShowWindow()   // recréée si elle a été fermée
        {
            var shown = window;
            if (shown is null || shown.IsDisposed)
            {
                var created = shown = new MainWindow(engine, shell, options.WebViewDataDirectory, icon);
                created.FormClosed += (_, _) => Interlocked.CompareExchange(ref window, null, created);
                created.SettingsChanged += updater.SettingsChanged;
                Volatile.Write(ref window, created);
                updater.WindowOpened(created);
                created.Show();
            }
            shown.BringToFrontAndActivate();
        }

        using var menu = new ContextMenuStrip
        {
            Renderer = new DarkMenuRenderer(),
            BackColor = DarkMenuRenderer.Back,
            ForeColor = DarkMenuRenderer.Fore,
        };
        var showItem = menu.Items.Add("", null, (_, _) => ShowWindow());
        var overlayItem = menu.Items.Add("", null, (_, _) => overlay.Toggle());
        var quitItem = menu.Items.Add("", null, (_, _) => Application.Exit());
        void NameItems()   // la langue peut changer dans les réglages
        {
            showItem.Text = Texts.TrayShow(shell.English());
            overlayItem.Text = Texts.TrayOverlay(shell.English());
            quitItem.Text = Texts.TrayQuit(shell.English());
        }
        NameItems();
        menu.Opening += (_, _) => NameItems();
        using var tray = new NotifyIcon
        {
            Icon = icon,
            Text = Texts.AppName,
            ContextMenuStrip = menu,
        };
        tray.Visible = true;

        using var signals = new System.Windows.Forms.Timer { Interval = SignalPollMs };
        signals.Tick += (_, _) =>
        {
            switch (instance.Receive())
            {
                case SingleInstance.ShowSignal: ShowWindow(); break;
                case SingleInstance.QuitSignal: Application.Exit(); break;
            }
        };
        signals.Start();

        if (!options.Minimized)
            ShowWindow();
        if (options.Overlay || options.OverlayDemo)
            overlay.Show();
        Application.Run();

        signals.Stop();
        tray.Visible = false;
        window?.Dispose();
    }

    // Icône vierge embarquée : le dessin manque.
    private static Icon LoadIcon()
    {
        using var stream = typeof(Program).Assembly.GetManifestResourceStream("app.ico")!;
        return new Icon(stream);
    }
}
