using CyviRio.Engine.Input;

namespace CyviRio.Engine.Profiles;

/// Cleans a profile that arrived from someone else before it is written or
/// pushed: removes what presses the Windows key, drops system programs from
/// its games and switches off keys-everywhere. Also finds the Windows combos
/// it can press and the games it claims from other profiles.
internal static class ImportGuard
{
    // Windows combos a profile can press, as reported to the importer.
    public const string ComboCtrlEsc = "ctrlEsc";
    public const string ComboCtrlShiftEsc = "ctrlShiftEsc";
    public const string ComboAltTab = "altTab";
    public const string ComboAltEsc = "altEsc";
    public const string ComboAltSpace = "altSpace";
    public const string ComboAltF4 = "altF4";
    public const string ComboShiftF10 = "shiftF10";
    public const string ComboMenu = "menu";

    private const int KeyTab = 15;
    private const int KeySpace = 57;
    private const int KeyF4 = 62;
    private const int KeyF10 = 68;
    private const int KeyMenu = 349;

    // Only these keys can spell one of those combos. A profile
    // bound to the rest can never produce them, so it gets no report.
    private static bool CanBeDangerous(int key) =>
        key is InputIds.KeyEscape or KeyTab or KeySpace
            or KeyF4 or KeyF10 or KeyMenu;

    // Left and right ctrl.
    private static bool IsCtrl(int code) => code is 29 or 285;

    // Left and right alt.
    private static bool IsAlt(int code) => code is 56 or 312;

    // Left and right shift.
    private static bool IsShift(int code) => code is 42 or 54;

    /// Strips the Windows key, system programs and keys-everywhere from an
    /// incoming profile and says what went.
    public static Neutralization Neutralize(ProfileModel p)
    {
        var (macros, bindings) = StripWindowsKey(p);
        var programs = StripSystemPrograms(p);
        // Read before clearing so the report says whether it was on. False means it was already
        // off.
        var everywhere = p.KeysEverywhere;
        p.KeysEverywhere = false;

        return new Neutralization(macros, bindings, programs, everywhere);
    }

    /// Removes game names that are system programs, shells, browsers or
    /// messengers: a profile tied to one of those would fire whenever the
    /// player is in it. Returns the names removed so the player can be told.
    public static List<string> StripSystemPrograms(ProfileModel p)
    {
        var removed = new List<string>();

        // Names are collected inside the predicate, in the profile's own spelling and order.
        // Matching ignores case, so Chrome.EXE is dropped too.
        p.Games.RemoveAll(g =>
        {
            var drop = SystemPrograms.Contains(g);
            if (drop)
            {
                removed.Add(g);
            }
            return drop;
        });

        return removed;
    }

    /// Combos a profile's macros would press. A macro track holds one key at
    /// a time, so an instant where a modifier track has a segment is one
    /// where it is held. Only keys Windows interprets can be dangerous, and
    /// of those all but the menu key only with a modifier held at the same
    /// instant.
    public static List<string> ComboDangers(MacroModel macro)
    {
        var combos = new List<string>();

        foreach (var track in macro.Tracks)
        {
            // Tracks whose output does not parse or cannot spell a combo are skipped as keys, but
            // HeldAt still reads them as modifiers.
            if (!InputIds.TryParse(track.Output, out var key) || !CanBeDangerous(key))
            {
                continue;
            }

            foreach (var segment in track.Segments)
            {
                // Modifiers are sampled only at the instant the key goes down. Segments are
                // half-open, so ctrl held 0–100 with Esc starting at 100 gives nothing, while Esc
                // at 99 gives ctrlEsc.
                var combo = DangerAt(key,
                    HeldAt(macro, segment.Start, IsCtrl),
                    HeldAt(macro, segment.Start, IsAlt),
                    HeldAt(macro, segment.Start, IsShift));

                // Each combo appears once, in the order first found.
                if (combo != null && !combos.Contains(combo))
                {
                    combos.Add(combo);
                }
            }
        }

        return combos;
    }

    /// Same rules over a flat list of keys pressed at one instant — a binding
    /// that presses several keys together, or a combo's outputs. Order does
    /// not matter: at a single instant every listed key is down.
    public static List<string> ComboDangers(IEnumerable<string> outputs)
    {
        var keys = new List<int>();

        foreach (var output in outputs)
        {
            if (InputIds.TryParse(output, out var code))
            {
                keys.Add(code);
            }
        }

        var combos = new List<string>();

        // Every parsed key sees every modifier in the list. Outputs that do not parse are ignored.
        foreach (var key in keys)
        {
            // With ctrl, shift and Esc listed this yields only ctrlShiftEsc, because DangerAt
            // returns the first arm that matches.
            var combo = DangerAt(key,
                keys.Any(IsCtrl), keys.Any(IsAlt), keys.Any(IsShift));

            if (combo != null && !combos.Contains(combo))
            {
                combos.Add(combo);
            }
        }

        return combos;
    }

    private static bool HeldAt(MacroModel macro, int instant, Func<int, bool> isModifier)
    {
        // Left and right modifiers both count, and the instant must fall in [Start, End).
        return macro.Tracks.Any(t =>
            InputIds.TryParse(t.Output, out var code) && isModifier(code) &&
            t.Segments.Any(s => s.Start <= instant && instant < s.End));
    }

    /// The Windows combo a key makes with these modifiers held, or null.
    private static string? DangerAt(int key, bool ctrl, bool alt, bool shift)
    {
        // Arm order matters. Ctrl with shift is tested before ctrl alone, so Ctrl+Shift+Esc is not
        // reported as ctrlEsc. Esc with both ctrl and alt reports the ctrl combo. Menu needs no
        // modifier.
        return key switch
        {
            InputIds.KeyEscape when ctrl && shift => ComboCtrlShiftEsc,
            InputIds.KeyEscape when ctrl => ComboCtrlEsc,
            InputIds.KeyEscape when alt => ComboAltEsc,
            KeyTab when alt => ComboAltTab,
            KeySpace when alt => ComboAltSpace,
            KeyF4 when alt => ComboAltF4,
            KeyF10 when shift => ComboShiftF10,
            KeyMenu => ComboMenu,
            _ => null,
        };
    }

    /// Removes macros that press the Windows key and bindings that press it
    /// or run such a macro or combo. Returns the removed macro names and how many
    /// bindings went, for a message the user can act on.
    public static (List<string> Macros, int Bindings) StripWindowsKey(ProfileModel p)
    {
        var removed = new HashSet<string>(StringComparer.Ordinal);
        var names = new List<string>();

        // Macros go first so their Ids are in removed before the bindings that run them are
        // checked.
        p.Macros.RemoveAll(m =>
        {
            var win = m.Tracks.Any(t =>
                InputIds.TryParse(t.Output, out var code) && InputIds.IsWinKey(code));

            if (win)
            {
                // Ids drive the binding check below. Names feed the report.
                removed.Add(m.Id);
                names.Add(m.Name);
            }

            return win;
        });

        // Ids of combos with any Windows key among their outputs, so bindings that run them can be
        // dropped.
        var winCombos = new HashSet<string>(StringComparer.Ordinal);

        foreach (var combo in p.Combos)
        {
            if (combo.Outputs.Any(o => InputIds.TryParse(o, out var k) && InputIds.IsWinKey(k)))
            {
                winCombos.Add(combo.Id);
            }
        }

        var bindings = p.Bindings.RemoveAll(b =>
        {
            // A binding naming such a combo is removed whatever its kind.
            if (b.Action.Combo != null && winCombos.Contains(b.Action.Combo))
            {
                return true;
            }
            // A single press of a key or a mouse button.
            var single = b.Action.Kind is "key" or "mouse";
            if (single && InputIds.TryParse(b.Action.Output, out var key) && InputIds.IsWinKey(key))
            {
                return true;
            }

            // && binds tighter than ||. This is either a keys action with a Windows key among its
            // outputs, or a macro action whose macro was just removed. Null Outputs counts as no
            // match.
            return b.Action is { Kind: "keys" } &&
                b.Action.Outputs?.Any(o =>
                    InputIds.TryParse(o, out var k) && InputIds.IsWinKey(k)) == true
                   || b.Action is { Kind: "macro", MacroId: not null }
                      && removed.Contains(b.Action.MacroId);
        });

        return (names, bindings);
    }

    /// Games this profile claims that another stored profile already owns.
    /// Empty list when there is nothing to report.
    public static List<(string Game, string OwnerId, string OwnerName)> Conflicts(
        ProfileModel p, ProfileStore store)
    {
        var conflicts = new List<(string, string, string)>();

        // One entry per game name, so a name listed twice is reported twice. An owner with the
        // same Id is this profile being re-imported and is not a conflict.
        foreach (var game in p.Games)
        {
            var owner = store.FindByGame(game);
            if (owner != null && owner.Id != p.Id)
            {
                conflicts.Add((game, owner.Id, owner.Name));
            }
        }

        return conflicts;
    }

    /// Resolves each conflict: when takeGames is true, by removing the game
    /// name from the existing owner (returned so the caller can persist and
    /// push them); otherwise only from the incoming profile's list.
    public static List<ProfileModel> ResolveConflicts(
        ProfileModel p, ProfileStore store, bool takeGames)
    {
        var changed = new List<ProfileModel>();

        // Conflicts returns a new list, so p.Games can be edited inside this loop.
        foreach (var (game, ownerId, _) in Conflicts(p, store))
        {
            if (!takeGames)
            {
                // Every case-insensitive match is removed, and the owner is left untouched.
                p.Games.RemoveAll(g => string.Equals(g, game, StringComparison.OrdinalIgnoreCase));
                continue;
            }

            var owner = store.Get(ownerId);
            // An owner is returned once, and only if a game was actually removed from it.
            if (owner != null && owner.Games.RemoveAll(g =>
                    string.Equals(g, game, StringComparison.OrdinalIgnoreCase)) > 0
                && !changed.Contains(owner))
            {
                changed.Add(owner);
            }
        }

        return changed;
    }

    /// What an import removed, with the games other profiles already claim.
    internal sealed record Report(
        List<string> RemovedMacros,
        int RemovedBindings,
        List<(string Game, string OwnerId, string OwnerName)> Conflicts);

    /// What an import neutralised. Shared by the preview that asks before
    /// writing and the import that writes afterwards.
    internal sealed record Neutralization(
        List<string> RemovedMacros,
        int RemovedBindings,
        // Games cut because they name a system program, shell, browser or
        // messenger.
        List<string> RemovedPrograms,
        // "Keys everywhere" was on in the incoming profile and has been
        // switched off.
        bool KeysEverywhereRemoved);

    /// Programs that are never a game: the Windows shell, consoles and
    /// shells, browsers, messengers and launchers. Matched by exe name,
    /// ignoring case.
    private static readonly HashSet<string> SystemPrograms = new(StringComparer.OrdinalIgnoreCase)
    {
        // Windows shell and cmd
        "explorer.exe", "StartMenuExperienceHost.exe", "SearchHost.exe",
        "SearchApp.exe", "SearchUI.exe", "ShellExperienceHost.exe",
        "ApplicationFrameHost.exe", "TextInputHost.exe", "LockApp.exe",
        "LogonUI.exe", "consent.exe", "CredentialUIBroker.exe",
        "Taskmgr.exe", "regedit.exe", "mmc.exe", "msconfig.exe", "control.exe",
        "SystemSettings.exe", "rundll32.exe", "dllhost.exe", "winlogon.exe",
        "dwm.exe", "sihost.exe", "mshta.exe", "wscript.exe", "cscript.exe",
        "msiexec.exe", "cmd.exe", "conhost.exe", "OpenConsole.exe",

        // Shells and terminals
        "WindowsTerminal.exe", "wt.exe", "powershell.exe", "powershell_ise.exe",
        "pwsh.exe", "wsl.exe", "wslhost.exe", "bash.exe", "mintty.exe",
        "git-bash.exe", "ConEmu.exe", "ConEmu64.exe", "cmder.exe",
        "alacritty.exe", "wezterm.exe", "wezterm-gui.exe",

        // Browsers
        "chrome.exe", "msedge.exe", "msedgewebview2.exe", "firefox.exe",
        "brave.exe", "opera.exe", "opera_gx.exe", "vivaldi.exe",
        "iexplore.exe", "arc.exe", "waterfox.exe", "librewolf.exe",
        "chromium.exe",

        // Messengers
        "Discord.exe", "DiscordCanary.exe", "DiscordPTB.exe",
        "DiscordDevelopment.exe", "Telegram.exe", "WhatsApp.exe",
        "Signal.exe", "slack.exe", "Teams.exe", "ms-teams.exe", "Skype.exe",
        "Zoom.exe", "thunderbird.exe", "OUTLOOK.EXE", "olk.exe",

        // Launchers
        "steam.exe", "steamwebhelper.exe",
    };
}
