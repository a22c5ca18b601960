/*
 * Drives EngineCore by hand on a test clock. Rig feeds keys through InputRouter the way the hook
 * would, advances the core to a given instant, and records each output edge as +id or -id with its
 * time in ms since T. Router and core both use Rig as listener and sink, and the core asks the
 * router whether the user holds an output, so the jump logic can see real presses. Tests compare
 * the recorded edge string, the finished runs and the active job count. The last test instead
 * starts the core on its own thread with the real clock.
 */
using System.Diagnostics;
using CyviRio.Engine.Core;
using CyviRio.Engine.Input;
using CyviRio.Engine.Macros;
using CyviRio.Engine.Output;
using CyviRio.Engine.Profiles;
using Xunit;

namespace CyviRio.Engine.Tests;

/// <summary>Le cœur sur l'horloge de l'essai, les entrées passant par le routeur comme depuis le hook.</summary>
public class CoreTests
{
    /// <summary>
    /// Stopwatch ticks per millisecond, used to turn test milliseconds into timestamps.
    /// </summary>
    private static readonly long Ms = Stopwatch.Frequency / 1000;
    /// <summary>
    /// Input codes whose hex values match the binding ids key:30, key:2e, key:2d and key:2c.
    /// </summary>
    private const int B = 0x30, C = 0x2e, X = 0x2d, Z = 0x2c;

    /// <summary>
    /// Holds a key output and a mouse output. The mouse output is also the jump, which goes down 10
    /// ms after the others, as the next test shows.
    /// </summary>
    private static readonly ActionModel Jump = new() { Kind = "keys", Outputs = ["key:11", "mouse:Right"], Jump = "mouse:Right" };

    [Fact]
    public void OneOutputIsMirroredAndNoneTakesTheInput()
    {
        // The key:2e binding has an empty action, so its press is taken with no output. The pad:A
        // binding only shows that pad bindings are flagged in the snapshot.
        var rig = new Rig(null, Bind("key:30", new() { Kind = "key", Output = "key:1e" }), Bind("key:2e", new()),
            Bind("pad:A", new() { Kind = "key", Output = "key:11" }));
        Assert.True(rig.Key(B, true, 0));
        rig.Key(B, true, 30); // répétition automatique
        rig.Key(B, false, 40);
        Assert.True(rig.Key(C, true, 50));
        rig.Key(C, false, 60);
        // Each repeated down is forwarded again, so the output gets two presses and one release.
        Assert.Equal("+key:1e@0 +key:1e@30 -key:1e@40", rig.Take());
        Assert.True(rig.Router.Snapshot.HasPadBindings);
    }

    [Fact]
    public void HeldOutputsPressTheJumpTenMsLater()
    {
        var rig = new Rig(null, Bind("key:30", Jump));
        rig.Key(B, true, 0);
        // At 9 ms the jump is still pending, and at 10 ms it goes down.
        rig.At(9);
        Assert.Equal("+key:11@0", rig.Take());
        rig.At(10);
        rig.Key(B, false, 20);
        // On release, every held output goes up at the same instant.
        Assert.Equal("+mouse:Right@10 -key:11@20 -mouse:Right@20", rig.Take());
    }

    [Fact]
    public void AJumpAlreadyDownIsLiftedThenPressedFresh()
    {
        var rig = new Rig(null, Bind("key:30", Jump), Bind("key:2e", new() { Kind = "mouse", Output = "mouse:Right" }));
        rig.Key(C, true, 0);
        rig.Key(B, true, 1);
        rig.Key(B, false, 20); // l'autre liaison la tient encore
        // The mouse output bound to C is already down, so at 1 ms the jump lifts it and presses it
        // again at 11 ms. Releasing B then leaves it down for C.
        Assert.Equal("+mouse:Right@0 +key:11@1 -mouse:Right@1 +mouse:Right@11 -key:11@20", rig.Take());

        // Relâché avant le délai : le saut levé revient pour celui qui le tient.
        rig.Key(B, true, 30);
        rig.Key(B, false, 35);
        // B was released at 35 ms, before the jump was due at 40, so the lifted output came back
        // at 35 and nothing happens at 50.
        rig.At(50);
        rig.Key(C, false, 60);
        Assert.Equal("+key:11@30 -mouse:Right@30 -key:11@35 +mouse:Right@35 -mouse:Right@60", rig.Take());

        // Tenu par l'utilisateur lui-même (clic droit non lié, passé au système).
        rig.Router.OnMouseButton(InputIds.MouseRight, true, rig.T + 70 * Ms);
        rig.Key(B, true, 70);
        rig.At(80);
        // The user's own hold is treated like a binding's: the jump is lifted at 70 and pressed
        // again 10 ms later.
        Assert.Equal("+key:11@70 -mouse:Right@70 +mouse:Right@80", rig.Take());
    }

    [Fact]
    public void TextIsBuiltWithItsEnterAndNothingIsTypedWithoutInjection()
    {
        var rig = new Rig(null, Bind("key:30", new() { Kind = "text", Text = "ok", Enter = true }));
        // Text actions are compiled into strokes when the snapshot is built, and they equal what
        // Typer.Build gives.
        var text = Assert.IsType<TextRuntime>(rig.Router.Snapshot.ByInput[B]);
        Assert.Equal(Typer.Build("ok", true), text.Strokes);
        Assert.True(rig.Key(B, true, 0));
        rig.Key(B, false, 10);
        // The press is still taken, but no stroke reaches the Rig sink.
        Assert.Empty(rig.Take());
    }

    [Theory]
    [InlineData(false, "+key:1e@0 -key:1e@20")]
    [InlineData(true, "+key:1e@0 -key:1e@5")]
    public void OncePlaysOnePassThatReleaseCancelsCuts(bool releaseCancels, string expected)
    {
        // Macro m holds key:1e from 0 to 20 ms (see Library). Released at 5 ms, a once trigger
        // plays to the end, unless ReleaseCancels cuts it and lifts the key at 5.
        var rig = new Rig(Library(), Bind("key:30", new() { Kind = "macro", MacroId = "m", ReleaseCancels = releaseCancels }));
        rig.Key(B, true, 0);
        rig.Key(B, false, 5);
        rig.At(100);
        Assert.Equal(expected, rig.Take());
        var run = Assert.Single(rig.Runs);
        Assert.Equal((releaseCancels, false, "m"), (run.Interrupted, run.Test, run.MacroId));
        // On the manual clock, every event lands exactly on its planned time.
        Assert.All(run.Events, e => Assert.Equal(e.PlannedMs, e.ActualMs));
        Assert.Equal(0, rig.Core.ActiveJobCount);
    }

    [Theory]
    [InlineData(60, false, "+key:1e@0 -key:1e@20 +key:1e@50 -key:1e@70")]
    [InlineData(60, true, "+key:1e@0 -key:1e@20 +key:1e@50 -key:1e@60")]
    [InlineData(30, false, "+key:1e@0 -key:1e@20")] // relâché entre deux passes : rien ne repart
    public void RepeatLoopsWhileHeld(int releaseAt, bool releaseCancels, string expected)
    {
        // With RepeatMs at 50, a new pass starts at 50 ms only if the key is still held then. A
        // release at 60 lets the second pass run to 70, or cuts it at 60 with ReleaseCancels. A
        // release at 30 comes before the second pass, so no second pass starts.
        var rig = new Rig(Library(), Bind("key:30",
            new() { Kind = "macro", MacroId = "m", Trigger = "repeat", RepeatMs = 50, ReleaseCancels = releaseCancels }));
        rig.Key(B, true, 0);
        rig.Key(B, false, releaseAt);
        rig.At(300);
        Assert.Equal(expected, rig.Take());
        Assert.Equal(0, rig.Core.ActiveJobCount);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ToggleIgnoresReleaseAndStopsAtOnceOnTheNextPress(bool releaseCancels)
    {
        var rig = new Rig(Library(), Bind("key:30",
            new() { Kind = "macro", MacroId = "m", Trigger = "Toggle", ReleaseCancels = releaseCancels }));
        rig.Key(B, true, 0);
        rig.Key(B, false, 5);
        // A toggle keeps running after release, so one job is still active at 29 ms.
        rig.At(29);
        Assert.Equal(1, rig.Core.ActiveJobCount);
        rig.Key(B, true, 30);
        rig.Key(B, false, 35);
        rig.At(100);
        // Passes follow one another with no gap, so the second one starts at 20 ms. The press at
        // 30 stops it and lifts its key at once.
        Assert.Equal("+key:1e@0 -key:1e@20 +key:1e@20 -key:1e@30", rig.Take());
        Assert.Equal(0, rig.Core.ActiveJobCount);
        Assert.True(rig.Runs[^1].Interrupted);
    }

    [Fact]
    public void StopAllReleasesBindingsAndStopsMacrosAndTestRuns()
    {
        // Macro t is started as a test run and macro o through a binding. Each holds its key from
        // 0 to 100 ms.
        var lib = Library(Macro("t", "key:1f", 0, 100), Macro("o", "key:2f", 0, 100));
        var rig = new Rig(lib, Bind("key:30", new() { Kind = "key", Output = "key:20" }), Bind("key:2e", Jump),
            Bind("key:2d", new() { Kind = "macro", MacroId = "m", Trigger = "toggle" }),
            Bind("key:2c", new() { Kind = "macro", MacroId = "o" }));
        rig.Key(B, true, 0);
        rig.Key(C, true, 0);
        rig.Key(X, true, 0);
        rig.Key(X, false, 1);
        rig.Key(Z, true, 1);
        // A test run of t, posted directly, due at 2 ms with run id 7. Its press shows at 5 ms
        // because the core only handles posts when it is advanced.
        rig.Core.Post(new(CoreCommandKind.TestMacro, 0, rig.T + 2 * Ms, MacroCompiler.Compile(lib.Macros[1]), 7));
        rig.At(5);
        // Three jobs are running: the toggle of m, the once of o and the test run of t.
        Assert.Equal(3, rig.Core.ActiveJobCount);

        // StopAll is handled at the next Advance, so every output goes up at 6 ms. That is before
        // the jump, due at 10 ms, could be pressed.
        rig.Core.Post(new(CoreCommandKind.StopAll, 0, 0));
        rig.At(6);
        rig.At(200);
        Assert.Equal("+key:20@0 +key:11@0 +key:1e@0 +key:2f@1 +key:1f@5 -key:2f@6 -key:11@6 -key:20@6 -key:1f@6 -key:1e@6", rig.Take());
        Assert.Equal(0, rig.Core.ActiveJobCount);
        Assert.Contains(rig.Runs, r => r is { Test: true, Interrupted: true, RunId: 7, MacroId: "t" });

        // Le vrai relâchement arrive encore à sa liaison : Once repart au prochain appui.
        rig.Key(Z, false, 210);
        rig.Key(Z, true, 220);
        // Z was held through StopAll, yet its later release and press start o again.
        Assert.Equal("+key:2f@220", rig.Take());
    }

    [Fact]
    public void ItsOwnThreadWakesOnPostsAndPlaysOnTime()
    {
        var done = new TaskCompletionSource<MacroRunInfo>();
        // Le puits de ce Rig n'est pas lu : le rapport de la passe suffit.
        using var core = new EngineCore(new Rig(null), null, manual: false);
        core.RunCompleted += run => done.TrySetResult(run);
        // With manual set to false the core runs its own thread, and the post below wakes it on
        // the real clock.
        core.Start();
        core.Post(new(CoreCommandKind.TestMacro, 0, Stopwatch.GetTimestamp(), MacroCompiler.Compile(Macro("t", "key:1e", 0, 30)), 3));
        Assert.True(done.Task.Wait(5000));
        var run = done.Task.Result;
        Assert.Equal((3L, true, false), (run.RunId, run.Test, run.Interrupted));
        Assert.Equal([true, false], run.Events.Select(e => e.Down));
        // On the real clock, each event only has to land within one second after its planned time.
        Assert.All(run.Events, e => Assert.InRange(e.ActualMs, e.PlannedMs, e.PlannedMs + 1000));
    }

    private static BindingModel Bind(string input, ActionModel action) => new() { Input = input, Action = action };

    private static MacroModel Macro(string id, string output, int start, int end) => new()
    {
        Id = id,
        Tracks = [new TrackModel { Output = output, Segments = [new SegmentModel(start, end)] }],
    };

    /// <summary>
    /// Macro m, used by most tests, holds key:1e from 0 to 20 ms. Extra macros follow it, so
    /// lib.Macros[1] is the first extra one.
    /// </summary>
    private static MacrosFileModel Library(params MacroModel[] more) => new() { Macros = [Macro("m", "key:1e", 0, 20), .. more] };

    /// <summary>Cœur manuel, routeur et puits qui note chaque sortie avec son instant (ms depuis T).</summary>
    private sealed class Rig : IRouterListener, IOutputSink
    {
        /// <summary>
        /// The base instant is one second of ticks. Event times are offsets from it, so they never
        /// go below zero.
        /// </summary>
        public readonly long T = Stopwatch.Frequency;
        public readonly List<string> Sent = [];
        public readonly List<MacroRunInfo> Runs = [];
        public readonly EngineCore Core;
        public readonly InputRouter Router;

        public Rig(MacrosFileModel? library, params BindingModel[] bindings)
        {
            Core = new EngineCore(this, null, manual: true);
            Core.RunCompleted += Runs.Add;
            Router = new InputRouter(Core, this)
            {
                ModifierProbe = (_, _) => false,
                Snapshot = LiveConfig.Build(new ProfileModel { Bindings = [.. bindings] }, library),
            };
            // Lets the core ask the router which outputs the user is holding, which the jump tests
            // rely on.
            Core.Outputs.HeldByUser = Router.IsHeldByUser;
        }

        public bool Key(int code, bool down, int atMs)
        {
            // OnKey takes an up flag, hence the inversion. The core is then advanced to the same
            // instant, so the resulting outputs are recorded at once.
            bool blocked = Router.OnKey(code, !down, T + atMs * Ms);
            At(atMs);
            return blocked;
        }

        public void At(int ms) => Core.Advance(T + ms * Ms);

        public string Take()
        {
            var text = string.Join(" ", Sent);
            Sent.Clear();
            return text;
        }

        public void Down(int output) => Note("+", output);

        public void Up(int output) => Note("-", output);

        private void Note(string edge, int output)
        {
            // Writes the time as whole milliseconds since T, taken from the core's current
            // instant.
            Sent.Add(edge + InputIds.Format(output) + "@" + (Core.Now - T) / Ms);
        }

        public void OnHotkey()
        {
        }

        public void OnOverlayHotkey()
        {
        }

        public void OnCaptureDone(CaptureRequest capture, int code)
        {
        }
    }
}
