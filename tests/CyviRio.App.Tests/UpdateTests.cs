/*
 * Drives the update helpers with no network. UpdateFiles names the exe and its side files (old,
 * trial, refused) under a temp folder. UpdateRestart.ResumeUpdateTrial reads the trial note at
 * startup and decides whether to mark the trial running, roll back to the old exe, keep the note
 * or delete it. The other tests cover how restart argument lists are rebuilt, what makes
 * AutoUpdater wait before applying or downloading, and how ExtractionCleanup picks leftover
 * extraction folders. Each instance owns one fresh temp folder, which Dispose deletes.
 */
using CyviRio.App.Updates;
using Xunit;

namespace CyviRio.App.Tests;

public sealed class UpdateTests : IDisposable
{
    private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TrialStartsThenRollsBackWhenTheNewVersionDied()
    {
        var files = new UpdateFiles(Path.Combine(_dir, "app.exe"));
        File.WriteAllText(files.ExePath, "new");
        File.WriteAllText(files.Old, "old");
        UpdateTrial.Write(files.Trial, new UpdateTrial("1.3.0", "1.2.0", "pending"));

        // This is the first start of the new version while the note says pending. Null means keep
        // running here, and the note is turned into a running trial of 1.3.0.
        Assert.Null(UpdateRestart.ResumeUpdateTrial(files, "1.3.0", ["--minimized", "--after-update"], null));
        Assert.True(UpdateTrial.Read(files.Trial)!.IsRunningTrialOf("1.3.0"));

        // Relancée alors que l'essai tournait encore : l'ancienne version revient et se relance.
        var back = UpdateRestart.ResumeUpdateTrial(files, "1.3.0", ["--data", "d"], null);
        // The returned start info points at the same exe path, which now holds the old content.
        // The rejected build is kept in Refused, and the note records 1.3.0 as refused for 1.2.0.
        Assert.Equal(files.ExePath, back!.FileName);
        Assert.Equal(("old", "new"), (File.ReadAllText(files.ExePath), File.ReadAllText(files.Refused)));
        Assert.Equal("1.3.0", UpdateTrial.Read(files.Trial)!.RefusedVersionFor("1.2.0"));

        // L'ancienne version garde la note ; une autre version l'oublie.
        Assert.Null(UpdateRestart.ResumeUpdateTrial(files, "1.2.0", [UpdateRestart.AfterUpdateFlag], null));
        Assert.True(File.Exists(files.Trial));
        // A version that is neither the trial nor its predecessor deletes the note.
        Assert.Null(UpdateRestart.ResumeUpdateTrial(files, "1.4.0", [], null));
        Assert.False(File.Exists(files.Trial));

        // Ardoise perdue après un remplacement : --after-update et l'ancienne version suffisent.
        File.WriteAllText(files.Old, "old");
        Assert.Null(UpdateRestart.ResumeUpdateTrial(files, "1.4.0", [UpdateRestart.AfterUpdateFlag], "1.2.0"));
        // The rebuilt note names the current version 1.4.0 as running over 1.2.0, the version
        // passed as the last argument.
        Assert.Equal(new UpdateTrial("1.4.0", "1.2.0", "running"), UpdateTrial.Read(files.Trial));

        // As asserted, 20 s of uptime alone does not confirm the trial while 30 s does. With a
        // second value of 3 s, 5 s of uptime already confirms it.
        Assert.False(UpdateTrial.IsConfirmed(TimeSpan.FromSeconds(20), null));
        Assert.True(UpdateTrial.IsConfirmed(TimeSpan.FromSeconds(30), null));
        Assert.True(UpdateTrial.IsConfirmed(TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(3)));
    }

    [Fact]
    public void RelaunchAndRollbackKeepTheUserArguments()
    {
        // A mixed-case flag, --quit and --after-update show how each list treats one-shot flags.
        string[] args = ["--MINIMIZED", "--data", "d", "--quit", "--after-update", "--update-url", "http://localhost/m"];
        // The relaunch list drops --quit and both flags, keeps the other arguments in order, and
        // then appends lowercase --minimized and --after-update.
        Assert.Equal(["--data", "d", "--update-url", "http://localhost/m", "--minimized", "--after-update"],
            UpdateRestart.RelaunchArguments(args));
        // The rollback list keeps the user's arguments as written, --quit included. It moves
        // --after-update to the end.
        Assert.Equal(["--MINIMIZED", "--data", "d", "--quit", "--update-url", "http://localhost/m", "--after-update"],
            UpdateRestart.RollbackArguments(args));
        Assert.Equal("http://localhost/m", UpdateRestart.UpdateUrlOverride(args));
        // A trailing --update-url with no value after it gives null.
        Assert.Null(UpdateRestart.UpdateUrlOverride(["--update-url"]));
    }

    [Fact]
    public void UpdateWaitsForTheWindowMacrosAndLinkedGames()
    {
        var games = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "game.exe" };
        // An idle time equal to the threshold counts as idle below. One second less, with the
        // linked game running, makes the update wait.
        var idle = AutoUpdater.IdleWithGameOpen;
        Assert.Contains("fenêtre", AutoUpdater.ApplyBlocker(true, false, idle, null, games, null));
        Assert.Contains("macro", AutoUpdater.ApplyBlocker(false, true, idle, null, games, null));
        Assert.Contains("premier plan", AutoUpdater.ApplyBlocker(false, false, idle, "GAME.exe", games, "game.exe"));
        Assert.Contains("jeu lié ouvert", AutoUpdater.ApplyBlocker(false, false, idle - TimeSpan.FromSeconds(1), "x.exe", games, "game.exe"));
        Assert.Null(AutoUpdater.ApplyBlocker(false, false, idle, "x.exe", games, "game.exe"));

        // A download waits only while a linked game is in front, compared without regard to case.
        // A null foreground never blocks it.
        Assert.NotNull(AutoUpdater.DownloadBlocker("Game.exe", games));
        Assert.Null(AutoUpdater.DownloadBlocker("x.exe", games));
        Assert.Null(AutoUpdater.DownloadBlocker(null, games));
    }

    [Fact]
    public void CleanupFindsOnlyOldFoldersHoldingNothingButLoaders()
    {
        // Builds an extraction root with one folder per case. The cases are the current folder, a
        // stale folder holding only the loader (one copy nested in x64), a foreign folder with
        // another file, an empty folder, and a young folder dated one hour ahead.
        string root = Path.Combine(_dir, ".net", "app");
        string Folder(string name, params string[] files)
        {
            string path = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(path, file))!);
                File.WriteAllText(Path.Combine(path, file), "x");
            }
            return path;
        }
        string current = Folder("current", ExtractionCleanup.LoaderName);
        string stale = Folder("stale", ExtractionCleanup.LoaderName, Path.Combine("x64", ExtractionCleanup.LoaderName));
        Folder("foreign", ExtractionCleanup.LoaderName, "other.dll");
        Folder("empty");
        string young = Folder("young", ExtractionCleanup.LoaderName);
        Directory.SetLastWriteTimeUtc(young, DateTime.UtcNow.AddHours(1));

        // The search string is a path list: an entry that does not match, then the current folder
        // with a trailing separator. FindExtractionDirectory returns that folder trimmed, because
        // it sits under the .net root and the app name.
        var search = string.Join(Path.PathSeparator.ToString(), Path.Combine(_dir, "elsewhere"), current + Path.DirectorySeparatorChar);
        Assert.Equal(current, ExtractionCleanup.FindExtractionDirectory(search, "app", Path.Combine(_dir, ".net")));
        Assert.Null(ExtractionCleanup.FindExtractionDirectory(search, "other", Path.Combine(_dir, ".net")));

        // The cutoff is 30 minutes ahead, so every folder except young is old enough. Only stale
        // is returned: current is excluded, and foreign and empty do not qualify because they do
        // not hold loader files alone.
        var found = ExtractionCleanup.FindStale(root, current, DateTime.UtcNow.AddMinutes(30));
        Assert.Equal([stale], found);
        // One folder was removed, along with its two loader files.
        Assert.Equal((1, 2L), ExtractionCleanup.Delete(found));
        Assert.False(Directory.Exists(stale));
    }
}
