using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using CyviRio.Engine;

namespace CyviRio.App;

// The neon look: the set's accent ramp on dark glass, with a white ink and
// hairline line weights.
internal sealed class OverlayNeonLook : OverlayLook
{
    static readonly Color Glass = Color.FromArgb(168, 8, 8, 14); // the control panel's deep glass
    static readonly Color ShellFill = Color.FromArgb(255, 9, 9, 15); // the controller's body

    static readonly Color GlassLight = Color.FromArgb(90, 8, 8, 14); // trigger and key body

    static readonly Color Halo = Color.FromArgb(158, 0, 0, 0); // the dark halo under every stroke

    static readonly Color TextHalo = Color.FromArgb(153, 0, 0, 0); // every glyph reads over the art itself

    static readonly Color CapRim = Color.FromArgb(140, 0, 0, 0); // a thin lip around every tilt head and puck

    readonly Color _idle; // the pad line when nothing here is lit
    readonly Color _glyph;// glyph ink: white tinted with the accent
    readonly Color _value; // a readout's own color: white tinted with the strong accent

    readonly Kit _kit = new Kit();
    readonly Pen _valueHalo;  // a readout's own halo: dark, so the glowing ink stands clear
    readonly Pen _trailPen = new Pen(Color.White, 1f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
    readonly Dictionary<(GraphicsPath, int, float, float), OverlaySprite> _sprites = new();
    readonly Dictionary<(float, bool), PathGradientBrush> _glows = new();
    readonly Dictionary<(float, bool), PathGradientBrush> _caps = new();
    readonly Dictionary<(GraphicsPath, bool), LinearGradientBrush> _fills = new();
    readonly OverlayPress _press; // one press aura for the pad and the touch

    public OverlayNeonLook(OverlayOptions options, float unit, float scale)
        : base(options, unit, scale)
    {
        _idle = Mix(Color.White, Accent, 0.38f);
        _glyph = Mix(Color.White, Accent, 0.20f);
        _value = Mix(Color.White, Strong, 0.50f); // near-white ink tinted to the hue
        _valueHalo = new Pen(Color.FromArgb(178, 0, 0, 0), 2.6f) { LineJoin = LineJoin.Round };
        _press = new OverlayPress(Accent, Strong, scale, 225, 230, 230, 2.6f, 0f, true);
    }

    // One backdrop glow, baked and drawn right now, then thrown away — for
    // shapes that change from frame to frame, where a cached sprite would
    // never be hit again.
    void GlowOnce(Graphics g, GraphicsPath shape, Color color, float width, float blur)
    {
        using var sprite = OverlaySprite.Make(g, shape, color, width, blur, Scale);
        OverlaySprite.Draw(g, sprite);
    }

    // Cached glow: one baked sprite per shape, color, width and blur.
    void GlowCached(Graphics g, GraphicsPath shape, Color color, float width, float blur)
    {
        var key = (shape, color.ToArgb(), width, blur);
        if (!_sprites.TryGetValue(key, out var sprite))
        {
            sprite = OverlaySprite.Make(g, shape, color, width, blur, Scale);
            _sprites[key] = sprite;
        }
        OverlaySprite.Draw(g, sprite);
    }

    PathGradientBrush RoundGlow(float r, bool hot)
    {
        if (!_glows.TryGetValue((r, hot), out var b))
            _glows[(r, hot)] = b = OverlayShapes.Radial(
                OverlayShapes.Circle(0, 0, r), 0.5f, 0.5f, 0.5f,
                Alpha(Strong, hot ? 200 : 130), Alpha(Strong, 0));
        return b;
    }

    PathGradientBrush CapFill(float r, bool clicked)
    {
        if (!_caps.TryGetValue((r, clicked), out var b))
        {
            using var white = new GraphicsPath();
            var half = r * 1.25f;
            white.AddEllipse(-0.12f * r - half, -0.14f * r - half, 2 * half, 2 * half);
            _caps[(r, clicked)] = b = new PathGradientBrush(white)
            {
                CenterPoint = new PointF(-0.12f * r, -0.14f * r),
                CenterColor = Color.White,
                SurroundColors = [Accent],
                InterpolationColors = new ColorBlend(3)
                {
                    Colors = [Accent, clicked ? Color.White : Strong, Color.White],
                    Positions = [0f, 0.55f, 1f]
                }
            };
        }
        return b;
    }

    // Dark halo, optional fill, a one-off accent glow, then the idle line on
    // top; pens and brushes come from this look's Kit.
    void Stroke(Graphics g, GraphicsPath shape, float width, Color? fill, float glowAlpha = 150f)
    {
        g.DrawPath(_kit.Pen(Halo, width + U(2.2f)), shape);
        if (fill is { } c) g.FillPath(_kit.Brush(c), shape);
        GlowOnce(g, shape, Alpha(Accent, (int)glowAlpha), width + U(1.2f), 1.6f);
        g.DrawPath(_kit.Pen(_idle, width), shape);
    }

    // The press bloom: a cached glow, a strong fill and a white outline.
    void Bloom(Graphics g, GraphicsPath shape)
    {
        GlowCached(g, shape, Alpha(Strong, 230), 0, 2.6f);
        g.FillPath(_kit.Brush(Alpha(Strong, 200)), shape);
        g.DrawPath(_kit.Pen(Color.White, U(1.3f)), shape);
    }

    public override void Panel(Graphics g, GraphicsPath plate)
    {
        // Transparent: the readout's own halo frames it instead.
    }

    public override void Dial(Graphics g, GraphicsPath dial, int surfaceAlpha, GraphicsPath? zone, GraphicsPath? dodge, float line)
    {
        g.FillPath(_kit.Brush(Alpha(Glass, surfaceAlpha * 3 / 4)), dial);
        var save = g.Save();
        g.SetClip(dial);
        if (zone is not null) g.FillPath(_kit.Brush(Alpha(Accent, 26)), zone);
        var box = dial.GetBounds();
        var axis = _kit.Pen(Alpha(Accent, 90), U(0.8f));
        g.DrawLine(axis, box.X, box.Y + box.Height / 2f, box.Right, box.Y + box.Height / 2f);
        g.DrawLine(axis, box.X + box.Width / 2f, box.Y, box.X + box.Width / 2f, box.Bottom);
        g.Restore(save);
        if (dodge is not null)
            g.DrawPath(_kit.Pen(Alpha(Accent, 128), line * 0.75f), dodge); // the dodge rule, still in the set's own line
        Stroke(g, dial, line, null, glowAlpha: 150f);
    }

    public override void DodgeOn(Graphics g, GraphicsPath dodge, float line)
    {
        GlowCached(g, dodge, Alpha(Strong, 200), line + U(1f), 1.6f);
        g.DrawPath(_kit.Pen(Strong, line), dodge);
    }

    public override void Needle(Graphics g, float x1, float y1, float x2, float y2, float line)
    {
        // The input needle's read-out line, tinted to the accent.
        g.DrawLine(_kit.Pen(Alpha(Accent, 120), line * 0.8f, true), x1, y1, x2, y2);
    }

    public override Color Backing => ShellFill;

    public override void Shell(Graphics g, GraphicsPath body, GraphicsPath? deck, GraphicsPath highlight)
    {
        g.FillPath(_kit.Brush(ShellFill), body);
        var save = g.Save();
        g.SetClip(body, CombineMode.Intersect);
        GlowOnce(g, body, Alpha(Accent, 128), U(9f), 3.5f);// swept in under the silver
        if (deck is not null) g.DrawPath(_kit.Pen(Alpha(Accent, 90), U(1.2f)), deck);
        g.Restore(save);
        g.DrawPath(_kit.Pen(Color.FromArgb(153, 0, 0, 0), U(2.6f)), body); // halo
        GlowOnce(g, body, Alpha(Accent, 140), U(3f), 2f);
        g.DrawPath(_kit.Pen(Mix(Color.White, Accent, 0.30f), U(1.1f)), body); // the silver outer ring
    }

    public override void Bumper(Graphics g, GraphicsPath band)
        => Stroke(g, band, U(1.4f), ShellFill, glowAlpha: 150f);

    public override void BumperDown(Graphics g, GraphicsPath visible)
        => Bloom(g, visible); // pressed: the shared bloom

    public override void Trigger(Graphics g, GraphicsPath shape)
        => Stroke(g, shape, U(1.4f), GlassLight, glowAlpha: 150f);

    public override void TriggerLevel(Graphics g, GraphicsPath shape, RectangleF clip, Side side, bool pressed, float rim)
    {
        var top = side == Side.Top;
        if (!_fills.TryGetValue((shape, top), out var gradient))
        {
            var bounds = RectangleF.Inflate(shape.GetBounds(), 1f, 1f); // the same 1 px slack the outline gets
            gradient = top
                ? new LinearGradientBrush(bounds, Strong, Accent, LinearGradientMode.Vertical)
                : side == Side.Left
                    ? new LinearGradientBrush(bounds, Accent, Strong, LinearGradientMode.Horizontal)
                    : new LinearGradientBrush(bounds, Strong, Accent, LinearGradientMode.Horizontal);
            _fills[(shape, top)] = gradient;
        }
        var save = g.Save();
        g.SetClip(shape);
        g.SetClip(clip, CombineMode.Intersect);
        g.FillPath(gradient, shape);
        // A glow inside the outline's own silhouette, plus one thin bright
        // rule along the level's leading edge.
        GlowCached(g, shape, Alpha(Strong, 170), 0f, 2.2f);
        var w = U(1f);
        var line = side switch
        {
            Side.Top => new RectangleF(clip.X, clip.Y, clip.Width, w),
            Side.Left => new RectangleF(clip.Right - w, clip.Y, w, clip.Height),
            _ => new RectangleF(clip.X, clip.Y, w, clip.Height),
        };
        g.FillRectangle(_kit.Brush(Color.FromArgb(242, 255, 255, 255)), line);
        g.Restore(save);
        if (pressed) g.DrawPath(_kit.Pen(Strong, U(1.2f)), shape);
    }

    public override void Outline(Graphics g, GraphicsPath shape, Weight weight, bool opaque = false)
    {
        // Each weight picks its stroke width; `opaque` is accepted and ignored.
        var width = weight switch
        {
            Weight.Key => U(1.3f),
            Weight.Small => U(1.1f),
            Weight.Line2 => U(1.2f),
            _ => U(1.5f),
        };
        bool keys = weight is Weight.Key; // a real key body carries the flat fill; the rest carry none
        Stroke(g, shape, width, keys ? GlassLight : null, glowAlpha: weight == Weight.Line2 ? 110f : 150f);
    }

    public override void Pressed(Graphics g, GraphicsPath shape, float rim)
        => Bloom(g, shape); // the shared bloom

    public override void Lit(Graphics g, GraphicsPath shape, float rim, RectangleF? part = null)
    {
        _press.Aura(g, shape, part);
        var save = g.Save();
        if (part is { } p) g.SetClip(p);
        g.FillPath(_press.Fill(shape, part), shape);
        g.DrawPath(_kit.Pen(Color.White, U(1.3f)), shape);
        g.Restore(save);
    }

    public override void Well(Graphics g, PointF c, float r)
    {
        using var ring = CirclePath(c, r);
        Stroke(g, ring, U(1.2f), null, 120f);
    }

    public override void GroupWell(Graphics g, PointF c, float r)
    {
        // The neon's group well draws no rim strokes at all.
    }

    public override void Light(Graphics g, GraphicsPath path, bool on)
    {
        if (on)
        {
            GlowCached(g, path, Alpha(Strong, 220), U(2f), 1.8f);
            g.DrawPath(_kit.Pen(Strong, 2.2f, true), path);
        }
        else g.DrawPath(_kit.Pen(Alpha(_idle, 120), 2.2f, true), path);
    }

    public override void Seam(Graphics g, PointF a, PointF b)
        => g.DrawLine(_kit.Pen(Alpha(_idle, 120), U(1f)), a, b);

    public override void Glyph(Graphics g, GraphicsPath? fill, GraphicsPath? stroke, float strokeWidth, Tone tone, bool pressed)
    {
        var color = pressed ? Color.White : (tone == Tone.Dim ? Alpha(_glyph, 190) : _glyph);
        if (fill is not null)
        {
            g.DrawPath(_kit.Pen(TextHalo, U(1f)), fill);
            g.FillPath(_kit.Brush(color), fill);
        }
        if (stroke is not null)
        {
            g.DrawPath(_kit.Pen(TextHalo, strokeWidth + U(1.2f), true), stroke);
            g.DrawPath(_kit.Pen(color, strokeWidth, true), stroke);
        }
    }

    // Control surfaces run smaller than the sober size.
    public override float CapRadius(float sober) => sober * 0.8f;
    public override float DiscRadius(float sober) => sober * 0.8f;
    public override float PuckRadius(float sober) => sober * 0.9f;

    // The dome: a round glow, a lit cap fill, a dark lip and an inner white
    // rim; clicked domes get a full-strength rim and a bright core.
    void Dome(Graphics g, PointF at, float r, bool clicked, float glowR)
    {
        var save = g.Save();
        g.TranslateTransform(at.X, at.Y);
        g.FillEllipse(RoundGlow(glowR, clicked), OverlayShapes.Circle(0, 0, glowR));
        g.FillEllipse(CapFill(r, clicked), OverlayShapes.Circle(0, 0, r));
        g.DrawEllipse(_kit.Pen(CapRim, U(0.8f)), OverlayShapes.Circle(0, 0, r)); // the lip, then a hair inward white
        g.DrawEllipse(_kit.Pen(Alpha(Color.White, clicked ? 255 : 128), U(0.6f)), OverlayShapes.Circle(0, 0, r * 0.86f));
        if (clicked) g.FillEllipse(_kit.Brush(Alpha(Color.White, 230)), OverlayShapes.Circle(0, 0, r * 0.45f));
        g.Restore(save);
    }

    public override void Cap(Graphics g, PointF at, float r, bool clicked) => Dome(g, at, r, clicked, r * 1.7f); // r*1.7 glow
    public override void Disc(Graphics g, PointF at, float r, bool clicked) => Dome(g, at, r, clicked, r * 1.8f); // r*1.8 glow

    public override void Puck(Graphics g, PointF at, float r, PuckState state)
    {
        var save = g.Save();
        g.TranslateTransform(at.X, at.Y);
        // Beyond gets the wider, hotter glow; Dead a dimmed, washed-out body.
        bool beyond = state == PuckState.Beyond;
        g.FillEllipse(RoundGlow(beyond ? r * 2.8f : r * 2.2f, beyond), OverlayShapes.Circle(0, 0, beyond ? r * 2.8f : r * 2.2f)); // r*2.8 glow beyond, r*2.2 otherwise
        g.FillEllipse(_kit.Brush(state == PuckState.Dead ? Alpha(Mix(Color.White, Accent, 0.5f), 180) : Strong), OverlayShapes.Circle(0, 0, r));
        g.DrawEllipse(_kit.Pen(CapRim, Math.Max(0.8f, 0.9f / Scale)), OverlayShapes.Circle(0, 0, r));
        g.FillEllipse(_kit.Brush(Color.White), OverlayShapes.Circle(0, 0, r * 0.32f));
        g.Restore(save);
    }

    public override void Trail(Graphics g, OverlayStickParts.Trail trail, long now, float ox, float oy, float k, float width, float head, bool big)
    {
        // The comet tail: head width 3.2× (big) or 2.4× the line, accent at 170 alpha.
        float headWidth = big ? width * 3.2f : width * 2.4f;
        trail.DrawComet(g, _trailPen, now, ox, oy, k, Accent, Strong, width * 0.6f, headWidth, 170);
    }

    public override bool TrailOnPads => true;

    public override Pen ValueHalo => _valueHalo;
    public override Brush ValueInk(bool dim) => _kit.Brush(dim ? Alpha(_value, 120) : _value);

    // No-pad fallback: glass pill, idle rim, white text.
    public override void NoPad(Graphics g, GraphicsPath pill, string text, Font font)
    {
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.FillPath(_kit.Brush(Alpha(Glass, 215)), pill);
        g.DrawPath(_kit.Pen(_idle, U(1f)), pill);
        g.DrawString(text, font, _kit.Brush(Color.White), pill.GetBounds(), format);
    }

    // Text-mode labels: halo plus white ink, no plate.
    public override void NoPadText(Graphics g, GraphicsPath text)
        => OverlayStickParts.NoPad(g, text, _valueHalo, _kit.Brush(Color.White));

    public override void Dispose()
    {
        _kit.Dispose();
        _valueHalo.Dispose();
        _trailPen.Dispose();
        foreach (var s in _sprites.Values) s.Dispose();
        _sprites.Clear();
        _press.Dispose();
        foreach (var brush in _glows.Values.Concat<Brush>(_caps.Values)) brush.Dispose();
        _glows.Clear();
        _caps.Clear();
        foreach (var brush in _fills.Values) brush.Dispose();
        _fills.Clear();
    }
}
