/*
 * Runs a background loop that periodically fetches a signed manifest from one or more allowed
 * addresses. When the manifest names a newer build that is not already running and has not failed
 * before, it becomes the pending update. On later passes the pending update is downloaded, staged
 * and re-verified, then applied only when no window is open, no macro is active and linked games
 * allow it. Applying swaps the exe, launches the new one, watches it briefly and quits. A trial
 * file written before the swap lets the next start either confirm the new version or keep the old
 * exe for rollback. A marker file carries the release notes to the next window that opens.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using CyviRio.App.Interface;
using CyviRio.Engine;
using CyviRio.Engine.Runtime;
using Microsoft.Win32;

namespace CyviRio.App.Updates;

/// <summary>
/// Mises à jour automatiques silencieuses : vérifie le manifeste signé, télécharge
/// l'exe, remplace, redémarre. Le réglage <c>autoUpdate</c> peut être relu à chaud
/// (sans redémarrage) : couper efface la mise à jour déjà préparée.
/// <c>--update-url</c> remplace l'adresse du manifeste (essais).
/// </summary>
internal sealed class AutoUpdater : IDisposable
{
	/// <summary>
	/// Measured from construction (_startTicks), so the time spent confirming a trial and cleaning
	/// up counts toward these 30 s.
	/// </summary>
	internal static readonly TimeSpan StartupDelay = TimeSpan.FromSeconds(30);
	internal static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
	/// <summary>
	/// Poll interval while an update is pending, so the blockers in ApplyBlocker are re-evaluated
	/// every minute instead of every CheckInterval.
	/// </summary>
	internal static readonly TimeSpan PendingRetry = TimeSpan.FromMinutes(1);

	/// <summary>
	/// A macro that completed within the last 10 s counts as still running for ApplyBlocker.
	/// </summary>
	internal static readonly TimeSpan RecentMacro = TimeSpan.FromSeconds(10);
	/// <summary>
	/// While a linked game is running, applying waits until this long has passed since start or
	/// since the last macro.
	/// </summary>
	internal static readonly TimeSpan IdleWithGameOpen = TimeSpan.FromMinutes(10);
	/// <summary>
	/// Caps every wait, so a disabled setting or a distant next check is still re-examined at least
	/// hourly even without a Wake.
	/// </summary>
	private static readonly TimeSpan MaxSleep = TimeSpan.FromHours(1);


	/// <summary>
	/// The new process must stay alive this long after launch, otherwise Apply rolls back.
	/// </summary>
	private const int StartCheckMs = 1500;
	/// <summary>
	/// On the third failed swap the loop is abandoned until the next start; the counter is not
	/// reset anywhere in this class.
	/// </summary>
	private const int MaxSwapFailures = 3;
	/// <summary>Fichier marqueur (dans le dossier de données) pour la notice « mis à jour ».</summary>
	internal const string MarkerFileName = "update-done.json";

	private readonly EngineHost _engine;
	private readonly Func<bool> _windowOpen;
	private readonly Action _quit;
	private readonly string? _urlOverride;
	private readonly string _markerPath;
	private readonly CancellationTokenSource _cts = new();
	private readonly SemaphoreSlim _wake = new(0, 1);
	/// <summary>
	/// Baseline for uptime, idle time and the startup delay, all computed as TickCount64
	/// differences in milliseconds.
	/// </summary>
	private readonly long _startTicks = Environment.TickCount64;
	private IReadOnlyList<Uri> _manifestUrls = Array.Empty<Uri>();
	/// <summary>
	/// Zero means no macro has completed since start. It is written from the engine event and read
	/// by the loop, hence the Volatile accessors.
	/// </summary>
	private long _lastMacroTicks;
	private UpdateFiles? _files;
	private Pending? _pending;
	/// <summary>
	/// Hash of the running exe, computed lazily on the first newer manifest and then reused.
	/// </summary>
	private string? _ownSha256;
	/// <summary>
	/// A version that failed its trial or its launch; a manifest naming it is ignored for the rest
	/// of this run.
	/// </summary>
	private string? _failedVersion;
	/// <summary>
	/// _lastWait and _lastUpToDate hold the last logged message, so a repeated reason is logged
	/// only once.
	/// </summary>
	private string? _lastWait;
	private string? _lastUpToDate;
	private int _swapFailures;
	/// <summary>
	/// Once set, the loop in RunAsync exits after its current pass.
	/// </summary>
	private bool _abandoned;
	private bool _started;
	private bool _disposed;

	// Essai de démarrage : une mise à jour appliquée doit prouver qu'elle démarre avant
	// d'être marquée bonne.
	private readonly object _trialGate = new();
	/// <summary>
	/// Non-null only while this run is an unconfirmed trial. Confirmation and suspension both clear
	/// it under _trialGate, so only one of them ever acts on the trial file.
	/// </summary>
	private UpdateTrial? _trial;
	/// <summary>
	/// Zero until the first interface frame; set once by OnInterfaceLoaded.
	/// </summary>
	private long _interfaceShownTicks;
	private bool _sessionHooked;
	private bool _markerDone;
	private System.Windows.Forms.Timer? _toastTimer;

	public AutoUpdater(EngineHost engine, Func<bool> windowOpen, Action quit)
	{
		_engine = engine;
		_windowOpen = windowOpen;
		_quit = quit;
		// When present, this single address replaces both built-in manifest addresses in
		// Configure.
		_urlOverride = UpdateRestart.UpdateUrlOverride(Environment.GetCommandLineArgs());
		_markerPath = Path.Combine(engine.DataDirectory, MarkerFileName);
	}

	/// <summary>Lance la boucle de vérification en arrière-plan.</summary>
	public void Start()
	{
		// A second call returns at once, so the event subscriptions and the loop exist only once.
		if (_started) return;
		_started = true;
		var exePath = Environment.ProcessPath;
		if (!string.IsNullOrEmpty(exePath))
		{
			_files = new UpdateFiles(exePath);
			var trial = UpdateTrial.Read(_files.Trial);
			// The trial file names this version, so this run must prove it starts. The session-end
			// hook lets a logoff before confirmation put the trial back to pending instead of
			// losing it.
			if (trial is not null && trial.IsRunningTrialOf(AppInfo.Version))
			{
				_trial = trial;
				SystemEvents.SessionEnded += OnSessionEnded;
				_sessionHooked = true;
			}
			else
			{
				// Otherwise the same file may record a version that failed its trial; storing it
				// in _failedVersion makes CheckAsync skip that version.
				var refused = trial?.RefusedVersionFor(AppInfo.Version);
				if (refused is not null)
				{
					_failedVersion = refused; // essai raté déjà connu : pas de nouvel essai pour rien
					EngineLog.Info("Mise à jour : la version " + refused + " s'est arrêtée pendant son essai, elle ne sera pas réinstallée");
				}
			}
		}
		_engine.MacroRunCompleted += OnMacroRun;
		// The loop runs on the thread pool without being awaited; RunAsync catches everything
		// itself.
		_ = Task.Run(RunAsync);
	}

	/// <summary>Réveille la boucle pour relire le réglage autoUpdate à chaud.</summary>
	public void SettingsChanged(JsonObject settings) => Wake();

	/// <summary>Suit l'affichage de l'interface pour l'essai et affiche le message
	/// « mis à jour » une fois l'interface prête, s'il reste un marqueur.</summary>
	public void WindowOpened(MainWindow window)
	{
		// Subscribes before the marker check, so trial tracking works even when there is no notice
		// to show.
		if (Volatile.Read(ref _trial) is not null) window.InterfaceLoaded += OnInterfaceLoaded;
		if (_markerDone || _disposed) return;
		var marker = UpdateMarker.Read(_markerPath);
		// The notice is shown only when the marker names the version now running.
		if (marker is null || !string.Equals(marker.Version, AppInfo.Version, StringComparison.Ordinal))
		{
			if (marker is not null) UpdateMarker.Delete(_markerPath);
			_markerDone = true; // nul (corrompu) ou périmé : jamais réaffiché
			return;
		}
		StopToastTimer();
		// A WinForms timer ticks on the UI thread, so the window can be queried and posted to
		// directly.
		var timer = new System.Windows.Forms.Timer { Interval = 250 };
		_toastTimer = timer;
		int ticks = 0;
		int readyAt = -1;
		timer.Tick += (_, _) =>
		{
			ticks++;
			// 120 ticks of 250 ms give up after 30 s, leaving the marker on disk for a later
			// window.
			if (window.IsDisposed || ticks > 120) // 30 s : abandon
			{
				StopToastTimer();
				return;
			}
			if (!window.ShowsInterface) // pendant l'intro : rien
			{
				readyAt = -1;
				return;
			}
			// readyAt resets whenever the intro comes back. With readyAt = t, ticks t to t+3
			// return and the event is posted at t+4, about 1 s after the interface appears.
			if (readyAt < 0) readyAt = ticks; // l'interface vient de prendre la place
			if (ticks - readyAt < 4) return; // 1 s de grâce après qu'elle est là
			StopToastTimer();
			window.PostEvent("updateApplied", new JsonObject
			{
				["version"] = marker.Version,
				["from"] = marker.From,
				["notes"] = new JsonObject { ["fr"] = marker.NotesFr, ["en"] = marker.NotesEn },
			});
			// The marker is deleted only after posting, so a timer that gave up still leaves the
			// notice for the next opening.
			UpdateMarker.Delete(_markerPath);
			_markerDone = true;
			EngineLog.Info("Mise à jour : message « mis à jour vers la version " + marker.Version + " » affiché");
		};
		timer.Start();
	}

	/// <summary>
	/// Suspending writes an unconfirmed trial back as pending, so quitting early gives the version
	/// another trial on the next start. Cancelling the token ends any delay or wait in RunAsync.
	/// </summary>
	public void Dispose()
	{
		if (_disposed) return;
		_disposed = true;
		_engine.MacroRunCompleted -= OnMacroRun;
		SuspendTrial("Nebula quitte");
		if (_sessionHooked)
		{
			SystemEvents.SessionEnded -= OnSessionEnded;
			_sessionHooked = false;
		}
		StopToastTimer();
		try { _cts.Cancel(); }
		catch (ObjectDisposedException) { }
	}

	/// <summary>Ce qui empêche d'appliquer maintenant (null : rien, on peut). Pur, testable.</summary>
	internal static string? ApplyBlocker(bool windowOpen, bool macroRunning, TimeSpan idleFor,
		string? foregroundExe, IReadOnlySet<string> linkedGames, string? runningLinkedGame)
	{
		// Checked in this order, and the first match is the reason logged. Example: window closed,
		// no macro, a different exe in front, a linked game running, idle 4 min gives the last
		// reason; at 10 min it gives null.
		if (windowOpen) return "fenêtre de Nebula ouverte";
		if (macroRunning) return "macro en cours";
		if (foregroundExe is not null && linkedGames.Contains(foregroundExe))
			return "jeu lié au premier plan (" + foregroundExe + ")";
		if (runningLinkedGame is not null && idleFor < IdleWithGameOpen)
			return "jeu lié ouvert (" + runningLinkedGame + ") et Nebula pas encore inactif";
		return null;
	}

	/// <summary>Ce qui empêche de télécharger maintenant : ne pas pomper la
	/// machine tant qu'un jeu lié est au premier plan. Pur, testable.</summary>
	internal static string? DownloadBlocker(string? foregroundExe, IReadOnlySet<string> linkedGames)
		=> foregroundExe is not null && linkedGames.Contains(foregroundExe)
			? "jeu lié au premier plan (" + foregroundExe + ")"
			: null;

	/// <summary>Compte le dernier lancement de macro (activité récente).</summary>
	private void OnMacroRun(MacroRunInfo run)
		=> Volatile.Write(ref _lastMacroTicks, Environment.TickCount64);

	/// <summary>
	/// The semaphore holds at most one release, so several wakes before the loop waits collapse
	/// into a single early pass.
	/// </summary>
	private void Wake()
	{
		try { if (_wake.CurrentCount == 0) _wake.Release(); }
		catch (SemaphoreFullException) { } // déjà un réveil en attente
		catch (ObjectDisposedException) { } // processus déjà quitté
	}

	private void StopToastTimer()
	{
		// le tick peut rappeler cette méthode : le champ est vidé avant l'arrêt
		var timer = _toastTimer;
		_toastTimer = null;
		if (timer is not null) { timer.Stop(); timer.Dispose(); }
	}

	private async Task RunAsync()
	{
		var ct = _cts.Token;
		try
		{
			// Gives the rest of startup 2 s before touching the marker, the trial and leftover
			// files.
			await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
			NoteRestart();
			if (_files is not null)
			{
				// l'essai se juge AVANT le nettoyage : c'est lui qui décide si l'ancienne
				// version doit redevenir possible (rollback) en cas d'échec
				bool keepOld = Volatile.Read(ref _trial) is not null && !await ConfirmTrialAsync(ct).ConfigureAwait(false);
				await CleanupLeftoversAsync(keepOld, ct).ConfigureAwait(false);
			}
			// A refusal here stops automatic updates for the whole run; settings changes do not
			// revive it.
			var refuse = Configure();
			if (refuse is not null)
			{
				EngineLog.Info("Mises à jour automatiques inactives : " + refuse);
				return;
			}
			// Example: if 5 s have passed since construction, the loop waits 25 s more; if 40 s
			// have passed, it does not wait.
			var initialDelay = StartupDelay
				- TimeSpan.FromMilliseconds(Environment.TickCount64 - _startTicks);
			if (initialDelay > TimeSpan.Zero)
				await Task.Delay(initialDelay, ct).ConfigureAwait(false);

			// Set to now so the first enabled pass checks at once.
			DateTime nextCheck = DateTime.UtcNow;
			while (!ct.IsCancellationRequested && !_abandoned)
			{
				bool? enabled = await AutoUpdateEnabledAsync().ConfigureAwait(false);
				if (enabled is null) return; // moteur fermé : plus rien à faire
				TimeSpan sleep;
				if (enabled == false)
				{
					// relu à chaud : couper efface la mise à jour déjà téléchargée, patienter
					if (_pending is not null || File.Exists(_files!.Staged))
					{
						DropPending();
						EngineLog.Info("Mises à jour automatiques coupées dans les réglages : mise à jour préparée effacée");
					}
					nextCheck = DateTime.UtcNow; // à la prochaine activation : contrôle immédiat
					sleep = MaxSleep;
				}
				else
				{
					if (DateTime.UtcNow >= nextCheck)
					{
						// The next check is scheduled before checking, so a failing check waits
						// the full interval instead of retrying in a tight loop.
						nextCheck = DateTime.UtcNow + CheckInterval;
						await CheckSafelyAsync(ct).ConfigureAwait(false);
					}
					if (_pending is not null && await ProgressSafelyAsync(ct).ConfigureAwait(false))
						return; // la mise à jour a pris : Nebula redémarre
					var untilCheck = nextCheck - DateTime.UtcNow;
					sleep = _pending is not null
						? PendingRetry // guette absence de macro, fenêtre fermée, jeu lié
						: untilCheck < MaxSleep ? untilCheck : MaxSleep;
				}
				// The wait ends on timeout, on Wake or on cancellation; which one it was does not
				// matter, since each pass re-reads everything.
				await WaitAsync(sleep, ct).ConfigureAwait(false);
			}
		}
		catch (OperationCanceledException) { }
		catch (Exception ex) { EngineLog.Error("Mise à jour automatique", ex); }
	}

	private async Task WaitAsync(TimeSpan delay, CancellationToken ct)
	{
		// SemaphoreSlim rejects negative timeouts other than infinite, so a late schedule becomes
		// an immediate pass.
		if (delay < TimeSpan.Zero) delay = TimeSpan.Zero;
		await _wake.WaitAsync(delay, ct).ConfigureAwait(false);
	}

	/// <summary>Efface le téléchargement inachevé, la version retirée après un essai raté, et
	/// (sauf si l'essai de la version actuelle a échoué) le .old. Un fichier encore bloqué
	/// est retenté une vingtaine de secondes, puis laissé au prochain démarrage.</summary>
	private async Task CleanupLeftoversAsync(bool keepOld, CancellationToken ct)
	{
		var files = _files!;
		// The partial download is always discarded at start, because an interrupted file cannot be
		// resumed.
		files.DeleteDownload();
		await DeleteLeftoverAsync(files.Refused, "version retirée après un essai raté supprimée", ct).ConfigureAwait(false);
		// The .old exe is kept when the trial of this version was not confirmed, so a rollback
		// stays possible.
		if (keepOld) return;
		await DeleteLeftoverAsync(files.Old, "ancienne version supprimée", ct).ConfigureAwait(false);
	}

	private static async Task DeleteLeftoverAsync(string path, string done, CancellationToken ct)
	{
		// Up to 12 attempts 2 s apart, about 22 s in all. Cancellation during a delay propagates
		// to RunAsync.
		if (!File.Exists(path)) return;
		// 12 × 2 s : un antivirus peut garder le fichier quelques secondes après l'arrêt du processus
		for (int attempt = 1; attempt <= 12; attempt++)
		{
			if (UpdateFiles.TryDelete(path))
			{
				EngineLog.Info("Mise à jour : " + done + " (" + Path.GetFileName(path) + ")");
				return;
			}
			await Task.Delay(TimeSpan.FromSeconds(2), ct).ConfigureAwait(false);
		}
		EngineLog.Warn("Mise à jour : " + Path.GetFileName(path) + " encore utilisé, suppression au prochain démarrage");
	}

	/// <summary>Attend que l'essai soit confirmé, puis le valide (fichier d'essai supprimé).
	/// false si l'essai a été suspendu entre-temps.</summary>
	private async Task<bool> ConfirmTrialAsync(CancellationToken ct)
	{
		UpdateTrial? trial;
		for (;;)
		{
			// Polls every 250 ms, passing uptime and the time since the interface was shown (null
			// before the first frame) to UpdateTrial.IsConfirmed, which decides.
			long now = Environment.TickCount64;
			long interfaceShown = Interlocked.Read(ref _interfaceShownTicks);
			if (UpdateTrial.IsConfirmed(TimeSpan.FromMilliseconds(now - _startTicks),
				interfaceShown == 0 ? null : TimeSpan.FromMilliseconds(now - interfaceShown)))
				break;
			if (Volatile.Read(ref _trial) is null) return false; // Nebula en train de quitter
			await Task.Delay(250, ct).ConfigureAwait(false);
		}
		// Whichever of confirmation or SuspendTrial takes the lock first wins; the other then sees
		// a null _trial.
		lock (_trialGate)
		{
			trial = _trial;
			if (trial is null) return false;
			_trial = null;
			// Removing the trial file is what marks the new version as good for later starts.
			UpdateTrial.Delete(_files!.Trial);
		}
		var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64 - _startTicks);
		EngineLog.Info($"Mise à jour {trial.Version} confirmée : démarrage réussi ({uptime.TotalSeconds:F0} s" +
			(Interlocked.Read(ref _interfaceShownTicks) != 0 ? ", interface affichée)" : ")"));
		return true;
	}

	/// <summary>
	/// Rewrites the trial as pending so the next start runs the trial again. I/O errors are only
	/// logged, because this runs from Dispose and from the session-end event.
	/// </summary>
	private void SuspendTrial(string reason)
	{
		lock (_trialGate)
		{
			var trial = _trial;
			if (trial is null || _files is null) return;
			_trial = null;
			try
			{
				UpdateTrial.Write(_files.Trial, trial with { State = "pending" });
				EngineLog.Info($"Mise à jour : {reason} avant la confirmation de la version {trial.Version}, essai repris au prochain démarrage");
			}
			catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
			{ EngineLog.Error("Mise à jour : suspension de l'essai", ex); }
		}
	}

	private void OnSessionEnded(object? sender, SessionEndedEventArgs e)
		=> SuspendTrial("fin de la session Windows");

	/// <summary>Première image d'interface. Idempotent : premier relevé gardé.</summary>
	private void OnInterfaceLoaded()
		=> Interlocked.CompareExchange(ref _interfaceShownTicks, Environment.TickCount64, 0);

	/// <summary>Note le redémarrage après une mise à jour ; un marqueur d'une autre
	/// version est effacé.</summary>
	private void NoteRestart()
	{
		var marker = UpdateMarker.Read(_markerPath);
		if (marker is null) return;
		if (string.Equals(marker.Version, AppInfo.Version, StringComparison.Ordinal))
		{
			if (UpdateRestart.HasFlag(Environment.GetCommandLineArgs(), UpdateRestart.AfterUpdateFlag))
				EngineLog.Info("Redémarré après la mise à jour " + marker.From + " → " + marker.Version);
		}
		else
			UpdateMarker.Delete(_markerPath); // marqueur périmé
	}

	/// <summary>Vérifie les préconditions. Retourne la raison d'abstention (null : on y va).</summary>
	private string? Configure()
	{
		if (_files is null) return "chemin de l'exe inconnu";
		// A single-file published app reports an empty Assembly.Location; a path means a normal
		// build, which is not updated.
		if (!string.IsNullOrEmpty(typeof(AutoUpdater).Assembly.Location))
			return "pas un exe publié en fichier unique (développement)";
		var uris = new List<Uri>();
		// By default the worker address is tried before the main one; empty entries are skipped,
		// but a single disallowed address refuses updates altogether.
		foreach (var raw in _urlOverride is not null
			? new[] { _urlOverride }
			: new[] { AppInfo.UpdateWorkerManifestUrl, AppInfo.UpdateManifestUrl })
		{
			if (raw.Length == 0) continue;
			if (!UpdatePolicy.TryGetAllowedUrl(raw, out var uri))
				return "adresse du manifeste refusée (https obligatoire, http seulement vers localhost)";
			uris.Add(uri);
		}
		if (uris.Count == 0) return "aucune adresse de manifeste (AppInfo.UpdateManifestUrl vide)";
		if (!UpdateSignature.IsValidPublicKey(AppInfo.UpdatePublicKey))
			return "aucune clé publique valide (AppInfo.UpdatePublicKey)";
		_manifestUrls = uris;
		EngineLog.Info("Mises à jour automatiques : manifeste "
			+ string.Join(", ", uris.Select(u => u.GetLeftPart(UriPartial.Path)))
			+ (_urlOverride is not null ? " (--update-url)" : ""));
		return null;
	}

	/// <summary>Le réglage lu à chaud. null : moteur fermé, on s'arrête.</summary>
	private async Task<bool?> AutoUpdateEnabledAsync()
	{
		try
		{
			var settings = await _engine.HandleAsync("getSettings").ConfigureAwait(false);
			// Only an explicit boolean false disables updates. A missing, non-boolean or true
			// value counts as enabled; for example "no" as a string still enables them.
			return settings?["autoUpdate"] is not JsonValue v
				|| !v.TryGetValue<bool>(out bool enabled)
				|| enabled;
		}
		catch (EngineRequestException) { return null; }
	}

	// Chaque étape connue se dit en clair. Rien ne remonte au-delà de RunAsync.
	private async Task CheckSafelyAsync(CancellationToken ct)
	{
		try { await CheckAsync(ct).ConfigureAwait(false); }
		catch (UpdateRejectedException ex) { EngineLog.Warn("Mise à jour refusée : " + ex.Message); }
		catch (HttpRequestException ex) { EngineLog.Info("Mises à jour : serveur injoignable (" + ex.Message + ")"); }
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{ EngineLog.Info("Mises à jour : délai dépassé"); }
		catch (Exception ex) when (ex is not OperationCanceledException)
		{ EngineLog.Error("Vérification des mises à jour", ex); }
	}

	private async Task CheckAsync(CancellationToken ct)
	{
		// Les adresses sont essayées dans l'ordre : la première qui fournit un manifeste
		// valide l'emporte.
		var (manifest, json) = await UpdateSources.FirstSuccessAsync(
			_manifestUrls,
			async (uri, token) =>
			{
				// Each address attempt gets its own client, disposed when that attempt ends.
				using var http = new UpdateHttp(null, _engine.NoteServerTime);
				var document = await http.GetManifestAsync(uri, token).ConfigureAwait(false);
				// The raw manifest bytes are kept with the parsed result so they can be staged
				// beside the downloaded exe.
				return (UpdateManifest.ParseAndVerify(document, AppInfo.UpdatePublicKey), document);
			},
			(uri, ex) => EngineLog.Info($"Mises à jour : {uri.Host} a échoué ({ex.Message}), essai de l'adresse suivante"),
			ct).ConfigureAwait(false);

		// Not newer, for example after the online version was rolled back: anything pending or
		// staged is dropped.
		if (!UpdateVersion.IsNewer(manifest.Version, AppInfo.Version))
		{
			if (_lastUpToDate != manifest.Version)
			{
				_lastUpToDate = manifest.Version;
				EngineLog.Info($"Mises à jour : {AppInfo.Name} {AppInfo.Version} est à jour (version en ligne : {manifest.Version})");
			}
			DropPending(); // plus rien à installer : une mise à jour préparée est effacée
			return;
		}
		// Skips a version known to fail, and a manifest whose hash matches the pending one, so the
		// pending Staged flag is not reset.
		if (string.Equals(manifest.Version, _failedVersion, StringComparison.Ordinal)
			|| _pending is not null && string.Equals(_pending.Manifest.Sha256, manifest.Sha256, StringComparison.Ordinal))
			return;
		// l'exe qui tourne = déjà cette version (compilation non relancée) : rien à faire,
		// le redémarrage ramènerait le même fichier
		_ownSha256 ??= UpdateFiles.Sha256OfFile(_files!.ExePath);
		if (string.Equals(manifest.Sha256, _ownSha256, StringComparison.Ordinal))
		{
			if (_lastUpToDate != manifest.Version) // signale une fois (compilation non relancée ?)
			{
				_lastUpToDate = manifest.Version;
				EngineLog.Warn("Mises à jour : le fichier de la version " + manifest.Version + " est celui qui tourne déjà (exe pas recompilé ?)");
			}
			return;
		}
		// Replaces any older pending update with Staged false, so ProgressAsync re-examines the
		// staged files.
		_pending = new Pending(manifest, json);
		// Cleared so that the first wait reason for the new update is logged.
		_lastWait = null;
		EngineLog.Info($"Mise à jour disponible : {AppInfo.Version} → {manifest.Version} ({manifest.Size} octets)");
	}

	private void DropPending()
	{
		_pending = null;
		_files?.DeleteStaged();
	}

	/// <returns>true si la mise à jour a pris (prochaine boucle : on s'arrête).</returns>
	private async Task<bool> ProgressSafelyAsync(CancellationToken ct)
	{
		// Every failure discards the download and the pending update, so a later check can
		// recreate it from scratch; the loop then continues.
		try { return await ProgressAsync(ct).ConfigureAwait(false); }
		catch (UpdateRejectedException ex) { EngineLog.Warn("Mise à jour refusée : " + ex.Message); _files?.DeleteDownload(); _pending = null; }
		catch (HttpRequestException ex) { EngineLog.Info("Mises à jour : téléchargement interrompu (" + ex.Message + ")"); _files?.DeleteDownload(); _pending = null; }
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{ EngineLog.Info("Mises à jour : téléchargement trop long, abandonné"); _files?.DeleteDownload(); _pending = null; }
		catch (Exception ex) when (ex is not OperationCanceledException)
		{ EngineLog.Error("Mise à jour", ex); _files?.DeleteDownload(); _pending = null; }
		return false;
	}

	private async Task<bool> ProgressAsync(CancellationToken ct)
	{
		var pending = _pending!;
		var files = _files!;
		// ce qui a déjà été téléchargé avant un redémarrage : relu AVEC le contrôle complet
		if (!pending.Staged
			&& files.LoadStaged(AppInfo.UpdatePublicKey, AppInfo.Version, out _) is { } saved
			&& string.Equals(saved.Sha256, pending.Manifest.Sha256, StringComparison.Ordinal))
		{
			pending.Staged = true;
			EngineLog.Info("Mise à jour " + saved.Version + " déjà téléchargée et revérifiée");
		}
		var games = await ReadGamesAsync().ConfigureAwait(false);
		// Engine unreachable: nothing is decided this pass.
		if (games.EngineDown) return false;
		if (!pending.Staged)
		{
			var reason = DownloadBlocker(games.Foreground, games.Linked);
			if (reason is not null)
			{
				NoteWait("téléchargement en attente : " + reason);
				return false;
			}
			// dossier en lecture seule (Nebula dans Program Files sans admin) : mieux vaut
			// laisser tomber que de re-télécharger puis découvrir l'échec au remplacement
			if (!files.CanWriteFolder(out var why))
			{
				// An unwritable folder cannot take the swap, so the loop stops until the next
				// start.
				EngineLog.Warn("Mise à jour abandonnée : le dossier de l'exe n'est pas inscriptible (" + files.Folder + ") : " + why);
				_abandoned = true;
				_pending = null;
				return false;
			}
			// DownloadAsync receives the expected size and SHA-256 from the signed manifest.
			using (var http = new UpdateHttp(null, _engine.NoteServerTime))
				await http.DownloadAsync(pending.Manifest.Url, files.Download,
					pending.Manifest.Size, pending.Manifest.Sha256, ct).ConfigureAwait(false);
			// Staging saves the manifest bytes, which later LoadStaged calls verify again.
			files.Stage(pending.Json);
			pending.Staged = true;
			EngineLog.Info($"Mise à jour {pending.Manifest.Version} téléchargée et vérifiée (signature, taille, SHA-256)");
			// Read again because the download may have taken long enough for the game state to
			// change.
			games = await ReadGamesAsync().ConfigureAwait(false);
			if (games.EngineDown) return false;
		}
		long now = Environment.TickCount64;
		long lastMacro = Volatile.Read(ref _lastMacroTicks);
		// Counts as running if jobs are active now or a macro completed within RecentMacro.
		bool macroRunning = _engine.Core.ActiveJobCount > 0
			|| lastMacro != 0 && now - lastMacro < RecentMacro.TotalMilliseconds;
		// inactif depuis le démarrage ou la dernière macro
		var idleFor = TimeSpan.FromMilliseconds(now - Math.Max(_startTicks, lastMacro));
		var block = ApplyBlocker(_windowOpen(), macroRunning, idleFor,
			games.Foreground, games.Linked, games.Running);
		if (block is not null)
		{
			NoteWait("mise à jour " + pending.Manifest.Version + " prête, en attente : " + block);
			return false;
		}
		return Apply(pending);
	}

	private void NoteWait(string reason)
	{
		if (reason != _lastWait)
		{
			_lastWait = reason;
			EngineLog.Info("Mises à jour : " + reason);
		}
	}

	/// <summary>Swap, démarrage du nouvel exe surveillé 1,5 s, puis arrêt de Nebula.
	/// true si la mise à jour a pris.</summary>
	private bool Apply(Pending pending)
	{
		var files = _files!;
		// Re-verifies the staged files immediately before the swap, since they sat on disk while
		// the update waited.
		var staged = files.LoadStaged(AppInfo.UpdatePublicKey, AppInfo.Version, out var why);
		if (staged is null || !string.Equals(staged.Sha256, pending.Manifest.Sha256, StringComparison.Ordinal))
		{
			EngineLog.Warn("Mise à jour : fichier préparé refusé (" + (why ?? "autre version") + "), nouveau téléchargement plus tard");
			_pending = null;
			return false;
		}
		// le marqueur « message à l'ouverture » s'écrit AVANT le remplacement ; il est
		// effacé si le remplacement ou le démarrage échoue
		UpdateMarker.Write(_markerPath, staged, AppInfo.Version);
		// L'essai doit exister AVANT le swap : le nouvel exe peut démarrer tout de suite.
		// « pending » = pas encore confirmé.
		var trialWritten = new UpdateTrial(staged.Version, AppInfo.Version, "pending");
		Process? child = null;
		try
		{
			UpdateTrial.Write(files.Trial, trialWritten);
			files.Swap(); // le temporaire a été revérifié juste avant
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			UpdateMarker.Delete(_markerPath);
			UpdateTrial.Delete(files.Trial);
			// Both files written for this attempt are removed above, so a later retry starts from
			// the same state.
			if (++_swapFailures >= MaxSwapFailures)
			{
				// Windows ou un antivirus garde l'exe : à force on laisse tomber jusqu'à
				// un nouveau démarrage plutôt que de saturer le journal et le disque
				EngineLog.Warn("Mise à jour abandonnée jusqu'au prochain démarrage : remplacement de l'exe impossible (" + ex.Message + ")");
				_abandoned = true;
				_pending = null;
			}
			else EngineLog.Warn("Mise à jour : remplacement de l'exe impossible pour l'instant (" + ex.Message + ")");
			return false;
		}
		try
		{
			// Relaunches the swapped exe with this process's arguments, without its own path.
			child = Process.Start(UpdateRestart.RelaunchInfo(files.ExePath, Environment.GetCommandLineArgs().Skip(1)))
				?? throw new InvalidOperationException("aucun processus lancé");
			// WaitForExit returning true means the new process ended within 1.5 s, which is
			// treated as a failed start.
			if (child.WaitForExit(StartCheckMs))
				throw new InvalidOperationException("le nouvel exe s'est arrêté aussitôt (code " + child.ExitCode + ")");
		}
		catch (Exception ex)
		{
			// ceinture et bretelles : l'ancien exe revient à sa place
			EngineLog.Error("Mise à jour : la version " + staged.Version + " ne démarre pas, retour à la version " + AppInfo.Version, ex);
			bool restored = false;
			try
			{
				// A refused state is recorded only if the old exe is back in place; the next start
				// reads it through RefusedVersionFor.
				files.Rollback();
				restored = true;
			}
			catch (Exception rex)
			{
				EngineLog.Error("Mise à jour : remise en place de l'ancien exe", rex);
			}
			if (restored)
			{
				try { UpdateTrial.Write(files.Trial, trialWritten with { State = "refused" }); }
				catch (Exception trex) when (trex is IOException or UnauthorizedAccessException)
				{ EngineLog.Error("Mise à jour : version refusée pas notée", trex); }
			}
			UpdateMarker.Delete(_markerPath);
			// Blocks the same version for the rest of this run, even if the manifest keeps
			// offering it.
			_failedVersion = staged.Version;
			_pending = null;
			return false;
		}
		finally { child?.Dispose(); }

		// les macros encore en cours ont jusqu'à 20 s pour finir avant que Nebula quitte
		var settle = Stopwatch.StartNew();
		// Blocks the loop thread for at most 20 s, polling every 50 ms, before quitting
		// regardless.
		while (_engine.Core.ActiveJobCount > 0 && settle.ElapsedMilliseconds < 20000)
			Thread.Sleep(50);

		EngineLog.Info($"Mise à jour {AppInfo.Version} → {staged.Version} appliquée : redémarrage de {AppInfo.Name}");
		// Quitting and returning true makes RunAsync exit without another pass.
		_quit();
		return true;
	}

	/// <summary>
	/// Staged is the only mutable part; it records that the files next to the exe hold this
	/// manifest's download.
	/// </summary>
	private sealed class Pending(UpdateManifest manifest, byte[] json)
	{
		public UpdateManifest Manifest { get; } = manifest;
		public byte[] Json { get; } = json;
		public bool Staged { get; set; }
	}

	private async Task<Games> ReadGamesAsync()
	{
		// Case-insensitive, so foreground and running checks match exe names regardless of case.
		var linked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		string? foreground = null;
		try
		{
			if (await _engine.HandleAsync("listProfiles").ConfigureAwait(false) is JsonArray profiles)
				foreach (var node in profiles)
					if (node?["games"] is JsonArray games)
						foreach (var g in games)
							if (g is JsonValue v && v.TryGetValue<string>(out var exe) && !string.IsNullOrWhiteSpace(exe))
								linked.Add(exe);
			if (await _engine.HandleAsync("getState").ConfigureAwait(false) is JsonObject state
				&& state["foregroundExe"] is JsonValue f && f.TryGetValue<string>(out var fg))
				foreground = fg;
		}
		catch (EngineRequestException) { return new Games(linked, null, null, true); }
		string? running = null;
		// Only the first running linked game is reported, which is enough for ApplyBlocker.
		foreach (var exe in linked)
			if (IsProcessRunning(exe)) { running = exe; break; }
		return new Games(linked, foreground, running, false);
	}

	private sealed record Games(HashSet<string> Linked, string? Foreground, string? Running, bool EngineDown);

	private static bool IsProcessRunning(string exe)
	{
		// GetProcessesByName attend le nom sans extension
		var found = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
		// Only the count is needed, so every returned Process is disposed at once.
		foreach (var p in found) p.Dispose();
		return found.Length > 0;
	}
}
