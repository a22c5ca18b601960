/*
 * Runs the built app executable as separate processes that share one temporary data folder, to
 * check how instances hand off. A second plain start shows the first instance's window and then
 * exits, and a --quit start ends the running instance. Start launches each process, going through
 * mono when the tests run on Mono, and records it so Dispose can kill any that survive before the
 * folder is deleted. WaitFor polls a condition every 100 ms and gives up after 20 s.
 */
using System.Diagnostics;
using Xunit;

namespace CyviRio.App.Tests;

// Le programme lancé comme par l'utilisateur : une instance par dossier de données.
public sealed class ProgramTests : IDisposable
{
    private readonly string _data = Path.Combine(Path.GetTempPath(), "cyvirio-run-" + Guid.NewGuid().ToString("N"));
    private readonly List<Process> _started = new();

    public void Dispose()
    {
        foreach (var process in _started)
        {
            if (!process.HasExited)
                process.Kill();
            process.Dispose();
        }
        // Every tracked process has exited or been killed by this point, so the folder is deleted
        // last.
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void SecondStartShowsTheFirstAndQuitEndsIt()
    {
        var first = Start("--minimized");
        Assert.True(WaitFor(() => File.Exists(Path.Combine(_data, "settings.json"))
            && Directory.GetFiles(Path.Combine(_data, "profiles"), "*.json").Length == 2));
        // The WebView2 folder is the sign that a window was opened, and a minimized first start
        // must not create it.
        Assert.False(Directory.Exists(Path.Combine(_data, "WebView2")));   // pas de fenêtre

        Assert.True(Start().WaitForExit(20000));
        Assert.True(WaitFor(() => Directory.Exists(Path.Combine(_data, "WebView2"))));   // fenêtre ouverte
        Assert.False(first.HasExited);

        Assert.True(Start("--quit").WaitForExit(20000));
        Assert.True(first.WaitForExit(20000));
    }

    private Process Start(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CyviRio.App.exe");
        var line = $"--data \"{_data}\" " + string.Join(" ", args);
        // Under Mono the exe path becomes the first argument of the mono command, ahead of the
        // data-folder argument.
        var onMono = Type.GetType("Mono.Runtime") is not null;
        var process = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe, onMono ? $"\"{exe}\" {line}" : line)
        {
            UseShellExecute = false,
        })!;
        _started.Add(process);
        return process;
    }

    private static bool WaitFor(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.ElapsedMilliseconds > 20000)
                return false;
            Thread.Sleep(100);
        }
        return true;
    }
}
