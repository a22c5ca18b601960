/*
 * The base for every overlay design. It holds the options, the scale, an accent colour and an
 * OverlayLook that subclasses draw with. Its static helpers pick a design from the option flags
 * and turn the Size and Opacity settings into a raster scale, a base size and a window alpha. A
 * Graphics is set up with Prepare; DrawStatic paints the unchanging layer and DrawDynamic paints
 * each snapshot's presses over it. Dispose releases the Look, and overriding designs call it
 * before freeing their own paths.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>Draws one gamepad design's controller and presses into the overlay surface.</summary>
internal abstract class OverlayRenderer : IDisposable
{
    /// <summary>
    /// Stroke width for outline-only glyphs such as the Back and Start icons.
    /// </summary>
    protected const float Hairline = 1.5f;

    protected readonly OverlayOptions Options;
    protected readonly float Scale;

    /// <summary>Time in performance-counter ticks.</summary>
    internal Func<long> Clock { get; set; } = static () => Stopwatch.GetTimestamp();

    /// <summary>
    /// Parsed once from the Accent setting string.
    /// </summary>
    protected readonly Color Accent;
    protected readonly OverlayLook Look;

    /// <summary>Prepares <paramref name="g"/> and draws everything independent of input once.</summary>
    public abstract void DrawStatic(Graphics g);

    /// <summary>Draws the presses of one snapshot over the prepared static layer.</summary>
    public abstract void DrawDynamic(Graphics g, in PadSnapshot pad, ReadOnlySpan<ulong> keys);

    /// <summary>
    /// unit is handed only to OverlayLook.Create.
    /// </summary>
    protected OverlayRenderer(OverlayOptions options, float scale, float unit = 1)
    {
        Options = options;
        Scale = scale;
        Accent = OverlayShapes.ParseColor(options.Accent);
        Look = OverlayLook.Create(options, unit, scale);
    }

    /// <summary>The design for the settings.</summary>
    public static OverlayRenderer Create(OverlayOptions options, float scale) => options switch
    {
        { KeyboardMouse: true } => new OverlayKeyboardRenderer(options, scale),
        { SticksOnly: true } => new OverlayStickRenderer(options, scale),
        { SimplePad: true } => new OverlaySimplePadRenderer(options, scale),
        { PlayStation: true } => new OverlayDualSenseRenderer(options, scale),
        _ => new OverlayPadRenderer(options, scale)
    };

    /// <summary>The extra multiplier of <see cref="ScaleFor"/>: twice for the sticks-only design.</summary>
    public static float SizeFactor(OverlayOptions options) => options.SticksOnly ? 2f : 1f;

    /// <summary>The rasterising scale for the Size setting at the given display scale.</summary>
    public static float ScaleFor(OverlayOptions options, float dpi)
        => dpi * SizeFactor(options) * SizePercent(options) / 100;

    /// <summary>The Size setting, clamped to 80–300% for the full pad and 50–300% for the other designs.</summary>
    public static int SizePercent(OverlayOptions options)
        => FullPad(options) ? Math.Clamp(options.Size, 80, 300) : Math.Clamp(options.Size, 50, 300);

    /// <summary>The plain full-layout pad.</summary>
    private static bool FullPad(OverlayOptions options)
        => !options.KeyboardMouse && !options.SticksOnly && !options.SimplePad;

    /// <summary>The window alpha: the keyboard and sticks-only designs take the Opacity setting,
    /// the other designs keep the window opaque.</summary>
    public static byte WindowAlpha(OverlayOptions options)
        => options.KeyboardMouse || options.SticksOnly
            ? (byte)Math.Round(Math.Clamp(options.Opacity, 10, 100) * 255 / 100.0)
            : (byte)255;

    /// <summary>The raster size at 100%; ScaleFor turns the percentage into pixels.</summary>
    public static SizeF BaseSize(OverlayOptions options) => options switch
    {
        { KeyboardMouse: true } => OverlayKeyboardRenderer.Size,
        { SticksOnly: true } => OverlayStickRenderer.SizeFor(options.Advanced),
        { SimplePad: true } => OverlaySimplePadRenderer.SizeFor(options),
        _ => OverlayGamepadRenderer.Size
    };

    /// <summary>Scaling, raster quality and module coordinates for a layer, in screen pixels.</summary>
    public void Prepare(Graphics g)
    {
        // Resetting first keeps repeated calls from compounding the scale.
        g.ResetTransform();
        g.ScaleTransform(Scale, Scale);
        // GDI+ prepends later transforms by default, so an override works in layout units before
        // the scale is applied.
        Transform(g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.CompositingQuality = CompositingQuality.HighSpeed;
        g.InterpolationMode = InterpolationMode.Bilinear;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
    }

    /// <summary>
    /// No extra transform by default.
    /// </summary>
    protected virtual void Transform(Graphics g) { }

    /// <summary>True while the design asks for repaints between presses.</summary>
    public virtual bool Animating => false;

    /// <summary>Fills the mask of keys the design draws; none by default.</summary>
    public virtual void FillKeyMask(Span<ulong> mask) => mask.Clear();

    /// <summary>
    /// code &gt;&gt; 6 picks the 64-bit word and code &amp; 63 the bit; code 70 reads bit 6 of word
    /// 1. The unsigned comparison returns false for negative codes or words past the span instead
    /// of throwing.
    /// </summary>
    protected static bool IsDown(ReadOnlySpan<ulong> keys, int code)
        => (uint)(code >> 6) < (uint)keys.Length && ((keys[code >> 6] >> (code & 63)) & 1) != 0;

    /// <summary>The UI face — Segoe UI Semibold where it installs, Segoe UI otherwise.</summary>
    protected static Font UiFont(float size, bool semibold = true)
    {
        // If creating the semibold face throws ArgumentException, the code falls back to bold
        // Segoe UI.
        if (semibold)
            try { return new("Segoe UI Semibold", size, FontStyle.Regular, GraphicsUnit.Pixel); }
            catch (ArgumentException) { }
        return new("Segoe UI", size, semibold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
    }

    /// <summary>The label font family and style: Segoe UI Semibold where it installs,
    /// bold Segoe UI otherwise.</summary>
    protected static FontFamily LabelFamily(out FontStyle style)
    {
        // The caller owns the returned family and must dispose it, as OverlayPadRenderer does with
        // using.
        try { style = FontStyle.Regular; return new("Segoe UI Semibold"); }
        catch (ArgumentException) { style = FontStyle.Bold; return new("Segoe UI"); }
    }

    /// <summary>
    /// The caller owns and disposes the returned path, as with Polygon.
    /// </summary>
    protected static GraphicsPath Circle(PointF c, float r)
    {
        GraphicsPath path = new();
        path.AddEllipse(OverlayShapes.Circle(c, r));
        return path;
    }

    protected static GraphicsPath Polygon(PointF[] points)
    {
        GraphicsPath path = new();
        path.AddPolygon(points);
        return path;
    }

    /// <summary>
    /// French unless the English setting is on.
    /// </summary>
    protected string NoPadText => Options.English ? "No controller detected" : "Manette non détectée";

    /// <summary>
    /// Virtual so designs can free their own paths; overrides call this first.
    /// </summary>
    public virtual void Dispose() => Look.Dispose();
}
