/*
 * Runs the startup steps that follow an update and decides whether the new version keeps running.
 * OpenSingleInstance takes the single-instance lock, and when launched with --after-update it
 * waits up to a minute for the previous process to release that lock. It then reads the trial
 * slate next to the executable, through ResumeUpdateTrial, before any other startup work. From the
 * slate it marks the new version as running, or restores the old executable and relaunches it, or
 * deletes the slate. RelaunchArguments and RollbackArguments both end the argument list with
 * --after-update, so the next process always waits for this one to exit.
 */
using System.Diagnostics;
using CyviRio.App.Interface;
using CyviRio.Engine;
using CyviRio.Engine.Runtime;

namespace CyviRio.App.Updates;

/// <summary>
/// Redémarrage et essai de la version de remplacement. Le processus actuel sort et
/// le nouveau attend que l'instance précédente soit libérée.
/// L'ancienne version n'est oubliée que lorsque cyviRio prouve avoir fini de démarrer.
/// </summary>
internal static class UpdateRestart
{
    public const string AfterUpdateFlag = "--after-update";
    public const string UpdateUrlOption = "--update-url";
    public const string QuitFlag = "--quit";

    /// <summary>
    /// Upper bound for the retry loop in OpenSingleInstance; at 200 ms per try that is about 300
    /// attempts before it returns an instance whose IsFirst is still false.
    /// </summary>
    private static readonly TimeSpan WaitForPrevious = TimeSpan.FromSeconds(60);

    public static SingleInstance OpenSingleInstance(string key, string[] args)
    {
        var instance = new SingleInstance(key);
        // Only a relaunch after an update waits; an ordinary second launch gets its non-first
        // instance back at once.
        if (!instance.IsFirst && HasFlag(args, AfterUpdateFlag))
        {
            var sw = Stopwatch.StartNew();
            while (!instance.IsFirst && sw.Elapsed < WaitForPrevious)
            {
                // Each retry disposes the failed instance before sleeping and then creates a fresh
                // one, so only one SingleInstance is held at a time.
                instance.Dispose();
                Thread.Sleep(200);
                instance = new SingleInstance(key);
            }
        }

        // A launch carrying --quit, or one that never got the lock, leaves the trial slate
        // untouched.
        if (instance.IsFirst && !HasFlag(args, QuitFlag))
        {
            // Un processus arrêté entre remplacement et confirmation revient à
            // l'ancienne version. Cette reprise vient avant tout le reste du
            // démarrage.
            var previous = ResumeUpdateTrial(args);
            if (previous is not null)
            {
                // The lock is released before the old version starts; that process also carries
                // --after-update, so it waits in the loop above until this one exits.
                instance.Dispose();
                StartPreviousAndExit(previous);
            }
        }

        return instance;
    }

    public static bool HasFlag(IEnumerable<string> args, string flag)
        => args.Any(a => string.Equals(a, flag, StringComparison.OrdinalIgnoreCase));

    public static string? UpdateUrlOverride(IReadOnlyList<string> args)
    {
        // The loop stops one short of the end so a value always follows; "--update-url" given as
        // the last argument yields null, and only the first occurrence counts.
        for (var i = 0; i < args.Count - 1; i++)
        {
            if (string.Equals(args[i], UpdateUrlOption, StringComparison.OrdinalIgnoreCase))
            {
                return args[i + 1];
            }
        }

        return null;
    }

    public static List<string> RelaunchArguments(IEnumerable<string> originalArgs)
    {
        var args = new List<string>();
        foreach (var arg in originalArgs)
        {
            // Existing copies of the three flags are dropped so each appears once, at the end:
            // ["--minimized","x"] becomes ["x","--minimized","--after-update"].
            if (!string.Equals(arg, "--minimized", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(arg, QuitFlag, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(arg, AfterUpdateFlag, StringComparison.OrdinalIgnoreCase))
            {
                args.Add(arg);
            }
        }

        args.Add("--minimized");
        args.Add(AfterUpdateFlag);
        return args;
    }

    public static List<string> RollbackArguments(IEnumerable<string> originalArgs)
    {
        // Unlike RelaunchArguments, --minimized and --quit are kept as given; only --after-update
        // is deduplicated.
        var args = originalArgs
            .Where(a => !string.Equals(a, AfterUpdateFlag, StringComparison.OrdinalIgnoreCase))
            .ToList();
        args.Add(AfterUpdateFlag);
        return args;
    }

    public static ProcessStartInfo RelaunchInfo(
        string exePath,
        IEnumerable<string> originalArgs)
        => StartInfo(exePath, RelaunchArguments(originalArgs));

    private static ProcessStartInfo? ResumeUpdateTrial(string[] args)
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath))
        {
            return null;
        }

        var files = new UpdateFiles(exePath);
        // Continues only if a slate exists, or if this is a relaunch after an update and the old
        // file is still present, which covers a slate that was never written.
        if (!File.Exists(files.Trial)
            && (!HasFlag(args, AfterUpdateFlag) || !File.Exists(files.Old)))
        {
            return null;
        }

        // Logging is configured here because this runs before the rest of startup; the marker's
        // From supplies the previous version for a synthesized slate.
        var options = AppOptions.Parse(args);
        var dataDirectory = options.DataDirectory ?? EngineOptions.DefaultDataDirectory();
        EngineLog.Configure(Path.Combine(dataDirectory, "logs"));
        var marker = UpdateMarker.Read(Path.Combine(dataDirectory, AutoUpdater.MarkerFileName));
        return ResumeUpdateTrial(files, AppInfo.Version, args, marker?.From);
    }

    /// <summary>
    /// Décide quoi faire d'un essai d'après son ardoise : le démarrer, revenir à
    /// l'ancienne version ou l'oublier. Extrait de <see cref="ResumeUpdateTrial(string[])"/>
    /// pour que ça se teste sans processus ni fichier réels.
    /// </summary>
    internal static ProcessStartInfo? ResumeUpdateTrial(
        UpdateFiles files,
        string version,
        IReadOnlyList<string> args,
        string? previousVersion)
    {
        var state = UpdateTrial.Read(files.Trial);

        // With no readable slate after an update, a pending one is built; a missing previous
        // version becomes "", which Shown prints as "précédente".
        if (state is null && HasFlag(args, AfterUpdateFlag) && File.Exists(files.Old))
        {
            state = new UpdateTrial(version, previousVersion ?? "", "pending");
        }

        var start = UpdateTrial.Decide(state, version);
        // Decide's result is ignored without a state; a trial file that Read could not turn into a
        // state is deleted.
        if (state is null)
        {
            if (File.Exists(files.Trial))
            {
                UpdateTrial.Delete(files.Trial);
            }

            return null;
        }

        switch (start)
        {
            case TrialStart.Attempt:
                try
                {
                    // The slate is switched to "running" before the new version finishes starting,
                    // so the next launch reads this state and passes it to Decide again.
                    UpdateTrial.Write(files.Trial, state with {State = "running"});
                    EngineLog.Info(
                        $"Mise à jour {Shown(state.From)} → {version} : essai de la nouvelle version, "
                        + "l'ancienne est gardée jusqu'au démarrage confirmé");
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    EngineLog.Error(
                        "Mise à jour : début de l'essai (l'ancienne version ne pourra pas revenir)",
                        ex);
                }

                // Returning null lets this process carry on starting as the new version.
                return null;

            case TrialStart.Cancelled:
                // Arrêtée en cours d'essai, et l'ancienne version est là : on y revient.
                try
                {
                    files.RevertToOld();
                }
                catch (FileNotFoundException)
                {
                    EngineLog.Warn(
                        "Mise à jour : la version " + version
                        + " s'est arrêtée avant d'être confirmée, mais l'ancienne version n'existe "
                        + "plus : la version " + version + " reste");
                    UpdateTrial.Delete(files.Trial);
                    return null;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // L'ardoise reste en « essai » et l'ancienne version est encore
                    // dans le dossier, alors la prochaine ouverture recommence.
                    EngineLog.Error(
                        "Mise à jour : retour à la version " + Shown(state.From)
                        + " impossible, nouvel essai au prochain lancement", ex);
                    return null;
                }

                try
                {
                    // The "refused" state is written only after the revert succeeded; a failed
                    // write is logged but the rollback still proceeds.
                    UpdateTrial.Write(files.Trial, state with {State = "refused"});
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    EngineLog.Error("Mise à jour : version refusée pas notée", ex);
                }

                EngineLog.Warn(
                    $"Mise à jour : la version {version} s'est arrêtée avant d'être confirmée (plantage ou arrêt "
                    + $"brutal) : retour à la version {Shown(state.From)}, relancée ; la version {version} ne sera pas réinstallée");
                // The old executable is relaunched from the same path with the current arguments,
                // so it waits for this process's lock.
                return StartInfo(files.ExePath, RollbackArguments(args));

            case TrialStart.Forget:
                UpdateTrial.Delete(files.Trial);
                return null;

            default:
                // Rien à faire maintenant.
                return null;
        }
    }

    /// <summary>
    /// Both paths end in Environment.Exit: code 1 if starting the old version threw, 0 otherwise.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void StartPreviousAndExit(ProcessStartInfo previous)
    {
        try
        {
            // Disposing the Process object only drops the handle; the child keeps running.
            Process.Start(previous)?.Dispose();
        }
        catch (Exception ex)
        {
            EngineLog.Error(
                "Mise à jour : relance de l'ancienne version (elle démarrera au prochain lancement)", ex);
            Environment.Exit(1);
        }

        Environment.Exit(0);
    }

    private static ProcessStartInfo StartInfo(string exePath, List<string> args)
    {
        // The working directory is inherited, and ArgumentList passes each argument separately, so
        // values containing spaces need no quoting.
        var info = new ProcessStartInfo(exePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Environment.CurrentDirectory,
        };

        foreach (var arg in args)
        {
            info.ArgumentList.Add(arg);
        }

        return info;
    }

    private static string Shown(string version) => version.Length > 0 ? version : "précédente";
}
