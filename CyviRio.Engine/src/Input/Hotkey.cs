using System.Diagnostics;
using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

// Une seule touche déclenchable, plus des commutateurs séparés.
internal sealed record Hotkey(bool Ctrl, bool Alt, bool Shift, bool Win, int KeyCode)
{
    /// <summary>
    /// On a failed parse, TryParse hands back this value.
    /// </summary>
    public static readonly Hotkey Default = new(true, true, false, false, 0x31);
    public static readonly Hotkey OverlayDefault = new(true, true, false, false, 0x18);
    public const string DefaultText = "ctrl+alt+key:31";
    public const string OverlayDefaultText = "ctrl+alt+key:18";
    public const string OverlayFallbackText = "ctrl+alt+key:19";

    public static bool TryParse(string? text, out Hotkey hotkey)
    {
        hotkey = Default;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        bool ctrl = false, alt = false, shift = false, win = false;
        int key = -1;
        // Parts are trimmed and empty ones dropped, so "ctrl + alt + key:31" parses and repeated
        // modifiers are harmless.
        foreach (var part in text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            switch (part.ToLowerInvariant())
            {
                case "ctrl" or "control": ctrl = true; break;
                case "alt": alt = true; break;
                case "shift": shift = true; break;
                case "win" or "meta": win = true; break;
                default:
                    // A second key, a mouse or pad code, or a modifier used as the key makes the
                    // whole text invalid.
                    if (key >= 0 || !InputIds.TryParse(part, out var code)
                        || !InputIds.IsKey(code) || IsModifier(code))
                        return false;
                    key = code;
                    break;
            }
        }

        // Modifiers alone, with no key, are rejected.
        if (key < 0)
            return false;
        hotkey = new Hotkey(ctrl, alt, shift, win, key);
        return true;
    }

    // Maj, Ctrl, Alt et Win, gauche et droite.
    public static bool IsModifier(int code) => code is 0x2a or 0x36 or
        0x1d or 0x11d or 0x38 or 0x138 or
        InputIds.KeyLWin or InputIds.KeyRWin;

    public override string ToString()
    {
        var builder = new System.Text.StringBuilder();
        // Modifiers are always written in the order ctrl, alt, shift, win.
        if (Ctrl) builder.Append("ctrl+");
        if (Alt) builder.Append("alt+");
        if (Shift) builder.Append("shift+");
        if (Win) builder.Append("win+");
        builder.Append(InputIds.Format(KeyCode));
        return builder.ToString();
    }
}

// Identifiant unifié d'une entrée : touche physique, bouton de souris ou bouton de manette virtuelle.
// Codes clavier : scancode Windows, extended en 0x100.
internal static partial class InputIds
{
    /// <summary>
    /// Codes 0 to 511 are keys, 512 to 518 are mouse inputs and 768 to 792 are pad inputs. Every
    /// code stays below CodeCount.
    /// </summary>
    public const int KeyCount = 512;
    public const int MouseBase = 512;
    public const int PadBase = 768;
    public const int CodeCount = 1024;
    public const int ExtendedBit = 0x100;

    public const int MouseLeft = 0;
    public const int MouseRight = 1;
    public const int MouseMiddle = 2;
    public const int MouseX1 = 3;
    public const int MouseX2 = 4;
    public const int WheelUp = 5;
    public const int WheelDown = 6;
    public const int MouseCount = 7;
    public const int MouseButtonCount = 5;

    public const int PadCount = 25;
    public const int PadButtonCount = 15;

    public const int KeyEscape = 0x01;
    public const int KeyLWin = 0x15b;
    public const int KeyRWin = 0x15c;

    /// <summary>
    /// A zero scancode byte is never a key, even with the extended bit set.
    /// </summary>
    public static bool IsKey(int code) => code > 0 && code < KeyCount && (code & 0xff) != 0;
    public static bool IsWinKey(int code) => code is KeyLWin or KeyRWin;
    public static bool IsSystemKey(int code) => IsWinKey(code) ||
        code is 0x0f or 0x2a or 0x36 or 0x1d or 0x11d or 0x38 or 0x138 or 0x15d;
    public static bool IsMouse(int code) => code is >= MouseBase and < (MouseBase + MouseCount);
    public static bool IsMouseButton(int code) => code is >= MouseBase and < MouseBase + MouseButtonCount;
    public static bool IsWheel(int code) => code is MouseBase + WheelUp or MouseBase + WheelDown;
    public static bool IsPad(int code) => code is >= PadBase and < PadBase + PadCount;
    public static bool IsOutput(int code) => IsKey(code) || IsMouse(code);
    public static bool IsTrigger(int code) => IsKey(code) || IsMouseButton(code) || IsPad(code);

    /// <summary>
    /// Example: scancode 0x1c, extended, gives 0x11c. Bits above the low byte of the scancode are
    /// dropped.
    /// </summary>
    public static int KeyCode(int scanCode, bool extended) => (extended ? ExtendedBit : 0) | (scanCode & 0xff);

    /// <summary>
    /// An entry's index is its offset from MouseBase, and the label arrays below must keep the same
    /// order.
    /// </summary>
    public static readonly string[] MouseNames = ["Left", "Right", "Middle", "X1", "X2", "WheelUp", "WheelDown"];
    /// <summary>
    /// Same rule from PadBase. The first PadButtonCount entries are buttons.
    /// </summary>
    public static readonly string[] PadNames =
    [
        "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "Guide", "LS", "RS",
        "Up", "Down", "Left", "Right", "LT", "RT",
        "LStickUp", "LStickDown", "LStickLeft", "LStickRight",
        "RStickUp", "RStickDown", "RStickLeft", "RStickRight",
    ];

    public static bool TryParse(string? id, out int code)
    {
        code = -1;
        if (string.IsNullOrWhiteSpace(id))
            return false;

        var text = id.AsSpan().Trim();
        if (text.StartsWith("key:", StringComparison.OrdinalIgnoreCase))
        {
            var hex = text[4..];
            var extended = false;
            // "key:e01c" gives 0x11c and "key:1c" gives 0x1c. Exactly two hex digits must remain,
            // and 00 is refused.
            if (hex.Length == 4 && hex.StartsWith("e0", StringComparison.OrdinalIgnoreCase))
            {
                extended = true;
                hex = hex[2..];
            }
            if (hex.Length != 2 || !int.TryParse(hex, System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var scan) || scan == 0)
                return false;
            code = KeyCode(scan, extended);
            return true;
        }
        if (text.StartsWith("mouse:", StringComparison.OrdinalIgnoreCase))
        {
            var name = text[6..];
            for (var i = 0; i < MouseNames.Length; i++)
            {
                if (!name.Equals(MouseNames[i], StringComparison.OrdinalIgnoreCase))
                    continue;
                // For example, "mouse:X1" gives 515.
                code = MouseBase + i;
                return true;
            }
            return false;
        }
        if (text.StartsWith("pad:", StringComparison.OrdinalIgnoreCase))
        {
            var name = text[4..];
            for (var i = 0; i < PadNames.Length; i++)
            {
                if (!name.Equals(PadNames[i], StringComparison.OrdinalIgnoreCase))
                    continue;
                // For example, "pad:LT" gives 783.
                code = PadBase + i;
                return true;
            }
            return false;
        }
        return false;
    }

    public static unsafe string Label(int code, bool english)
    {
        if (IsKey(code))
        {
            var scan = code & 0xff;
            // GetKeyNameTextW takes the scancode in bits 16 to 23 and the extended flag in bit 24.
            // Code 0x11c becomes 0x11C0000.
            var keyNameParam = scan << 16 | ((code & ExtendedBit) != 0 ? 1 << 24 : 0);
            Span<char> buffer = stackalloc char[64];
            fixed (char* p = buffer)
            {
                var length = OperatingSystem.IsWindows() ? Win32.GetKeyNameTextW(keyNameParam, p, buffer.Length) : 0;
                if (length > 0)
                    return new string(p, 0, length);
            }
            if (FallbackKeyName(code) is { } fallback)
                return fallback;
            // Last resort is raw hex, such as "E0 1C".
            return (code & ExtendedBit) == 0 ? $"{scan:X2}" : $"E0 {scan:X2}";
        }
        if (IsMouse(code))
        {
            var i = code - MouseBase;
            return english ? MouseLabelsEn[i] : MouseLabelsFr[i];
        }
        if (IsPad(code))
        {
            var i = code - PadBase;
            return english ? PadLabelsEn[i] : PadLabelsFr[i];
        }
        return "?";
    }

    private static readonly string[] Names = new string[CodeCount];
    private static readonly string[] MouseLabelsFr =
        ["Clic gauche", "Clic droit", "Clic molette", "Souris X1", "Souris X2", "Molette haut", "Molette bas"];
    private static readonly string[] MouseLabelsEn =
        ["Left click", "Right click", "Middle click", "Mouse X1", "Mouse X2", "Wheel up", "Wheel down"];
    private static readonly string[] PadLabelsFr =
        [
            "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "Guide", "LS", "RS",
            "Croix haut", "Croix bas", "Croix gauche", "Croix droite", "LT", "RT",
            "Stick G haut", "Stick G bas", "Stick G gauche", "Stick G droite",
            "Stick D haut", "Stick D bas", "Stick D gauche", "Stick D droite",
        ];
    private static readonly string[] PadLabelsEn =
        [
            "A", "B", "X", "Y", "LB", "RB", "Back", "Start", "Guide", "LS", "RS",
            "D-pad up", "D-pad down", "D-pad left", "D-pad right", "LT", "RT",
            "Left stick up", "Left stick down", "Left stick left", "Left stick right",
            "Right stick up", "Right stick down", "Right stick left", "Right stick right",
        ];

    // Noms de secours pour les touches de fonction que Windows ne nomme pas.
    public static string? FallbackKeyName(int code)
    {
        if ((code & ExtendedBit) != 0)
            return null;

        var scan = code & 0xff;
        // Scancodes 0x64 to 0x6e map to F13 to F23. For example, 0x66 gives F15.
        if (scan is >= 0x64 and <= 0x6e)
            return "F" + (13 + scan - 0x64).ToString(System.Globalization.CultureInfo.InvariantCulture);
        return scan switch
        {
            0x57 => "F11",
            0x58 => "F12",
            0x76 => "F24",
            _ => null,
        };
    }
}

internal sealed class CaptureRequest(bool keys, bool pad, bool mouse, bool paddle = false)
{
    private const int KeyEnter = 0x1c;
    private const int KeySpace = 0x39;
    private const int KeyNumpadEnter = 0x11c;

    /// <summary>
    /// Continuations run asynchronously, so an awaiting caller never runs inline on the thread that
    /// completes the capture.
    /// </summary>
    private readonly TaskCompletionSource<int> _tcs =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Half a second, counted in Stopwatch ticks.
    /// </summary>
    public static readonly long LeftClickDelayTicks = Stopwatch.Frequency / 2;

    public bool WantsKeys { get; } = keys;
    public bool WantsPad { get; } = pad;
    public bool WantsMouse { get; } = mouse;
    public bool Paddle { get; } = paddle;
    public long LeftClickFrom { get; init; }

    /// <summary>
    /// Only key captures are checked here. In paddle mode, system keys and the Enter and Space keys
    /// are refused.
    /// </summary>
    public bool Accepts(int code) =>
        WantsKeys && !(Paddle && (InputIds.IsSystemKey(code) || code is KeyEnter or KeySpace or KeyNumpadEnter));

    public Task<int> Task => _tcs.Task;
    /// <summary>
    /// The first code wins. Later calls return false and change nothing.
    /// </summary>
    public bool TryComplete(int code) => _tcs.TrySetResult(code);
}
