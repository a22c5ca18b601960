using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using CyviRio.Engine.Native;

namespace CyviRio.Engine.Input;

/// <summary>
/// W and H default to 1 and Zone to "main". Poly is a flat list of x,y pairs.
/// </summary>
internal sealed record KeyCap(
    int Code,
    string Id,
    float X,
    float Y,
    float W,
    float H,
    string Zone,
    string? Sym,
    string? Name,
    float[]? Poly);

// Géométrie du clavier, avec polygones pour les touches non rectangulaires.
internal sealed class KeyboardLayout
{
    public const string IsoKind = "iso";
    public const string UsKind = "us";
    private const string ResourceName = "keyboard-layout.json";

    /// <summary>
    /// Loaded once on the first Get. A failed load is cached by Lazy and rethrown on later calls.
    /// </summary>
    private static readonly Lazy<Dictionary<string, KeyboardLayout>> s_all = new(Load);

    private KeyboardLayout(string kind, float width, float height, IReadOnlyList<KeyCap> keys)
    {
        Kind = kind;
        Width = width;
        Height = height;
        Keys = keys;
    }

    public string Kind { get; }

    public float Width { get; }

    public float Height { get; }

    public IReadOnlyList<KeyCap> Keys { get; }

    /// <summary>
    /// A null or unknown kind falls back to iso, which Load guarantees.
    /// </summary>
    public static KeyboardLayout Get(string kind) => s_all.Value.TryGetValue(kind ?? IsoKind, out var layout) ? layout : s_all.Value[IsoKind];

    /// <summary>
    /// Only the low 16 bits count, and only 0x0409 gives us. For example, 0x0809 gives iso.
    /// </summary>
    public static string KindForLanguage(int langId) =>
        (langId & ushort.MaxValue) is 0x0409 ? UsKind : IsoKind;

    public static unsafe string DetectKind()
    {
        try
        {
            // The layout of the foreground window's thread; its low word is the language id.
            nint layout = Win32.GetKeyboardLayout(Win32.GetWindowThreadProcessId(Win32.GetForegroundWindow(), null));
            return layout is 0 ? IsoKind : KindForLanguage((int)(layout & 0xFFFF));
        }
        catch (Exception)
        {
            return IsoKind;
        }
    }

    private static Dictionary<string, KeyboardLayout> Load()
    {
        using var stream = typeof(KeyboardLayout).Assembly.GetManifestResourceStream(ResourceName)
                           ?? throw new InvalidOperationException("Table du clavier absente : keyboard-layout.json");
        using var document = JsonDocument.Parse(stream);
        var layouts = new Dictionary<string, KeyboardLayout>(StringComparer.Ordinal);
        foreach (var entry in document.RootElement.GetProperty("layouts").EnumerateObject())
        {
            var keys = new List<KeyCap>();
            foreach (var element in entry.Value.GetProperty("keys").EnumerateArray())
            {
                // A missing id becomes "" and fails the parse, so every entry must name a keyboard
                // code.
                string id = element.GetProperty("id").GetString() ?? "";
                if (!InputIds.TryParse(id, out int code) || !InputIds.IsKey(code))
                {
                    throw new InvalidOperationException($"Touche invalide dans la table du clavier : {id}");
                }

                float[]? poly = null;
                if (element.TryGetProperty("poly", out var points))
                {
                    // [[0,0],[2,0]] becomes [0,0,2,0].
                    poly = points.EnumerateArray().SelectMany(static point => point.EnumerateArray()
                        .Select(static value => value.GetSingle())).ToArray();
                }

                // Id is rebuilt from the code, so it is the canonical text rather than the
                // table's.
                keys.Add(new(code, InputIds.Format(code), element.GetProperty("x").GetSingle(),
                    element.GetProperty("y").GetSingle(), element.TryGetProperty("w", out var width) ? width.GetSingle() : 1f,
                    element.TryGetProperty("h", out var height) ? height.GetSingle() : 1f,
                    element.TryGetProperty("zone", out var zone) ? zone.GetString() ?? "main" : "main",
                    element.TryGetProperty("sym", out var sym) ? sym.GetString() : null,
                    element.TryGetProperty("name", out var name) ? name.GetString() : null, poly));
            }

            layouts[entry.Name] = new(entry.Name, entry.Value.GetProperty("width").GetSingle(),
                entry.Value.GetProperty("height").GetSingle(), keys);
        }

        // Required because Get falls back to iso.
        if (!layouts.ContainsKey(IsoKind))
        {
            throw new InvalidOperationException("Table du clavier sans disposition iso.");
        }

        return layouts;
    }

    public override string ToString() => string.Create(CultureInfo.InvariantCulture, $"{Kind} ({Keys.Count} touches)");
}
