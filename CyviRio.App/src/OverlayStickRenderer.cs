/*
 * Renders one stick's overlay, building the fixed paths once in the constructor (dial, deadzone
 * cross, optional dodge octagon, value glyphs, no-pad text) and reusing them every frame.
 * DrawStatic clears and paints the dial surface, while DrawDynamic reads the chosen stick from the
 * snapshot, classifies it against the deadzone and dodge zone, feeds the persistent trail and
 * draws needle, trail, direction mark, puck and readout. Animating reports whether that trail
 * still has a tail. Dispose releases the owned paths and glyphs.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// One stick's overlay: the round dial with its deadzone cross and dodge-zone outline,
/// the needle, the trail, the direction mark, the puck, and (in advanced mode) the live
/// x/y readout below the dial. Without a pad it shows the no-pad notice.
/// </summary>
internal sealed class OverlayStickRenderer : OverlayRenderer
{
    /// <summary>Dial radius.</summary>
    public const float R = 44;
    private const float Margin = 8;
    private const float ValuesH = 16;
    private const float PuckR = 5.5f;
    private const float TrailW = 1.8f;
    /// <summary>
    /// Center is half the 104-unit canvas width from SizeFor, so every dial coordinate is measured
    /// from it.
    /// </summary>
    private const float Center = 52;
    private readonly bool _right;
    private readonly SizeF _size;
    private readonly float _line;
    private readonly float _puckR;
    private readonly double _dz, _dodge;
    private readonly int _surfaceAlpha;
    private readonly GraphicsPath _shape;
    private readonly GraphicsPath? _zone;
    private readonly GraphicsPath? _dodgeShape;
    private readonly OverlayStickParts.ValueGlyphs? _glyphs;
    private readonly GraphicsPath _noPad;
    private readonly OverlayStickParts.Trail _trail = new();

    public OverlayStickRenderer(OverlayOptions options, float scale) : base(options, scale, 1)
    {
        _right = options.RightStick;
        bool advanced = options.Advanced;
        _size = SizeFor(advanced);
        // The stroke widens with the square root of the scale, stays between Hairline and 2.4 at
        // that scale, and is divided back by the scale because drawing happens in unscaled units.
        _line = Math.Clamp(Hairline * MathF.Sqrt(scale), Hairline, 2.4f) / scale;
        _puckR = Look.PuckRadius(PuckR);
        _dz = Math.Clamp(options.StickDeadzone, 0, 1);
        _dodge = Math.Clamp(options.DodgeDeadzone, 0, 1);
        _surfaceAlpha = GlassAlpha(options.Opacity);
        _shape = Dial(R);
        _zone = ZonePath();
        // The outline is built only when it would be visible. For example, deadzone 0.1 and dodge
        // 0.5 give reach 0.1 + 0.5 × 0.9 = 0.55, and 0.55 × 44 = 24.2, which is at least 3, so it
        // is drawn.
        _dodgeShape = _dodge > 0 && OverlayStickParts.DodgeReach(_dz, _dodge) * R >= 3 ? DodgePath() : null;
        using (var family = OverlayStickParts.TextFamily())
        {
            if (advanced)
                _glyphs = new OverlayStickParts.ValueGlyphs(family, 9.5f, Look.ValueHalo);
            // The notice is centered in the 104 × 104 dial area, not the whole canvas, so the
            // readout strip stays out of its box.
            _noPad = OverlayStickParts.Centered(NoPadText, family, 11,
                new RectangleF(0, 0, _size.Width, 104));
        }
    }

    /// <summary>
    /// Advanced mode adds the 16-unit strip under the dial that holds the x/y readout.
    /// </summary>
    public static SizeF SizeFor(bool advanced) => new(104, 104 + (advanced ? ValuesH : 0));

    /// <summary>Dial surface alpha for the opacity setting: 120 at 10% and below, up to 250 at 100%.</summary>
    public static int GlassAlpha(int opacity)
        => (int)Math.Round(120 + Math.Clamp(opacity - 10, 0, 90) * 130 / 90d);

    private static GraphicsPath Dial(float radius)
    {
        var path = new GraphicsPath();
        path.AddEllipse(new RectangleF(Center - radius, Center - radius, 2 * radius, 2 * radius));
        return path;
    }

    /// <summary>
    /// The dodge zone's outline: an octagon at the dodge reach, its flat faces as wide as
    /// the deadzone band.
    /// </summary>
    private GraphicsPath DodgePath()
    {
        float reach = (float)(OverlayStickParts.DodgeReach(_dz, _dodge) * R);
        // Capping at reach matters when the deadzone is 1: DodgeReach clamps it to 0.999, so reach
        // can fall slightly below the band half-width.
        float half = Math.Min((float)(_dz * R), reach);
        float c = Center;
        var path = new GraphicsPath();
        path.AddPolygon(new[]
        {
            new PointF(c + reach, c - half), new PointF(c + reach, c + half),
            new PointF(c + half, c + reach), new PointF(c - half, c + reach),
            new PointF(c - reach, c + half), new PointF(c - reach, c - half),
            new PointF(c - half, c - reach), new PointF(c + half, c - reach),
        });
        return path;
    }

    public override bool Animating => _trail.Fading;

    public override void DrawStatic(Graphics g)
    {
        g.Clear(Color.Transparent);
        Look.Dial(g, _shape, _surfaceAlpha, _zone, _dodgeShape, _line);
    }

    /// <summary>The deadzone as a cross of two bands through the dial; none when too thin to see.</summary>
    private GraphicsPath? ZonePath()
    {
        float half = (float)(_dz * R);
        if (half < 0.2f) return null;
        var path = new GraphicsPath();
        float c = Center;
        // The arms run to 46, two units past the dial radius, so the bands span the whole dial.
        float arm = 46;
        path.AddPolygon(new[]
        {
            new PointF(c - half, c - arm), new PointF(c + half, c - arm),
            new PointF(c + half, c - half), new PointF(c + arm, c - half),
            new PointF(c + arm, c + half), new PointF(c + half, c + half),
            new PointF(c + half, c + arm), new PointF(c - half, c + arm),
            new PointF(c - half, c + half), new PointF(c - arm, c + half),
            new PointF(c - arm, c - half), new PointF(c - half, c - half),
        });
        return path;
    }

    public override void DrawDynamic(Graphics g, in PadSnapshot p, ReadOnlySpan<ulong> keys)
    {
        long now = Clock();
        if (!p.Connected)
        {
            // Clearing the trail keeps a reconnect from joining the old position to the new one.
            _trail.Clear();
            Look.NoPadText(g, _noPad);
            return;
        }
        float x = OverlayStickParts.Axis(_right ? p.Rx : p.Lx);
        float y = OverlayStickParts.Axis(_right ? p.Ry : p.Ly);
        var (deadX, deadY) = OverlayStickParts.Dead(x, y, _dz);
        // The puck counts as dead when either axis is inside its band, but the needle is hidden
        // only when both are.
        bool dead = deadX | deadY;
        bool beyond = OverlayStickParts.Beyond(x, y, _dodge, _dz);
        // The puck and trail use the displacement capped at the unit disc, so raw (1, 1) becomes
        // about (0.707, 0.707). The readout and zone tests keep the raw axes.
        var (px, py) = OverlayStickParts.PuckPosition(x, y);
        float sx = Center + px * R;
        // Screen Y grows downward, so the stick's Y is subtracted.
        float sy = Center - py * R;
        if (beyond && _dodgeShape is not null)
            Look.DodgeOn(g, _dodgeShape, _line);
        if (!(deadX & deadY))
            Look.Needle(g, Center, Center, sx, sy, _line);
        _trail.Observe(now, px, py);
        Look.Trail(g, _trail, now, Center, Center, R, TrailW, _puckR, true);
        Look.Direction(g, new PointF(Center, Center), R, px, py);
        Look.Puck(g, new PointF(sx, sy), _puckR,
            beyond ? OverlayLook.PuckState.Beyond : dead ? OverlayLook.PuckState.Dead : OverlayLook.PuckState.Normal);
        if (_glyphs != null)
        {
            float mid = 113.5f;
            // X is right-aligned to end at 46 and Y starts at 58, leaving 12 units around the
            // center at 52. A mid of 113.5 sits inside the 104–120 readout strip.
            _glyphs.Draw(g, OverlayStickParts.ValueGlyphs.LabelX, OverlayStickParts.Hundredths(x),
                46 - _glyphs.Width, mid, Look.ValueInk(deadX));
            _glyphs.Draw(g, OverlayStickParts.ValueGlyphs.LabelY, OverlayStickParts.Hundredths(y),
                58, mid, Look.ValueInk(deadY));
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        _shape.Dispose();
        _zone?.Dispose();
        _dodgeShape?.Dispose();
        _glyphs?.Dispose();
        _noPad.Dispose();
    }
}
