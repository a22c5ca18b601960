/*
 * Holds everything the overlay window needs in one immutable record: positional values seeded by
 * Default, extra init-only settings with SettingsStore fallbacks, and computed flags that turn the
 * string settings into booleans for the window. Because Default is built from the positional
 * constructor alone, its init-only properties keep their own initializers.
 */
using CyviRio.Engine.Profiles;

namespace CyviRio.Engine;

/// <summary>
/// Tout ce que la fenêtre translucide doit savoir pour se montrer.
/// </summary>
public sealed record OverlayOptions(
    string Mode,
    double X,
    double Y,
    int Size,
    int Opacity,
    string Accent,
    int Deadzone,
    bool English)
{
    /// <summary>Les valeurs d'origine, pour la première trame avant qu'un réglage ne circule.</summary>
    public static readonly OverlayOptions Default = new(
        Mode: SettingsStore.OverlayModeDefault,
        X: SettingsStore.OverlayPositionDefault.X,
        Y: SettingsStore.OverlayPositionDefault.Y,
        Size: SettingsStore.OverlaySizeDefault,
        Opacity: SettingsStore.OverlayOpacityDefault,
        Accent: "#8B5CF6",
        Deadzone: 7849,
        English: false);

    /// <summary>La position, mise en forme indépendamment de la culture.</summary>
    public string PlaceText => FormattableString.Invariant($"x {X:0.00}, y {Y:0.00}");

    public string AccentStrong { get; init; } = "#E879F9";

    /// <summary>
    /// Mode holds a single string, so SticksOnly, SimplePad and KeyboardMouse are never true
    /// together; each comparison is exact and case-sensitive.
    /// </summary>
    public bool SticksOnly => Mode == "sticks";

    public bool SimplePad => Mode == "padSimple";

    public string Stick { get; init; } = SettingsStore.OverlayStickDefault;

    public bool RightStick => Stick == "right";

    public string SimpleSticks { get; init; } = SettingsStore.OverlaySimpleSticksDefault;

    /// <summary>
    /// Unlike RightStick, this is true for every value except exactly "left", so an empty or
    /// unknown setting selects the right stick.
    /// </summary>
    public bool SimpleRightStick => SimpleSticks != "left";

    public string Style { get; init; } = SettingsStore.OverlayStyleDefault;

    public bool Sticker => Style == "sticker";

    public bool Neon => Style == "neon";

    public bool Tournament => Style == "tournament";

    public bool KeyboardMouse => Mode == "keyboardMouse";

    public double StickDeadzone { get; init; } = SettingsStore.OverlayDeadzoneDefault;

    public double DodgeDeadzone { get; init; } = SettingsStore.OverlayDodgeDeadzoneDefault;

    public bool Advanced { get; init; }

    public bool PlayStation { get; init; }

    public bool Nintendo { get; init; }
}
