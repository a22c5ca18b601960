/*
 * Paints overlays as graphite surfaces with semi-transparent white ink, using the options' accent
 * colours only for pressed, lit and beyond-range states. Plain calls such as Pressed, TriggerLevel
 * and Disc fill with a flat accent. The lit variants (Lit, LitLevel, LitDisc) hand the shape to an
 * OverlayPress, which provides an aura, a fill and a rim. All pens and brushes come from one Kit
 * except the trail and halo pens, and the look owns and disposes the kit, both pens and the press.
 * The radius hooks return their input unchanged, so sober sizes are the baseline.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// An overlay's look: graphite surfaces, white ink, the accent as the only colour
/// that isn't grey.
/// </summary>
sealed class OverlaySoberLook : OverlayLook
{
    /// <summary>
    /// Every colour the sober overlays lay down.
    /// </summary>
    public static readonly Color Surface = Color.FromArgb(0xE0, 18, 18, 18);

    /// <summary>
    /// Text2 and White70 share one value, as do Line2 and White45; each name is used in its own
    /// place.
    /// </summary>
    public static readonly Color SurfaceEdge = Color.FromArgb(64, 255, 255, 255);

    public static readonly Color Line = Color.FromArgb(217, 255, 255, 255);

    public static readonly Color Line2 = Color.FromArgb(115, 255, 255, 255);

    public static readonly Color Text2 = Color.FromArgb(179, 255, 255, 255);

    public static readonly Color Glyph1 = Color.FromArgb(230, 255, 255, 255);

    public static readonly Color Glyph2 = Color.FromArgb(140, 255, 255, 255);

    public static readonly Color OnAccent = Color.White;

    public static readonly Color Veil = Color.FromArgb(190, 12, 12, 14);

    /// <summary>
    /// Ink for Soft-weight outlines and for GroupWell.
    /// </summary>
    static readonly Color Soft = Color.FromArgb(77, 255, 255, 255);

    static readonly Color BumperFill = Color.FromArgb(240, 30, 30, 34);

    static readonly Color DeckLine = Color.FromArgb(36, 255, 255, 255);

    static readonly Color White70 = Color.FromArgb(179, 255, 255, 255);

    static readonly Color LightRest = Color.FromArgb(102, 255, 255, 255);

    static readonly Color CapTop = Color.FromArgb(64, 0, 0, 0);

    static readonly Color RingWhite = Color.FromArgb(0x99, 255, 255, 255);

    static readonly Color NeedleWhite = Color.FromArgb(0x5A, 255, 255, 255);

    static readonly Color DodgeWhite = Color.FromArgb(64, 255, 255, 255);

    static readonly Color ZoneWhite = Color.FromArgb(24, 255, 255, 255);

    static readonly Color White45 = Color.FromArgb(115, 255, 255, 255);

    static readonly Color PuckRim = Color.FromArgb(90, 0, 0, 0);

    static readonly Color LitInk = Color.FromArgb(235, 18, 18, 18);

    /// <summary>
    /// TrailW and TrailAlpha are handed to each trail's Draw, alongside the trail pen and the
    /// accent.
    /// </summary>
    const float TrailW = 1.8f;

    const int TrailAlpha = 150;

    /// <summary>
    /// The four aura constants are passed only to the OverlayPress built in the constructor.
    /// </summary>
    const int AuraBase = 0xB4;

    const int AuraStrong = 0x80;

    const float AuraBlur = 4.0f;

    const float AuraGrow = 3.0f;

    /// <summary>
    /// LitLevel's aura snaps to tenths of the shape's box; see Notch.
    /// </summary>
    const int LevelNotches = 10;

    /// <summary>
    /// Built once in the constructor from the accent colours and scale, and disposed with the look.
    /// </summary>
    readonly OverlayPress press;

    readonly Kit kit = new();

    /// <summary>
    /// Drawn in white; the trail's Draw receives the accent colour separately.
    /// </summary>
    readonly Pen trailPen = new(Color.White, TrailW);

    /// <summary>
    /// Exposed through ValueHalo and reused by NoPadText; the look owns it, so callers must not
    /// dispose it.
    /// </summary>
    readonly Pen valueHalo = new(Color.FromArgb(110, 0, 0, 0), 2.4f) { LineJoin = LineJoin.Round };

    public OverlaySoberLook(OverlayOptions options, float unit, float scale) : base(options, unit, scale)
    {
        press = new(Accent, Strong, scale, 255, AuraBase, AuraStrong, AuraBlur, AuraGrow, false);
    }

    /// <summary>
    /// Bright uses Glyph1, Text uses Text2, and Dim falls through to Glyph2.
    /// </summary>
    Color ToneColor(Tone tone) => tone switch
    {
        Tone.Bright => Glyph1,
        Tone.Text => Text2,
        _ => Glyph2,
    };

    /// <summary>
    /// The widths come from the base Width. Small and Line2 both fall through to the Line2 colour,
    /// and Key uses Glyph2.
    /// </summary>
    Pen WeightPen(Weight weight) => weight switch
    {
        Weight.Line => kit.Pen(Line, Width(weight)),
        Weight.Soft => kit.Pen(Soft, Width(weight)),
        Weight.Key => kit.Pen(Glyph2, Width(weight)),
        _ => kit.Pen(Line2, Width(weight)),
    };

    /// <summary>
    /// Filled first and edged second, so the edge sits on top of the surface.
    /// </summary>
    public override void Panel(Graphics g, GraphicsPath plate)
    {
        g.FillPath(kit.Brush(Surface), plate);
        g.DrawPath(kit.Pen(SurfaceEdge, U(1.0f)), plate);
    }

    public override void Dial(Graphics g, GraphicsPath dial, int surfaceAlpha, GraphicsPath zone, GraphicsPath dodge, float line)
    {
        g.FillPath(kit.Brush(Alpha(Surface, surfaceAlpha)), dial);
        if (zone is not null)
        {
            var saved = g.Save();
            g.SetClip(dial);
            g.FillPath(kit.Brush(ZoneWhite), zone);
            g.Restore(saved);
        }
        if (dodge is not null)
            g.DrawPath(kit.Pen(DodgeWhite, line * 0.75f), dodge);
        g.DrawPath(kit.Pen(RingWhite, line), dial);
    }

    /// <summary>
    /// Strong at alpha 220, drawn at the full line width.
    /// </summary>
    public override void DodgeOn(Graphics g, GraphicsPath dodge, float line)
        => g.DrawPath(kit.Pen(Alpha(Strong, 220), line), dodge);

    /// <summary>
    /// The needle is 0.8 of the line width, with round caps.
    /// </summary>
    public override void Needle(Graphics g, float x1, float y1, float x2, float y2, float line)
        => g.DrawLine(kit.Pen(NeedleWhite, line * 0.8f, round: true), x1, y1, x2, y2);

    /// <summary>
    /// The surface colour forced to full opacity.
    /// </summary>
    public override Color Backing => Color.FromArgb(255, Surface);

    /// <summary>
    /// Deck lines are intersected with the body so they stay inside it without discarding the
    /// caller's clip, and the edge is drawn last over them.
    /// </summary>
    public override void Shell(Graphics g, GraphicsPath body, GraphicsPath deck, GraphicsPath highlight)
    {
        g.FillPath(kit.Brush(Surface), body);
        if (deck is not null)
        {
            var saved = g.Save();
            g.SetClip(body, CombineMode.Intersect);
            g.DrawPath(kit.Pen(DeckLine, U(1.5f)), deck);
            g.Restore(saved);
        }
        g.DrawPath(kit.Pen(SurfaceEdge, U(1.5f)), body);
    }

    public override void Bumper(Graphics g, GraphicsPath band)
    {
        g.FillPath(kit.Brush(BumperFill), band);
        g.DrawPath(kit.Pen(SurfaceEdge, U(1.5f)), band);
    }

    /// <summary>
    /// A flat accent fill with no edge.
    /// </summary>
    public override void BumperDown(Graphics g, GraphicsPath visible)
        => g.FillPath(kit.Brush(Accent), visible);

    public override void Trigger(Graphics g, GraphicsPath shape)
    {
        g.FillPath(kit.Brush(Surface), shape);
        g.DrawPath(kit.Pen(SurfaceEdge, U(1.5f)), shape);
    }

    /// <summary>
    /// The fill is limited to the clip, while the rim is drawn after ResetClip so it outlines the
    /// whole shape. The rim appears only when pressed with a positive width.
    /// </summary>
    public override void TriggerLevel(Graphics g, GraphicsPath shape, RectangleF clip, Side side, bool pressed, float rim)
    {
        g.SetClip(clip);
        g.FillPath(kit.Brush(Accent), shape);
        g.ResetClip();
        if (pressed && rim > 0)
            g.DrawPath(kit.Pen(Accent, rim), shape);
    }

    /// <summary>
    /// opaque paints the surface first, hiding whatever lies under the outline.
    /// </summary>
    public override void Outline(Graphics g, GraphicsPath shape, Weight weight, bool opaque = false)
    {
        if (opaque) g.FillPath(kit.Brush(Surface), shape);
        g.DrawPath(WeightPen(weight), shape);
    }

    /// <summary>
    /// A rim of 0 or less draws no stroke, leaving only the fill.
    /// </summary>
    public override void Pressed(Graphics g, GraphicsPath shape, float rim)
    {
        g.FillPath(kit.Brush(Accent), shape);
        if (rim > 0) g.DrawPath(kit.Pen(Accent, rim), shape);
    }

    /// <summary>
    /// The aura is drawn before any clip is set, and press.Aura receives the part itself. Fill and
    /// rim are then clipped to the part, and restoring the state removes that clip.
    /// </summary>
    public override void Lit(Graphics g, GraphicsPath shape, float rim, RectangleF? part = null)
    {
        press.Aura(g, shape, part);
        var saved = g.Save();
        if (part is { } viewport) g.SetClip(viewport);
        g.FillPath(press.Fill(shape, part), shape);
        if (rim > 0)
            g.DrawPath(press.Rim(shape, part, rim), shape);
        g.Restore(saved);
    }

    /// <summary>
    /// The aura appears only while pressed and covers the notch rectangle rather than the raw clip.
    /// The fill is clipped to the level, while the rim covers the whole shape.
    /// </summary>
    public override void LitLevel(Graphics g, GraphicsPath shape, RectangleF clip, Side side, bool pressed, float rim)
    {
        if (pressed)
            press.Aura(g, shape, Notch(press.Bounds(shape), clip, side));

        var saved = g.Save();
        g.SetClip(clip);
        g.FillPath(press.Fill(shape), shape);
        g.Restore(saved);

        if (pressed && rim > 0)
            g.DrawPath(press.Rim(shape, null, rim), shape);
    }

    /// <summary>The part of a shape's bounds a given side of a notched clip leaves open: the same notch the fill cuts, over the path's own box.</summary>
    static RectangleF Notch(RectangleF b, RectangleF clip, Side side)
    {
        // Converts the filled length to tenths of the size, rounds it, and clamps it between one
        // and ten notches. With size 40: a fill of 13 gives 3.25, then 3 notches, then 12; a fill
        // of 0 still gives one notch, 4; and a fill of 50 caps at 40.
        static float Snap(float done, float size)
            => size * Math.Clamp(MathF.Round(done / size * LevelNotches), 1, LevelNotches) / LevelNotches;

        // Left places the right edge at b.Left plus the snapped width, and Right places the left
        // edge at b.Right minus it. Top, the default, places the top edge at b.Bottom minus the
        // snapped height. Every other edge is taken from the clip.
        return side switch
        {
            Side.Left => RectangleF.FromLTRB(clip.Left, clip.Top, b.Left + Snap(clip.Right - b.Left, b.Width), clip.Bottom),
            Side.Right => RectangleF.FromLTRB(b.Right - Snap(b.Right - clip.Left, b.Width), clip.Top, clip.Right, clip.Bottom),
            _ => RectangleF.FromLTRB(clip.Left, b.Bottom - Snap(b.Bottom - clip.Top, b.Height), clip.Right, clip.Bottom),
        };
    }

    /// <summary>
    /// The strip is intersected with any existing clip, and without a strip the whole text is
    /// filled. Ink is always LitInk, whatever pressed says.
    /// </summary>
    public override void LitText(Graphics g, GraphicsPath text, RectangleF? filled, bool pressed)
    {
        var saved = g.Save();
        if (filled is { } strip) g.SetClip(strip, CombineMode.Intersect);
        g.FillPath(kit.Brush(LitInk), text);
        g.Restore(saved);
    }

    /// <summary>
    /// When not clicked, this is the plain disc. When clicked, press.Circle takes only a radius, so
    /// the translation moves it onto at for aura and fill.
    /// </summary>
    public override void LitDisc(Graphics g, PointF at, float r, bool clicked)
    {
        if (!clicked)
        {
            Disc(g, at, r, false);
            return;
        }

        var path = press.Circle(r);
        var saved = g.Save();
        g.TranslateTransform(at.X, at.Y);
        press.Aura(g, path);
        g.FillPath(press.Fill(path), path);
        g.Restore(saved);
    }

    /// <summary>
    /// The stick well uses Line2 ink, and GroupWell uses the fainter Soft ink.
    /// </summary>
    public override void Well(Graphics g, PointF c, float r)
        => g.DrawEllipse(kit.Pen(Line2, U(1.5f)), OverlayShapes.Circle(c, r));

    public override void GroupWell(Graphics g, PointF c, float r)
        => g.DrawEllipse(kit.Pen(Soft, U(1.5f)), OverlayShapes.Circle(c, r));

    /// <summary>
    /// The width is a fixed 2.2, not scaled by Unit.
    /// </summary>
    public override void Light(Graphics g, GraphicsPath path, bool on)
        => g.DrawPath(kit.Pen(on ? Accent : LightRest, 2.2f, round: true), path);

    public override void Seam(Graphics g, PointF a, PointF b)
        => g.DrawLine(kit.Pen(Line2, U(1.0f)), a, b);

    /// <summary>
    /// Pressed ink is always OnAccent, whatever the tone; a null fill or stroke is skipped.
    /// </summary>
    public override void Glyph(Graphics g, GraphicsPath fill, GraphicsPath stroke, float strokeWidth, Tone tone, bool pressed)
    {
        var ink = pressed ? OnAccent : ToneColor(tone);
        if (fill is not null) g.FillPath(kit.Brush(ink), fill);
        if (stroke is not null) g.DrawPath(kit.Pen(ink, strokeWidth, round: true), stroke);
    }

    public override float CapRadius(float sober) => sober;

    public override float DiscRadius(float sober) => sober;

    public override float PuckRadius(float sober) => sober;

    /// <summary>
    /// An inner ring sits at 24/33 of the radius, so r = 33 gives a ring of radius 24.
    /// </summary>
    public override void Cap(Graphics g, PointF at, float r, bool clicked)
    {
        g.FillEllipse(kit.Brush(clicked ? Accent : Glyph1), OverlayShapes.Circle(at, r));
        g.DrawEllipse(kit.Pen(CapTop, 2.5f), OverlayShapes.Circle(at, r * 24f / 33f));
    }

    public override void Disc(Graphics g, PointF at, float r, bool clicked)
        => g.FillEllipse(kit.Brush(clicked ? Accent : Glyph1), OverlayShapes.Circle(at, r));

    /// <summary>
    /// Beyond fills with Strong, Dead with White45, and Normal with white. The rim width is
    /// max(0.8, 0.9 / Scale): Scale 1 gives 0.9, and Scale 2 gives 0.45, raised to 0.8. Beyond also
    /// adds a white dot at 0.36 of the radius.
    /// </summary>
    public override void Puck(Graphics g, PointF at, float r, PuckState state)
    {
        var circle = OverlayShapes.Circle(at, r);
        g.FillEllipse(kit.Brush(state == PuckState.Beyond ? Strong : state == PuckState.Dead ? White45 : Color.White), circle);
        g.DrawEllipse(kit.Pen(PuckRim, Math.Max(0.8f, 0.9f / Scale)), circle);
        if (state == PuckState.Beyond)
            g.FillEllipse(kit.Brush(Color.White), OverlayShapes.Circle(at, r * 0.36f));
    }

    /// <summary>
    /// Draws only when big is true; otherwise nothing is drawn.
    /// </summary>
    public override void Trail(Graphics g, OverlayStickParts.Trail trail, long now, float ox, float oy, float k, float width, float head, bool big)
    {
        if (big)
            trail.Draw(g, trailPen, Accent, TrailW, TrailAlpha, now, ox, oy, k);
    }

    public override bool TrailOnPads => false;

    public override Pen ValueHalo => valueHalo;

    public override Brush ValueInk(bool dim) => kit.Brush(dim ? White45 : White70);

    /// <summary>
    /// The StringFormat is made and disposed on each call, and the text is centred on the pill's
    /// bounds over the veil.
    /// </summary>
    public override void NoPad(Graphics g, GraphicsPath pill, string text, Font font)
    {
        using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        g.FillPath(kit.Brush(Veil), pill);
        g.DrawString(text, font, kit.Brush(Glyph1), pill.GetBounds(), center);
    }

    /// <summary>
    /// Reuses the value halo pen, with white fill.
    /// </summary>
    public override void NoPadText(Graphics g, GraphicsPath text)
        => OverlayStickParts.NoPad(g, text, valueHalo, kit.Brush(Color.White));

    /// <summary>
    /// Releases everything this look owns: the kit's cache, both pens and the press.
    /// </summary>
    public override void Dispose()
    {
        kit.Dispose();
        trailPen.Dispose();
        valueHalo.Dispose();
        press.Dispose();
    }
}
