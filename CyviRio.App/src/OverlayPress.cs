/*
 * Caches the per-shape drawing objects for pressed art so they are built once and reused every
 * frame. Gradient brushes, rim pens, blurred aura sprites, path bounds and origin-centred circles
 * each live in a dictionary keyed by the path object and, where given, a part rectangle, clip or
 * width. Rim builds its pen from Fill, Fill measures through Bounds, and Aura measures through
 * Bounds and builds through OverlaySprite.Make. The caches never evict, and Dispose frees
 * everything they created but not the shapes passed in.
 */
using System.Drawing.Drawing2D;

namespace CyviRio.App;

/// <summary>
/// Everything a pressed key's art borrows each frame: its gradient fill, the rim stroked with it and
/// the blurred glow behind it, each cached by the shape it belongs to and the part or clip it is
/// drawn in.
///
/// A brush holds native GDI+ resources and path bounds run the curve flattener, so each is handed
/// out from one cached copy rather than made again at the art's rate.
/// </summary>
internal sealed class OverlayPress : IDisposable
{
    private readonly Color _accent, _strong;
    private readonly float _scale, _blur, _grow;
    private readonly int _auraBase, _auraStrong;
    // The colours a brush is built from.
    private readonly Color[] _stops;
    /// <summary>
    /// A null part or clip is stored as RectangleF.Empty, so passing null and passing an empty
    /// rectangle share one entry.
    /// </summary>
    private readonly Dictionary<(GraphicsPath, RectangleF), LinearGradientBrush> _fills = [];
    private readonly Dictionary<(GraphicsPath, RectangleF, float), Pen> _rims = [];
    private readonly Dictionary<(GraphicsPath, RectangleF), OverlaySprite> _auras = [];
    private readonly Dictionary<GraphicsPath, RectangleF> _bounds = [];
    private readonly Dictionary<float, GraphicsPath> _circles = [];

    public OverlayPress(Color accent, Color strong, float scale,
                        int fillAlpha, int auraBase, int auraStrong, float blur, float grow, bool vivid = false)
    {
        _accent = accent; _strong = strong; _scale = scale;
        // Vivid runs straight from the accent through the two colours' mix to the strong colour;
        // otherwise the softer ramp with white mixed in.
        _stops = vivid
            ? [OverlayLook.Alpha(accent, fillAlpha), OverlayLook.Alpha(OverlayLook.Mix(accent, strong, 0.5f), fillAlpha), OverlayLook.Alpha(strong, fillAlpha)]
            : SoftRamp(accent, strong, fillAlpha);
        _auraBase = auraBase; _auraStrong = auraStrong; _blur = blur; _grow = grow;
    }

    /// <summary>
    /// A gradient across <paramref name="box"/> at a slight angle, with the three stops evenly
    /// spaced, tiled and flipped past its ends.
    /// </summary>
    private static LinearGradientBrush Brush(RectangleF box, Color[] stops)
    {
        // Both start colours are replaced by InterpolationColors, and the brush runs at 10
        // degrees. The three positions require exactly three stops, which both forms of _stops
        // provide.
        return new LinearGradientBrush(box, Color.White, Color.White, 10f) { InterpolationColors = new ColorBlend(3) { Colors = stops, Positions = [0f, 0.5f, 1f] }, WrapMode = WrapMode.TileFlipXY };
    }

    /// <summary>
    /// The softer ramp: the accent mixed with white at two strengths, then the strong colour
    /// mixed with white, all at the given alpha.
    /// </summary>
    public static Color[] SoftRamp(Color accent, Color strong, int alpha = 255)
        => [OverlayLook.Alpha(OverlayLook.Mix(Color.White, accent, 0.22f), alpha), OverlayLook.Alpha(OverlayLook.Mix(Color.White, accent, 0.82f), alpha), OverlayLook.Alpha(OverlayLook.Mix(Color.White, strong, 0.8f), alpha)];

    /// <summary>A shape's bounds, measured once: <c>GetBounds</c> runs the curve flattener.</summary>
    public RectangleF Bounds(GraphicsPath shape)
    {
        if (!_bounds.TryGetValue(shape, out var b)) { b = shape.GetBounds(); _bounds[shape] = b; }
        return b;
    }

    public GraphicsPath Circle(float r)
    {
        // Circles are cached by radius and centred on the origin, so callers are expected to
        // transform them into place.
        if (!_circles.TryGetValue(r, out var p)) { p = new GraphicsPath(); p.AddEllipse(OverlayShapes.Circle(0, 0, r)); _circles[r] = p; }
        return p;
    }

    public LinearGradientBrush Fill(GraphicsPath shape, RectangleF? part = null)
    {
        var key = (shape, part ?? RectangleF.Empty);
        if (!_fills.TryGetValue(key, out var b))
            // Inflated so the gradient's ends sit just past the outline rather than on it.
            _fills[key] = b = Brush(RectangleF.Inflate(part ?? Bounds(shape), 0.5f, 0.5f), _stops);
        return b;
    }

    /// <summary>
    /// A pen stroked with the shape's fill, cached per shape, part and width.
    /// </summary>
    public Pen Rim(GraphicsPath shape, RectangleF? part, float width)
    {
        var key = (shape, part ?? RectangleF.Empty, width);
        if (!_rims.TryGetValue(key, out var p))
            _rims[key] = p = new Pen(Fill(shape, part), width) { LineJoin = LineJoin.Round };
        return p;
    }

    /// <summary>
    /// The soft glow behind a pressed shape: a blurred sprite in the accent and strong colours,
    /// built once per shape and clip and drawn from the cache after that.
    /// </summary>
    public void Aura(Graphics g, GraphicsPath shape, RectangleF? clip = null)
    {
        var key = (shape, clip ?? RectangleF.Empty);
        if (!_auras.TryGetValue(key, out var s))
        {
            // The glow brush spans the shape's bounds grown by _grow + 1 on every side and is
            // freed once the sprite is made. The sprite is cached by shape and clip only, so it
            // keeps the zoom of the Graphics it was first built on.
            using var glow = new LinearGradientBrush(RectangleF.Inflate(Bounds(shape), _grow + 1, _grow + 1), OverlayLook.Alpha(_accent, _auraBase), OverlayLook.Alpha(_strong, _auraStrong), LinearGradientMode.Horizontal) { WrapMode = WrapMode.TileFlipXY };
            s = OverlaySprite.Make(g, shape, glow, fill: true, _grow, _blur, _scale, clip);
            _auras[key] = s;
        }
        OverlaySprite.Draw(g, s);
    }

    public void Dispose()
    {
        // Clearing every dictionary means a second call frees nothing twice, and later calls
        // rebuild their entries from scratch.
        foreach (var p in _rims.Values) p.Dispose();
        foreach (var b in _fills.Values) b.Dispose();
        foreach (var s in _auras.Values) s.Dispose();
        foreach (var p in _circles.Values) p.Dispose();
        _rims.Clear(); _fills.Clear(); _auras.Clear(); _circles.Clear(); _bounds.Clear();
    }
}
