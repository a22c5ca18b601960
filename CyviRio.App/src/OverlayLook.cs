/*
 * Picks and defines the skin an overlay is painted with: Create chooses one concrete look from the
 * option flags, and every drawing call a docked overlay makes goes through the abstract or virtual
 * members here. The constructor parses the accent colours once and stores the unit and scale that
 * subclasses size their strokes by. Virtual hooks default to drawing nothing or returning null, so
 * a caller can fall back to its own drawing when a look doesn't override them. The nested Kit
 * caches pens and brushes for the life of a look, and the look's Dispose is where they are
 * released. Mix, Alpha and CirclePath are shared colour and shape helpers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// What the shell draws with. Every surface, edge, fill, indicator and animation in a
/// docked overlay is one of these calls, so a docked controller has nothing of its own
/// to draw.
/// </summary>
abstract class OverlayLook : IDisposable
{
    /// <summary>
    /// Design weights for outlines; Width turns Key into 1.2 units, Small into 1.07 units, and
    /// Line, Line2 and Soft into 1.5 units.
    /// </summary>
    public enum Weight { Line, Line2, Soft, Key, Small }

    /// <summary>
    /// A per-look cache of GDI+ pens and brushes, so repeated paint calls reuse the same objects
    /// instead of allocating new ones each frame. Objects it returns stay owned by the kit; callers
    /// must not dispose them, and they are disposed together when the kit is.
    /// </summary>
    protected sealed class Kit : IDisposable
    {
        /// <summary>
        /// Pens are keyed by ARGB value, exact float width and the round flag, so a width of 1.5f
        /// and one of 1.50001f produce two separate pens.
        /// </summary>
        private readonly Dictionary<(int, float, bool), Pen> pens = new();
        private readonly Dictionary<int, SolidBrush> brushes = new();

        /// <summary>
        /// Returns the cached pen for this colour, width and cap style, creating and storing it on
        /// the first request.
        /// </summary>
        public Pen Pen(Color color, float width, bool round = false)
        {
            if (!pens.TryGetValue((color.ToArgb(), width, round), out var pen))
            {
                // Every pen gets round joins; round additionally rounds both line ends.
                pen = new Pen(color, width) { LineJoin = LineJoin.Round };
                if (round) { pen.StartCap = LineCap.Round; pen.EndCap = LineCap.Round; }
                pens[(color.ToArgb(), width, round)] = pen;
            }
            return pen;
        }

        /// <summary>
        /// Brushes are keyed by ARGB alone, so two Color values with the same channels share one
        /// brush.
        /// </summary>
        public SolidBrush Brush(Color color)
        {
            if (!brushes.TryGetValue(color.ToArgb(), out var brush))
            {
                brush = new SolidBrush(color);
                brushes[color.ToArgb()] = brush;
            }
            return brush;
        }

        /// <summary>
        /// Clearing after disposal means a later Pen or Brush call misses the cache and builds a
        /// fresh object rather than handing back a disposed one.
        /// </summary>
        public void Dispose()
        {
            foreach (var pen in pens.Values) pen.Dispose();
            foreach (var brush in brushes.Values) brush.Dispose();
            pens.Clear();
            brushes.Clear();
        }
    }

    /// <summary>
    /// Accent and Strong are parsed once here from the option strings, so every paint call reads
    /// ready colours.
    /// </summary>
    protected OverlayLook(OverlayOptions options, float unit, float scale)
    {
        Options = options;
        Unit = unit;
        Scale = scale;
        Accent = OverlayShapes.ParseColor(options.Accent);
        Strong = OverlayShapes.ParseColor(options.AccentStrong);
    }

    /// <summary>Which skin the options ask for.</summary>
    public static OverlayLook Create(OverlayOptions options, float unit, float scale)
    {
        // The flags are tested in a fixed order: Sticker beats Neon, Neon beats Tournament, and
        // with none of them set the sober look is chosen.
        if (options.Sticker) return new OverlayStickerLook(options, unit, scale);
        if (options.Neon) return new OverlayNeonLook(options, unit, scale);
        if (options.Tournament) return new OverlayTournamentLook(options, unit, scale);
        return new OverlaySoberLook(options, unit, scale);
    }

    protected OverlayOptions Options { get; }

    /// <summary>The factor every design width is multiplied by.</summary>
    public float Unit { get; }

    public float Scale { get; }
    public Color Accent { get; }
    public Color Strong { get; }

    /// <summary>
    /// Scales a design width, e.g. with Unit 2, U(1.5f) gives 3.
    /// </summary>
    protected float U(float baseWidth) => baseWidth * Unit;

    /// <summary>
    /// With Unit 2: Key gives 2.4, Small 2.14, and every other weight 3.
    /// </summary>
    protected float Width(Weight weight) => weight switch
    {
        Weight.Key => U(1.2f),
        Weight.Small => U(1.07f),
        _ => U(1.5f),
    };

    /// <summary>A panel's plate.</summary>
    public abstract void Panel(Graphics g, GraphicsPath plate);

    /// <summary>A single stroke at a design weight: at rest every outline is one of these.</summary>
    public abstract void Outline(Graphics g, GraphicsPath shape, Weight weight, bool opaque = false);

    /// <summary>Hand a paint job its graphics surface.</summary>
    public virtual void Begin(Graphics g) { }

    /// <summary>A trigger's body, for a model that draws closed triggers as tabs; null otherwise.</summary>
    public virtual GraphicsPath Tab(RectangleF box, bool trigger, bool left) => null;

    /// <summary>A direction pad's cross, built to taste; null leaves the arrows to draw themselves.</summary>
    public virtual GraphicsPath Cross(PointF c, float a, float reach) => null;

    /// <summary>A button's label as a path, to the look's own taste; null leaves the font and the position alone.</summary>
    public virtual GraphicsPath Label(string text, RectangleF box) => null;

    /// <summary>A lever's hub; nothing by default.</summary>
    public virtual void Hub(Graphics g, PointF c, float a) { }

    /// <summary>Whether face buttons carry marks; off by default.</summary>
    public virtual bool FaceMarks => false;

    /// <summary>A button's ring, for a look that draws one; nothing by default.</summary>
    public virtual void Ring(Graphics g, GraphicsPath button) { }

    /// <summary>Whether the touch trail draws on the full pads.</summary>
    public virtual bool TrailOnFullPad => false;

    /// <summary>One button's feedback for a pressed state.</summary>
    public abstract void Pressed(Graphics g, GraphicsPath shape, float rim = 0);

    /// <summary>
    /// Feedback while a button lights: the pressed feedback, clipped to the given part
    /// when there is one.
    /// </summary>
    public virtual void Lit(Graphics g, GraphicsPath shape, float rim, RectangleF? part = null)
    {
        // Without a part, the feedback is drawn unclipped. With a part, the state is saved first
        // because SetClip replaces the current clip, and restoring it keeps that clip from
        // reaching later drawing.
        if (part is not { } viewport) { Pressed(g, shape, rim); return; }

        var saved = g.Save();
        g.SetClip(viewport);
        Pressed(g, shape, rim);
        g.Restore(saved);
    }

    /// <summary>What a trigger draws while its level reads; by default its plain level drawing.</summary>
    public virtual void LitLevel(Graphics g, GraphicsPath shape, RectangleF clip, Side side, bool pressed, float rim)
        => TriggerLevel(g, shape, clip, side, pressed, rim);

    /// <summary>A text path over a lit surface; by default a glyph in the text tone.</summary>
    public virtual void LitText(Graphics g, GraphicsPath text, RectangleF? filled, bool pressed)
        => Glyph(g, text, null, 0f, Tone.Text, pressed);

    /// <summary>A message pill and its text.</summary>
    public abstract void NoPad(Graphics g, GraphicsPath pill, string text, Font font);

    /// <summary>A message's text path over its halo.</summary>
    public abstract void NoPadText(Graphics g, GraphicsPath text);

    /// <summary>The halo pen around an amount's readout.</summary>
    public abstract Pen ValueHalo { get; }

    /// <summary>The fill an amount's readout is set in.</summary>
    public abstract Brush ValueInk(bool dim);

    /// <summary>Whether the touch trail draws on the half pads too.</summary>
    public abstract bool TrailOnPads { get; }

    /// <summary>One touch trail; <c>big</c> says whether the instrument is big enough to carry one.</summary>
    public abstract void Trail(Graphics g, OverlayStickParts.Trail trail, long now, float ox, float oy, float k, float width, float head, bool big);

    /// <summary>The joystick's well.</summary>
    public abstract void Well(Graphics g, PointF c, float r);

    /// <summary>The four-button cross's well and the direction pad's.</summary>
    public abstract void GroupWell(Graphics g, PointF c, float r);

    /// <summary>A direction pad's direction indicator; nothing by default.</summary>
    public virtual void Direction(Graphics g, PointF c, float edge, float x, float y) { }

    /// <summary>A glyph. Fill and stroke are what to draw; either may be null.</summary>
    public abstract void Glyph(Graphics g, GraphicsPath fill, GraphicsPath stroke, float strokeWidth, Tone tone, bool pressed = false);

    /// <summary>Blends two colours, with t clamped to [0, 1].</summary>
    public static Color Mix(Color a, Color b, float t)
    {
        // Clamping t keeps every channel within 0 to 255 for FromArgb. Example: mixing alpha 0
        // with alpha 255 at t = 0.5 gives 127.5, which Math.Round rounds to the even 128.
        t = Math.Clamp(t, 0, 1);
        return Color.FromArgb(
            (int)Math.Round(a.A + (b.A - a.A) * t),
            (int)Math.Round(a.R + (b.R - a.R) * t),
            (int)Math.Round(a.G + (b.G - a.G) * t),
            (int)Math.Round(a.B + (b.B - a.B) * t));
    }

    /// <summary>One colour at a fixed alpha, clamped to [0, 255].</summary>
    public static Color Alpha(Color c, int alpha) => Color.FromArgb(Math.Clamp(alpha, 0, 255), c);

    /// <summary>A circle as a path.</summary>
    protected static GraphicsPath CirclePath(PointF c, float r)
    {
        // The caller owns the returned path and must dispose it.
        var path = new GraphicsPath();
        path.AddEllipse(OverlayShapes.Circle(c, r));
        return path;
    }

    /// <summary>
    /// The colour drawn behind the overlay; the sober look returns its surface at full alpha.
    /// </summary>
    public abstract Color Backing { get; }

    /// <summary>
    /// Picks a glyph's ink when it isn't pressed.
    /// </summary>
    public enum Tone { Bright, Text, Dim }

    /// <summary>
    /// The edge a trigger's level grows from; in the sober look's notch, Left and Right fill from
    /// their own edge and Top fills from the bottom up.
    /// </summary>
    public enum Side { Top, Left, Right }

    /// <summary>
    /// Whether the puck sits normally, inside the dead zone, or is clamped beyond its edge.
    /// </summary>
    public enum PuckState { Normal, Dead, Beyond }

    /// <summary>The instrument's face: its surface and its parts, with the surface at the given alpha.</summary>
    public abstract void Dial(Graphics g, GraphicsPath dial, int surfaceAlpha, GraphicsPath zone, GraphicsPath dodge, float line);

    /// <summary>The dodge wedge while the ring is in it.</summary>
    public abstract void DodgeOn(Graphics g, GraphicsPath dodge, float line);

    /// <summary>The dial's needle.</summary>
    public abstract void Needle(Graphics g, float x1, float y1, float x2, float y2, float line);

    /// <summary>The shell's plastic: one body under everything a pad is made of.</summary>
    public abstract void Shell(Graphics g, GraphicsPath body, GraphicsPath deck, GraphicsPath highlight);

    /// <summary>A bumper band, raised off the shell.</summary>
    public abstract void Bumper(Graphics g, GraphicsPath band);

    /// <summary>A bumper while it's pressed.</summary>
    public abstract void BumperDown(Graphics g, GraphicsPath visible);

    /// <summary>A trigger's body, filled as a surface.</summary>
    public abstract void Trigger(Graphics g, GraphicsPath shape);

    /// <summary>
    /// A trigger while its level reads: the fill within the level's clip, and the rim
    /// while its button is down.
    /// </summary>
    public abstract void TriggerLevel(Graphics g, GraphicsPath shape, RectangleF clip, Side side, bool pressed, float rim);

    /// <summary>An indicator light, on or at rest.</summary>
    public abstract void Light(Graphics g, GraphicsPath path, bool on);

    /// <summary>The seam between the two gaps.</summary>
    public abstract void Seam(Graphics g, PointF a, PointF b);

    /// <summary>A flat disc in the pad's own colour.</summary>
    public abstract void Disc(Graphics g, PointF at, float r, bool clicked);

    /// <summary>A flat disc while its button's down; by default the plain disc.</summary>
    public virtual void LitDisc(Graphics g, PointF at, float r, bool clicked) => Disc(g, at, r, clicked);

    /// <summary>The stick's cap radius for a given sober radius.</summary>
    public abstract float CapRadius(float sober);

    /// <summary>The dial's disc radius for a given sober radius.</summary>
    public abstract float DiscRadius(float sober);

    /// <summary>The puck's radius for a given sober radius.</summary>
    public abstract float PuckRadius(float sober);

    /// <summary>
    /// The stick's cap, at radius r, drawn differently while the stick is clicked.
    /// </summary>
    public abstract void Cap(Graphics g, PointF at, float r, bool clicked);

    /// <summary>The puck, at rest or clamped beyond its edge.</summary>
    public abstract void Puck(Graphics g, PointF at, float r, PuckState state);

    /// <summary>
    /// Each look releases its own cached pens, brushes and helpers here.
    /// </summary>
    public abstract void Dispose();
}
