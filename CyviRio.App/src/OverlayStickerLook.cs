/*
 * Draws every overlay part in a sticker style. Most filled parts go through Sticker, which paints
 * an ink copy of the shape shifted down and right, then the fill, then an ink outline, so each
 * part appears to sit on a hard shadow. One Kit supplies the cached pens and brushes for all
 * methods. One tiled stripe brush is built lazily for trigger levels and kept in _stripes. Shadow
 * offsets differ by part: a standard offset, a smaller one for round parts, and a taller one for
 * the shell. Dispose releases the kit, the halo pen and the stripe brush if it was ever built.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// Nebula Sticker — the playful voice. Chunky black ink outlines with a small hard
/// ink offset shadow on every sticker, a white paper fill, and a bright accent only
/// on the shell, caps and pressed parts. Trigger levels fill with diagonal stripes;
/// stick travel leaves an ink trail.
/// </summary>
internal sealed class OverlayStickerLook : OverlayLook
{
    static readonly Color Ink = Color.FromArgb(11, 11, 16);
    static readonly Color Paper = Color.White;
    /// <summary>
    /// These reuse Ink's RGB at alpha 90 and 28, so the crosshairs, dashes and dial zone let the
    /// layers beneath show through.
    /// </summary>
    static readonly Color InkSoft = Color.FromArgb(90, 11, 11, 16);
    static readonly Color InkFaint = Color.FromArgb(28, 11, 11, 16);
    static readonly Color Gloss = Color.FromArgb(90, 255, 255, 255);

    /// <summary>The hard ink offset shadow under every standard sticker.</summary>
    const float ShadowOff = 1.4f;

    /// <summary>Small round parts (wells, caps, discs, pucks) sit a touch closer to
    /// their shadow.</summary>
    const float StickOff = 0.9f;

    /// <summary>The shell's shadow offset, taller than the standard sticker's.</summary>
    const float ShellOff = 2.0f;

    /// <summary>How long an ink trail lingers.</summary>
    internal const double InkSeconds = 0.08;

    /// <summary>The ink trail width for a big control.</summary>
    internal const float InkWBig = 4f;

    /// <summary>The ink trail width for a pad.</summary>
    internal const float InkWPad = 6f;

    readonly Pen _valueHalo;
    /// <summary>
    /// Stays null until the first TriggerLevel call reaches Stripes, which is why Dispose checks it
    /// for null.
    /// </summary>
    TextureBrush _stripes;
    readonly Color _shellTop;
    readonly Color _shellGrip;
    readonly Kit _kit = new Kit();

    public OverlayStickerLook(OverlayOptions options, float unit, float scale) : base(options, unit, scale)
    {
        _valueHalo = new Pen(Paper, 2.6f) { LineJoin = LineJoin.Round };
        // Both shell tints are worked out once from Accent here, so Shell reuses them on every
        // draw.
        _shellTop = Mix(Accent, Color.White, 0.16f);
        _shellGrip = Mix(Accent, Color.Black, 0.24f);
    }

    /// <summary>
    /// Any weight other than Key, Small or Line2 falls to the default, so a standard outline uses
    /// the same 1.4 figure as the shadow offset before U.
    /// </summary>
    float InkWidth(Weight weight)
    {
        switch (weight)
        {
            case Weight.Key:
                return U(1.3f);
            case Weight.Small:
                return U(1f);
            case Weight.Line2:
                return U(1.2f);
            default:
                return U(ShadowOff);
        }
    }

    /// <summary>Fills the shape with a hard ink shadow offset down-right, then the
    /// fill colour on top, then the ink outline.</summary>
    void Sticker(Graphics g, GraphicsPath shape, Color fill, float inkWidth, float offset)
    {
        // Save and Restore bracket the translation so only the ink shadow is shifted; the fill and
        // outline land on the shape itself. The offset arrives unscaled and goes through U here,
        // but inkWidth must already be scaled by the caller.
        var state = g.Save();
        g.TranslateTransform(U(offset), U(offset));
        g.FillPath(_kit.Brush(Ink), shape);
        g.Restore(state);
        g.FillPath(_kit.Brush(fill), shape);
        g.DrawPath(_kit.Pen(Ink, inkWidth, false), shape);
    }

    /// <summary>A diagonal accent/strong stripe texture, built once and kept.</summary>
    TextureBrush Stripes(Graphics g)
    {
        if (_stripes != null) return _stripes;

        // At Scale 1 the tile is 7 pixels. At Scale 0.5 the raw 3.5 rounds to 4, and the floor
        // lifts it to 6.
        int size = Math.Max(6, (int)Math.Round(7f * Scale));
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        var pixels = new int[size * size];
        int accent = Accent.ToArgb();
        int strong = Strong.ToArgb();
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = (x + y) % size < size / 2 ? accent : strong;

        // Rows are copied one at a time at Scan0 + y*Stride because the bitmap's stride can be
        // wider than size*4 bytes.
        var data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (int y = 0; y < size; y++)
                Marshal.Copy(pixels, y * size, data.Scan0 + y * data.Stride, size);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        _stripes = new TextureBrush(bitmap, WrapMode.Tile);
        // Dividing by the current transform's first matrix element undoes the caller's scale, so
        // one tile pixel maps to one device pixel under the transform in force on the first call.
        float inverse = 1f / g.Transform.Elements[0];
        _stripes.ScaleTransform(inverse, inverse);
        bitmap.Dispose();
        return _stripes;
    }

    /// <summary>
    /// This look draws nothing for the backing plate.
    /// </summary>
    public override void Panel(Graphics g, GraphicsPath plate)
    {
    }

    /// <summary>
    /// The dial sticker goes down first. The zone and crosshair are then clipped to the dial. The
    /// crosshair arm is 9% of the width, so a dial 100 wide gets a cross 18 across.
    /// </summary>
    public override void Dial(Graphics g, GraphicsPath dial, int surfaceAlpha, GraphicsPath zone, GraphicsPath dodge, float line)
    {
        Sticker(g, dial, Paper, U(1.6f), ShadowOff);

        var state = g.Save();
        g.SetClip(dial);
        if (zone != null)
            g.FillPath(_kit.Brush(InkFaint), zone);

        var bounds = dial.GetBounds();
        float cx = bounds.X + bounds.Width / 2f;
        float cy = bounds.Y + bounds.Height / 2f;
        float arm = bounds.Width * 0.09f;
        var cross = _kit.Pen(InkSoft, U(1.1f), true);
        g.DrawLine(cross, cx - arm, cy, cx + arm, cy);
        g.DrawLine(cross, cx, cy - arm, cx, cy + arm);
        g.Restore(state);

        // The dodge path is drawn after the clip is restored, so its dashes may run outside the
        // dial.
        if (dodge != null)
        {
            using var dash = new Pen(InkSoft, line) { DashStyle = DashStyle.Dash, LineJoin = LineJoin.Round };
            g.DrawPath(dash, dodge);
        }
    }

    public override void DodgeOn(Graphics g, GraphicsPath dodge, float line)
    {
        // The active dodge path is stroked in Accent at 1.3 times the given line width.
        g.DrawPath(_kit.Pen(Accent, line * 1.3f, false), dodge);
    }

    public override void Needle(Graphics g, float x1, float y1, float x2, float y2, float line)
    {
        // The needle is drawn at 0.9 of the line width, reusing StickOff as the factor.
        g.DrawLine(_kit.Pen(InkSoft, line * StickOff, true), x1, y1, x2, y2);
    }

    public override Color Backing => Ink;

    /// <summary>
    /// The shell casts its own, taller shadow. The body's ink outline is drawn last, so it covers
    /// the edges of the deck or band fills clipped inside it.
    /// </summary>
    public override void Shell(Graphics g, GraphicsPath body, GraphicsPath deck, GraphicsPath highlight)
    {
        var state = g.Save();
        g.TranslateTransform(U(ShellOff), U(ShellOff));
        g.FillPath(_kit.Brush(Ink), body);
        g.Restore(state);
        g.FillPath(_kit.Brush(Accent), body);

        var clip = g.Save();
        // Intersect keeps any clip the caller had already set.
        g.SetClip(body, CombineMode.Intersect);
        if (deck != null)
        {
            g.FillPath(_kit.Brush(_shellGrip), deck);
            g.DrawPath(_kit.Pen(Ink, U(ShadowOff), false), deck);
        }
        else
        {
            // With no deck, two bands are drawn. The top band's ends sit at 26% of the height and
            // it bows toward 19%, closed upward. The grip's ends sit at 66% and it bows toward
            // 60%, closed downward.
            var bounds = body.GetBounds();
            using var top = OverlayShapes.Parse(Band(bounds, 0.26f, 0.19f, true));
            using var grip = OverlayShapes.Parse(Band(bounds, 0.66f, 0.6f, false));
            g.FillPath(_kit.Brush(_shellTop), top);
            g.FillPath(_kit.Brush(_shellGrip), grip);
        }
        g.Restore(clip);

        if (highlight != null)
            g.DrawPath(_kit.Pen(Gloss, U(1.6f), true), highlight);
        g.DrawPath(_kit.Pen(Ink, U(2f), false), body);
    }

    /// <summary>An SVG path of a curved band across the bounds, closed toward the
    /// top or the bottom.</summary>
    static string Band(RectangleF b, float edge, float middle, bool up)
    {
        // The invariant culture keeps the decimal point a dot, so a comma-decimal locale cannot
        // split one number into two within the path string.
        static string F(float v) => v.ToString("0.#", CultureInfo.InvariantCulture);

        float edgeY = b.Y + b.Height * edge;
        float middleY = b.Y + b.Height * middle;
        // The band reaches 10 units past each side and past the closing edge, so its corners fall
        // outside the body and the clip hides them.
        float left = b.X - 10f;
        float right = b.Right + 10f;
        float third = b.X + b.Width / 3f;
        float twoThirds = b.X + b.Width * 2f / 3f;
        // The two control points share middleY, so at the centre the curve reaches 0.25*edgeY +
        // 0.75*middleY. With a height of 100 at Y 0, edge 26 and middle 19 give 20.75.
        string curve = $"M{F(left)} {F(edgeY)}C{F(third)} {F(middleY)} {F(twoThirds)} {F(middleY)} {F(right)} {F(edgeY)}";
        float close = up ? b.Y - 10f : b.Bottom + 10f;
        return $"{curve}L{F(right)} {F(close)}L{F(left)} {F(close)}Z";
    }

    public override void Bumper(Graphics g, GraphicsPath band)
    {
        Sticker(g, band, Paper, U(1.3f), ShadowOff);
    }

    /// <summary>
    /// A pressed bumper gets a plain Strong fill and a thin outline, with no shadow.
    /// </summary>
    public override void BumperDown(Graphics g, GraphicsPath visible)
    {
        g.FillPath(_kit.Brush(Strong), visible);
        g.DrawPath(_kit.Pen(Ink, U(1f), false), visible);
    }

    public override void Trigger(Graphics g, GraphicsPath shape)
    {
        Sticker(g, shape, Paper, U(ShadowOff), ShadowOff);
    }

    /// <summary>
    /// The clip is the trigger shape intersected with the clip rectangle, so the stripes fill only
    /// the level's part of the trigger.
    /// </summary>
    public override void TriggerLevel(Graphics g, GraphicsPath shape, RectangleF clip, Side side, bool pressed, float rim)
    {
        var state = g.Save();
        g.SetClip(shape);
        g.SetClip(clip, CombineMode.Intersect);
        g.FillPath(Stripes(g), shape);

        float edge = U(1.1f);
        // A 1.1-unit ink bar marks the level's edge: the top edge for Top, the right edge for
        // Left, and the left edge otherwise.
        RectangleF mark = side switch
        {
            Side.Top => new RectangleF(clip.X, clip.Y, clip.Width, edge),
            Side.Left => new RectangleF(clip.Right - edge, clip.Y, edge, clip.Height),
            _ => new RectangleF(clip.X, clip.Y, edge, clip.Height)
        };
        g.FillRectangle(_kit.Brush(Ink), mark);
        // The outline is still under the combined clip, so only the part of it inside the level
        // rectangle is drawn here.
        g.DrawPath(_kit.Pen(Ink, U(ShadowOff), false), shape);
        g.Restore(state);
    }

    public override void Outline(Graphics g, GraphicsPath shape, Weight weight, bool opaque = false)
    {
        Sticker(g, shape, Paper, InkWidth(weight), ShadowOff);
    }

    public override void Pressed(Graphics g, GraphicsPath shape, float rim)
    {
        g.FillPath(_kit.Brush(Strong), shape);
        g.DrawPath(_kit.Pen(Ink, U(ShadowOff), false), shape);
    }

    public override void Well(Graphics g, PointF c, float r)
    {
        // The using block disposes the temporary circle path. The well sits closer to its shadow,
        // and its crosshair arms are 18% of the radius.
        using var circle = CirclePath(c, r);
        Sticker(g, circle, Paper, U(ShadowOff), StickOff);
        float arm = r * 0.18f;
        var cross = _kit.Pen(InkSoft, U(1.1f), true);
        g.DrawLine(cross, c.X - arm, c.Y, c.X + arm, c.Y);
        g.DrawLine(cross, c.X, c.Y - arm, c.X, c.Y + arm);
    }

    public override void GroupWell(Graphics g, PointF c, float r)
    {
    }

    public override void Light(Graphics g, GraphicsPath path, bool on)
    {
        // The wide ink stroke under the narrower one leaves an ink border of about 0.85 units on
        // each side.
        g.DrawPath(_kit.Pen(Ink, U(3f), true), path);
        g.DrawPath(_kit.Pen(on ? Strong : Paper, U(1.3f), true), path);
    }

    public override void Seam(Graphics g, PointF a, PointF b)
    {
        g.DrawLine(_kit.Pen(Ink, U(1f), false), a, b);
    }

    public override void Glyph(Graphics g, GraphicsPath fill, GraphicsPath stroke, float strokeWidth, Tone tone, bool pressed)
    {
        if (fill != null)
        {
            // For text, a paper stroke goes under the ink fill, so its outer half rings the glyph.
            if (tone == Tone.Text)
                g.DrawPath(_kit.Pen(Paper, U(1.2f), false), fill);
            g.FillPath(_kit.Brush(Ink), fill);
        }
        if (stroke != null)
            g.DrawPath(_kit.Pen(Ink, Math.Max(strokeWidth, U(0.7f)), true), stroke);
    }

    /// <summary>
    /// A sober radius of 33 gives a cap of 27. A disc is 80% of the sober radius and a puck is
    /// 135%.
    /// </summary>
    public override float CapRadius(float sober) => sober * 27f / 33f;

    public override float DiscRadius(float sober) => sober * 0.8f;

    public override float PuckRadius(float sober) => sober * 1.35f;

    public override void Cap(Graphics g, PointF at, float r, bool clicked)
    {
        using var circle = CirclePath(at, r);
        Sticker(g, circle, clicked ? Accent : Strong, U(1.3f), StickOff);
        g.FillEllipse(_kit.Brush(Ink), OverlayShapes.Circle(at, r * 0.17f));
        if (clicked)
            g.DrawEllipse(_kit.Pen(Paper, U(1f), false), OverlayShapes.Circle(at, r * 0.42f));
    }

    public override void Disc(Graphics g, PointF at, float r, bool clicked)
    {
        using var circle = CirclePath(at, r);
        Sticker(g, circle, clicked ? Accent : Strong, U(1.2f), StickOff);
        g.FillEllipse(_kit.Brush(Ink), OverlayShapes.Circle(at, r * 0.2f));
    }

    public override void Puck(Graphics g, PointF at, float r, PuckState state)
    {
        using var circle = CirclePath(at, r);
        // Beyond is Accent, Dead is Paper, and any other state is Strong.
        var fill = state == PuckState.Beyond ? Accent : state == PuckState.Dead ? Paper : Strong;
        Sticker(g, circle, fill, U(1.2f), StickOff);
        g.FillEllipse(_kit.Brush(Ink), OverlayShapes.Circle(at, r * 0.22f));
        if (state == PuckState.Beyond)
            g.DrawEllipse(_kit.Pen(Paper, U(1f), false), OverlayShapes.Circle(at, r * 0.52f));
    }

    public override void Trail(Graphics g, OverlayStickParts.Trail trail, long now, float ox, float oy, float k, float width, float head, bool big)
    {
        // The ink width depends on big: InkWBig (4) or InkWPad (6), each passed through U.
        trail.DrawInk(g, _kit.Brush(Ink), now, ox, oy, k, U(big ? InkWBig : InkWPad), InkSeconds, U(StickOff), U(StickOff));
    }

    public override bool TrailOnPads => true;

    public override Pen ValueHalo => _valueHalo;

    public override Brush ValueInk(bool dim) => _kit.Brush(dim ? InkSoft : Ink);

    /// <summary>
    /// The text is centred both ways within the pill's bounding box.
    /// </summary>
    public override void NoPad(Graphics g, GraphicsPath pill, string text, Font font)
    {
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center
        };
        Sticker(g, pill, Paper, U(ShadowOff), ShadowOff);
        g.DrawString(text, font, _kit.Brush(Ink), pill.GetBounds(), format);
    }

    public override void NoPadText(Graphics g, GraphicsPath text)
    {
        // Half of the 3.2 paper stroke lies outside the glyph, so the ink fill drawn on top keeps
        // a 1.6-wide paper halo.
        g.DrawPath(_kit.Pen(Paper, 3.2f, false), text);
        g.FillPath(_kit.Brush(Ink), text);
    }

    public override void Dispose()
    {
        _kit.Dispose();
        _valueHalo.Dispose();
        // _stripes is null if no trigger level was ever drawn.
        _stripes?.Dispose();
    }
}
