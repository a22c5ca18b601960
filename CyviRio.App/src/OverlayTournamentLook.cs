/*
 * Draws every overlay part in a dark navy-and-orange style built on slanted parallelograms,
 * overriding the OverlayLook drawing hooks one by one. Callers hand in ready-made paths and
 * rectangles; resting parts get a navy fill and a faint edge, while lit or pressed parts are
 * filled with the orange gradient from Hot and then given the sheen band from SheenOn. Gradient
 * brushes, shape bounds and no-pad bars are cached in dictionaries keyed by the caller's path
 * objects. The four-point scratch array _quad is shared by several methods. The label font is
 * chosen once per process and reused by every instance.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// The Tournament look: a dark navy / orange dress played with a slight slant,
/// for display at a distance.
///
/// Shapes:
///  - tiles and tabs: parallelogram leaning by Slant times the box height
///  - cross: four arms with chamfered tips
///  - hub: a diamond in the accent colour
///  - player plate: panel with two straight chamfers, an orange pennant
///    along its top and three slanted stripes
///  - triggers and bumpers: navy body, lit with an orange gradient and a sheen
///  - sticks: white heads with an orange core, orange when clicked
/// </summary>
internal sealed class OverlayTournamentLook : OverlayLook
{
    /// <summary>
    /// Every pen and solid brush in this look comes from _kit and is never disposed per call;
    /// Dispose releases the kit as a whole.
    /// </summary>
    readonly OverlayLook.Kit _kit = new();

    /// <summary>
    /// Semi-transparent black outline, 2.4 wide with round joins, served through ValueHalo and
    /// passed to the no-pad text; this instance owns it and disposes it.
    /// </summary>
    readonly Pen _valueHalo = new(Color.FromArgb(180, 0, 0, 0), 2.4f)
    { LineJoin = LineJoin.Round };

    public OverlayTournamentLook(OverlayOptions options, float unit, float scale)
        : base(options, unit, scale) { }

    // Player plates: strong ink on the translucent navy and tabs.
    internal const int PlateAlpha = 230;

    /// <summary>
    /// Null until LabelFont is first read; after that the chosen family, style and width factor are
    /// kept for the process's lifetime.
    /// </summary>
    static (string, FontStyle, float)? _labelFont;

    #region Fonts and paths

    // Bahnschrift is a Windows font; not every machine has it.
    internal static (string Family, FontStyle Style, float WidthFactor) LabelFont =>
        _labelFont ??= PickLabelFont();

    /// <summary>
    /// Walks the candidates in order and returns the first one that is really installed, so
    /// condensed faces win over plain ones that have to be squashed.
    /// </summary>
    static (string, FontStyle, float) PickLabelFont()
    {
        // The width factor narrows the non-condensed faces (0.84 or 0.82) so that labels take up
        // roughly the same width whichever family is picked.
        foreach (var (family, style, factor) in new[]
        {
            ("Bahnschrift SemiBold Condensed", FontStyle.Regular, 1.00f),
            ("Bahnschrift Condensed", FontStyle.Bold, 1.00f),
            ("Bahnschrift", FontStyle.Bold, 0.84f),
            ("Arial Narrow", FontStyle.Bold, 1.00f),
            ("Segoe UI Semibold", FontStyle.Regular, 0.82f),
            ("Segoe UI", FontStyle.Bold, 0.82f),
        })
        {
            try
            {
                // A family name that cannot be resolved can throw ArgumentException; the catch
                // below just moves on to the next candidate.
                using var fontFamily = new FontFamily(family);
                if (!string.Equals(fontFamily.Name, family, StringComparison.OrdinalIgnoreCase))
                    continue;  // substituted: this family is not installed
                // When the preferred style is missing, the family is still used in Regular rather
                // than skipped.
                if (fontFamily.IsStyleAvailable(style))
                    return (family, style, factor);
                if (fontFamily.IsStyleAvailable(FontStyle.Regular))
                    return (family, FontStyle.Regular, factor);
            }
            catch (ArgumentException) { }
        }
        // Reached only when no candidate resolves; the generic sans serif is squashed like the
        // other non-condensed faces.
        return (FontFamily.GenericSansSerif.Name, FontStyle.Bold, 0.82f);
    }

    // A label's GraphicsPath in label space, centred on center, italic-sheared
    // and horizontally squashed by the font's width factor.
    internal static GraphicsPath LabelPath(string text, float size, PointF center)
    {
        // The font is resolved once through LabelFont, so this method never goes back to probing
        // families.
        var (family, style, widthFactor) = LabelFont;
        var path = new GraphicsPath();
        // AddString takes size as the em height in path units; GenericTypographic leaves out
        // layout padding, so the bounds taken next fit the glyphs closely. The caller owns the
        // returned path.
        using (var fontFamily = new FontFamily(family))
            path.AddString(text, fontFamily, (int)style, size, PointF.Empty,
                StringFormat.GenericTypographic);
        var bounds = path.GetBounds();
        // Matrix calls prepend, so points go through these steps in reverse order: move the glyph
        // centre to the origin, squash x by the width factor, shear, then move to center.
        using var map = new Matrix();
        map.Translate(center.X, center.Y);
        // With a shear of −0.2, a point 10 units above the centre (y = −10) moves 2 units right,
        // so the text leans forward like italics.
        map.Shear(Shear, 0);
        map.Scale(widthFactor, 1);
        map.Translate(-(bounds.X + bounds.Width / 2), -(bounds.Y + bounds.Height / 2));
        path.Transform(map);
        return path;
    }
    #endregion

    #region Tabs and buttons

    /// <summary>
    /// Horizontal lean per unit of height: a tab 20 high has its top edge shifted 8.4 to the right.
    /// TabPoints, LitLevel, SheenOn's band and the no-pad bar all follow this lean.
    /// </summary>
    internal const float Slant = 0.42f;
    /// <summary>
    /// Applied to labels only; LabelPath uses it as the x-shear factor.
    /// </summary>
    const float Shear = -0.2f;

    // The straight chamfers cut off two corners of the player plate.
    const float Chamfer = 11f;

    // Buttons are parallelograms on tabs. The slant is
    // Slant in every case, so a button meets a neighbour edge-to-edge with
    // nothing drawn between them.
    internal static PointF[] TabPoints(RectangleF box)
    {
        // Example: box (0, 0, 100, 20) gives spine 8.4 and corners (8.4,0), (100,0), (91.6,20),
        // (0,20). Both sides run parallel, so tabs of equal height placed side by side share their
        // slanted edges.
        float spine = box.Height * Slant;
        return new[]
        {
            new PointF(box.X + spine, box.Y), new PointF(box.Right, box.Y),
            new PointF(box.Right - spine, box.Bottom), new PointF(box.X, box.Bottom),
        };
    }

    /// <summary>
    /// Every tab uses the same parallelogram; trigger and left do not change the shape.
    /// </summary>
    public override GraphicsPath Tab(RectangleF box, bool trigger, bool left)
    {
        var path = new GraphicsPath();
        path.AddPolygon(TabPoints(box));
        return path;
    }

    // Cross: one arm with a chamfered tip, turned a quarter turn for each
    // of the four directions.
    public override GraphicsPath Cross(PointF c, float a, float reach)
    {
        // d is how far the chamfer cuts into each tip. Example a = 10, reach = 30: d = 7.5, and
        // the up arm runs (−10,−22.5), (−2.5,−30), (2.5,−30), (10,−22.5), then the inner corner
        // (10,−10).
        float d = a * 0.75f;
        var rect = new PointF[]
        {
            new(-a, -reach + d), new(-a + d, -reach),
            new(a - d, -reach),  new(a, -reach + d), new(a, -a),
        };
        // Five points per arm, twenty in all. Each arm's inner corner joins the next arm's first
        // point: after the up arm's (10,−10), the right arm starts at (22.5,−10). The result is
        // one closed outline that runs clockwise on screen.
        var cross = new PointF[rect.Length * 4];
        for (int arm = 0; arm < 4; arm++)
            for (int i = 0; i < rect.Length; i++)
            {
                float along = rect[i].X, across = rect[i].Y;
                // Each case turns the up-pointing template a quarter turn clockwise per arm, with
                // y pointing down: arm 1 maps (x, y) to (−y, x), so the tip at y = −reach ends up
                // at x = +reach.
                var (dx, dy) = arm switch
                {
                    1 => (-across, along),   // right
                    2 => (-along, -across),  // down
                    3 => (across, -along),   // left
                    _ => (along, across),    // up
                };
                cross[arm * rect.Length + i] = new PointF(c.X + dx, c.Y + dy);
            }
        var path = new GraphicsPath();
        path.AddPolygon(cross);
        return path;
    }
    #endregion

    #region Panels

    /// <summary>
    /// The glyph height is 77% of the box and its centre sits 4% of the height below the box
    /// centre.
    /// </summary>
    public override GraphicsPath Label(string text, RectangleF box) =>
        LabelPath(text, box.Height * 0.77f, new PointF(
            box.X + box.Width / 2, box.Y + box.Height / 2 + box.Height * 0.04f));

    // The hub: a diamond in the accent colour.
    public override void Hub(Graphics g, PointF c, float a)
    {
        // Example a = 20: the diamond reaches 9 units up, down, left and right of c.
        float w = a * 0.45f;  // half-diagonal
        // _quad is shared scratch; FillPolygon uses it straight away, before any other method can
        // refill it.
        _quad[0] = new PointF(c.X,     c.Y - w);   // up
        _quad[1] = new PointF(c.X + w, c.Y);       // right
        _quad[2] = new PointF(c.X,     c.Y + w);   // down
        _quad[3] = new PointF(c.X - w, c.Y);       // left
        g.FillPolygon(_kit.Brush(Accent), _quad);  // orange, the tab colour
    }

    public override bool FaceMarks => true;

    // A white ring just inside every lit button and a strong ring outside it.
    public override void Ring(Graphics g, GraphicsPath button)
    {
        // The rings are circles based on the button's bounds, so a non-round button still gets
        // round rings sized to its shorter side.
        RectangleF b = Bounds(button);
        PointF c = new(b.X + b.Width / 2, b.Y + b.Height / 2);
        float r = Math.Min(b.Width, b.Height) / 2;
        g.DrawEllipse(_kit.Pen(Color.White, U(1), false), OverlayShapes.Circle(c, r - U(0.5f)));
        g.DrawEllipse(_kit.Pen(Strong, U(1.2f), false), OverlayShapes.Circle(c, r + U(2.8f)));
    }

    public override bool TrailOnFullPad => true;

    /// <summary>
    /// Bounds are computed once per path object (reference key) and reused on every later call for
    /// that path.
    /// </summary>
    RectangleF Bounds(GraphicsPath shape)
    {
        if (!_bounds.TryGetValue(shape, out var box))
        {
            box = shape.GetBounds();
            _bounds[shape] = box;
        }
        return box;
    }

    // The lit orange gradient, cached per shape and part.
    LinearGradientBrush Hot(GraphicsPath shape, RectangleF? part = null)
    {
        // A whole-shape brush and each part brush are cached separately under (shape, part); the
        // whole shape uses RectangleF.Empty as its key.
        RectangleF key = part ?? RectangleF.Empty;
        if (!_hot.TryGetValue((shape, key), out var brush))
        {
            // The gradient spans only the visible part, so a part-lit shape still shows the full
            // run from Strong to Accent. If the part misses the shape, the whole bounds are used
            // instead, which keeps the brush rectangle from being empty.
            RectangleF box = part is RectangleF p
                ? RectangleF.Intersect(p, Bounds(shape)) : Bounds(shape);
            if (box.Width <= 0 || box.Height <= 0)
                box = Bounds(shape);
            // Growing the box by one unit keeps the shape's outer pixels inside the gradient
            // rather than right on its wrap boundary.
            box = RectangleF.Inflate(box, 1, 1);
            brush = new LinearGradientBrush(box, Strong, Accent, LinearGradientMode.BackwardDiagonal);
            _hot[(shape, key)] = brush;
        }
        return brush;
    }

    /// <summary>
    /// Returns a new brush on every call; Trigger and Outline dispose it with using. It runs from
    /// Navy3 at the top to Navy2 at the bottom.
    /// </summary>
    static LinearGradientBrush Body(RectangleF box) =>
        new(RectangleF.Inflate(box, 0, 1), Navy3, Navy2, LinearGradientMode.Vertical);

    // A slanted band of light across the middle of a lit shape.
    void SheenOn(Graphics g, GraphicsPath shape, RectangleF b)
    {
        // Example b = (0, 0, 100, 20): x = 50, w = max(14, 4.4) = 14, lean = 11, so the band is
        // (61,−1), (75,−1), (64,21), (50,21). That leans the same way as the tabs, only a bit more
        // steeply.
        float x = b.X + b.Width * 0.5f;
        float w = Math.Max(b.Width * 0.14f, b.Height * 0.22f);
        float lean = b.Height * 0.55f;
        _quad[0] = new PointF(x + lean, b.Y - 1);
        _quad[1] = new PointF(x + w + lean, b.Y - 1);
        _quad[2] = new PointF(x + w, b.Bottom + 1);
        _quad[3] = new PointF(x, b.Bottom + 1);
        // Save/Restore brings back whatever clip the caller had, so clipping to the shape does not
        // leak out of this method.
        var state = g.Save();
        g.SetClip(shape, CombineMode.Intersect);
        g.FillPolygon(_kit.Brush(Sheen), _quad);
        g.Restore(state);
    }

    // The stick heads' orange core, cached per radius and centred on the origin.
    LinearGradientBrush Core(float r)
    {
        // The key is the exact float radius, so each distinct radius (including a head's 0.46·r
        // core) gets its own brush.
        if (!_cores.TryGetValue(r, out var brush))
        {
            // The brush rectangle is centred on the origin because Head translates the graphics to
            // the stick position before filling.
            brush = new LinearGradientBrush(new RectangleF(-r - 1, -r - 1, 2 * r + 2, 2 * r + 2),
                Strong, Accent, LinearGradientMode.BackwardDiagonal);
            _cores[r] = brush;
        }
        return brush;
    }

    public override void Panel(Graphics g, GraphicsPath plate)
    {
        // The plate is inset 2.5 on each side and 1.5 top and bottom. The top-left and
        // bottom-right corners are cut at 45° by Chamfer.
        RectangleF b = plate.GetBounds();
        float l = b.X + 2.5f, t = b.Y + 1.5f, r = b.Right - 2.5f, bot = b.Bottom - 1.5f, c = Chamfer;
        using var path = new GraphicsPath();
        path.AddPolygon(new[]
        {
            new PointF(l + c, t), new PointF(r, t),
            new PointF(r, bot - c), new PointF(r - c, bot), new PointF(l, bot), new PointF(l, t + c),
        });
        // The fill is Navy at alpha PlateAlpha, so the plate stays slightly translucent.
        g.FillPath(_kit.Brush(Alpha(Navy, PlateAlpha)), path);
        g.DrawPath(_kit.Pen(Edge, U(0.8f), false), path);
        // A strip 2.6 high along the top, from the end of the top-left chamfer to the right edge.
        // Its left end is pulled back 2.6 so it follows the chamfer's angle.
        using var pennant = new GraphicsPath();
        pennant.AddPolygon(new[]
        {
            new PointF(l + c, t), new PointF(r, t), new PointF(r, t + 2.6f),
            new PointF(l + c - 2.6f, t + 2.6f),
        });
        // This gradient brush is created per call and disposed right after use, unlike the cached
        // ones.
        using (var brush = new LinearGradientBrush(RectangleF.Inflate(pennant.GetBounds(), 1, 1),
            Accent, Strong, LinearGradientMode.Horizontal))
            g.FillPath(brush, pennant);
        // The three stripes fade from opaque to about 30% opacity, left to right.
        int[] stripeAlpha = { 255, 153, 77 };
        for (int i = 0; i < 3; i++)
        {
            // Example r = 200: stripes start at x = 170, 177 and 184, each 4 wide at the bottom
            // and shifted 10 right over a 10 rise. The last one tops out at 198, inside the plate.
            float x = r - 30 + i * 7;
            g.FillPolygon(_kit.Brush(Alpha(Accent, stripeAlpha[i])), new[]
            {
                new PointF(x, bot), new PointF(x + 4, bot),
                new PointF(x + 14, bot - 10), new PointF(x + 10, bot - 10),
            });
        }
    }
    #endregion

    #region Directional

    // The directional wheel: the well, the lit zone clipped to the dial,
    // the dodge ring and an accent rim.
    public override void Dial(Graphics g, GraphicsPath dial, int surfaceAlpha,
        GraphicsPath zone, GraphicsPath dodge, float line)
    {
        // surfaceAlpha comes from the caller, so the well's opacity can vary; the other wells use
        // the fixed WellAlpha.
        g.FillPath(_kit.Brush(Alpha(WellColor, surfaceAlpha)), dial);
        if (zone is not null)
        {
            // The zone is clipped to the dial so it cannot spill past the rim; Restore drops the
            // clip before the outlines are drawn.
            var state = g.Save();
            g.SetClip(dial);
            g.FillPath(_kit.Brush(Zone), zone);
            g.Restore(state);
        }
        if (dodge is not null)
            g.DrawPath(_kit.Pen(Edge, line * 0.8f, false), dodge);
        // The accent rim is drawn last, at 1.2 times the line width, so it covers the zone's and
        // the dodge ring's edges where they meet the dial.
        g.DrawPath(_kit.Pen(Accent, line * 1.2f, false), dial);
    }

    /// <summary>
    /// The active dodge ring is drawn at 1.4 times the line width in Strong, heavier than the 0.8
    /// resting ring that Dial draws.
    /// </summary>
    public override void DodgeOn(Graphics g, GraphicsPath dodge, float line) =>
        g.DrawPath(_kit.Pen(Strong, line * 1.4f, false), dodge);

    public override void Needle(Graphics g, float x1, float y1, float x2, float y2, float line) =>
        g.DrawLine(_kit.Pen(NeedleInk, line * 0.8f, true), x1, y1, x2, y2);
    #endregion

    #region Backing

    public override Color Backing => Navy;

    #endregion

    #region Shell

    // The controller shell: navy body, the hatched deck, three pairs of
    // mirrored orange stripes and an orange strip under the deck.
    public override void Shell(Graphics g, GraphicsPath body, GraphicsPath deck, GraphicsPath highlight)
    {
        // The body fill is drawn before clipping; everything up to the Restore below is clipped to
        // the body outline.
        g.FillPath(_kit.Brush(Navy), body);
        RectangleF box = body.GetBounds();
        var state = g.Save();
        g.SetClip(body, CombineMode.Intersect);
        if (deck is not null)
        {
            // Graphics.Transform returns a matrix the caller must dispose. Its first element is
            // the horizontal scale that Hatch uses to size its cells in device pixels.
            using (var map = g.Transform)
                using (var hatch = Hatch(g, map.Elements[0]))
                    g.FillPath(hatch, deck);
            g.DrawPath(_kit.Pen(Edge, U(0.9f), false), deck);
        }
        int[] stripeAlpha = { 255, 140, 64 };
        // The stripes run from 12 below the body's bottom up through 180 units. Anything outside
        // the body is cut off by the clip.
        float bottom = box.Bottom + 12, top = bottom - 180;
        float cx = box.X + box.Width / 2;
        for (int i = 0; i < 3; i++)
        {
            // Example: stripes start at Right−113, Right−89 and Right−65. Each is 15 wide and
            // leans 100 to the right over its 180 rise.
            float x = box.Right - 113 + i * 24;
            var brush = _kit.Brush(Alpha(Accent, stripeAlpha[i]));
            g.FillPolygon(brush, new[] { new PointF(x, bottom), new PointF(x + 15, bottom),
                                         new PointF(x + 115, top), new PointF(x + 100, top) });
            // Reflecting across the body's centre line cx puts a matching stripe on the other
            // side, leaning the opposite way.
            float mx = 2 * cx - x;  // mirrored pair
            g.FillPolygon(brush, new[] { new PointF(mx, bottom), new PointF(mx - 15, bottom),
                                         new PointF(mx - 115, top), new PointF(mx - 100, top) });
        }
        g.Restore(state);
        if (deck is not null)
        {
            // This strip is drawn after the clip is restored, at fixed y 166–173 in the shell's
            // coordinates and centred on cx. It appears only when there is a deck.
            using var strip = new LinearGradientBrush(new RectangleF(cx - 37, 165, 74, 9),
                Accent, Strong, LinearGradientMode.Horizontal);
            g.FillPolygon(strip, new[] { new PointF(cx - 30, 166), new PointF(cx + 36, 166),
                                         new PointF(cx + 30, 173), new PointF(cx - 36, 173) });
        }
        // The accent outline is drawn last, over the stripes' ends and the strip.
        g.DrawPath(_kit.Pen(Accent, U(1.3f), false), body);
    }

    public override void Bumper(Graphics g, GraphicsPath band)
    {
        g.FillPath(_kit.Brush(Navy2), band);
        g.DrawPath(_kit.Pen(Edge, U(0.9f), false), band);
    }

    public override void BumperDown(Graphics g, GraphicsPath visible)
    {
        // The bumper gets the same lit treatment as a pressed button, minus the white outline.
        g.FillPath(Hot(visible), visible);
        SheenOn(g, visible, Bounds(visible));
    }
    #endregion

    #region Hatch and triggers

    static readonly Color HatchBack = Color.FromArgb(21, 24, 38), HatchLine = Color.FromArgb(31, 35, 55);

    // The diagonal deck hatch, drawn at device pixels and scaled back so its cells keep their size on screen.
    static TextureBrush Hatch(Graphics g, float pixelsPerUnit)
    {
        // Example pixelsPerUnit = 2: cell = 14 and line = round(4.48) = 4, so every 14-pixel tile
        // has a 4-pixel diagonal band. The minimums keep the pattern visible at tiny scales.
        int cell = Math.Max(4, (int)Math.Round(7 * pixelsPerUnit));
        int line = Math.Max(1, (int)Math.Round(cell * 0.32f));
        using var image = new Bitmap(cell, cell, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        for (int y = 0; y < cell; y++)
            for (int x = 0; x < cell; x++)
                image.SetPixel(x, y, (x + y) % cell < line ? HatchLine : HatchBack);

        var brush = new TextureBrush(image, WrapMode.Tile);
        using var map = g.Transform;
        // Scaling the texture by the inverse of the world scale makes one bitmap pixel cover one
        // device pixel. The caller disposes the returned brush.
        float scale = 1f / map.Elements[0];
        brush.ScaleTransform(scale, scale);
        return brush;
    }

    public override void Trigger(Graphics g, GraphicsPath shape)
    {
        using (var body = Body(shape.GetBounds()))
            g.FillPath(body, shape);
        g.DrawPath(_kit.Pen(Edge, U(0.9f), false), shape);
    }
    /// <summary>
    /// Translucent white laid over the orange by SheenOn.
    /// </summary>
    static readonly Color Sheen = Color.FromArgb(87, 255, 255, 255);
    // The resting colour of a light.
    static readonly Color LightRest = Color.FromArgb(90, 255, 255, 255);

    public override void TriggerLevel(Graphics g, GraphicsPath shape, RectangleF clip,
        Side side, bool pressed, float rim)
    {
        // Only a trigger that fills from the top gets the level line handled here; the other sides
        // use LitLevel's slanted fill.
        if (side != Side.Top) { LitLevel(g, shape, clip, side, pressed, rim); return; }
        RectangleF b = Bounds(shape);
        float k = U(2.6f), p = U(1.7f);
        // The level line rises left to right by 2k around clip.Top. Both ends are capped at p
        // below the bounds, so an empty level collapses the quad to nothing.
        float y0 = Math.Min(clip.Top + k, b.Bottom + p);
        float y1 = Math.Min(clip.Top - k, b.Bottom + p);
        // The quad reaches p past the shape on three sides and is clipped to the shape, so the
        // fill meets the outline with no gap.
        _quad[0] = new PointF(b.X - p, y0);
        _quad[1] = new PointF(b.Right + p, y1);
        _quad[2] = new PointF(b.Right + p, b.Bottom + p);
        _quad[3] = new PointF(b.X - p, b.Bottom + p);
        var state = g.Save();
        g.SetClip(shape, CombineMode.Intersect);
        g.FillPolygon(Hot(shape), _quad);
        g.DrawLine(_kit.Pen(Color.White, U(1.3f), false), b.X - p, y0, b.Right + p, y1);
        g.Restore(state);
    }

    #endregion

    #region The deck

    // Soft buttons get only an edge; small ones a flat navy fill; the rest
    // the navy body gradient, all framed by the edge.
    public override void Outline(Graphics g, GraphicsPath shape, OverlayLook.Weight weight, bool opaque = false)
    {
        // Soft buttons get no fill, only the edge.
        if (weight == OverlayLook.Weight.Soft)
        {
            g.DrawPath(_kit.Pen(Edge, U(0.9f), false), shape);
            return;
        }
        if (weight == OverlayLook.Weight.Small)
            g.FillPath(_kit.Brush(Navy2), shape);
        else
            using (var body = Body(shape.GetBounds()))
                g.FillPath(body, shape);
        // Key-weight buttons get a slightly thinner edge (0.8 units) than the others (0.9).
        g.DrawPath(_kit.Pen(Edge, weight == OverlayLook.Weight.Key ? U(0.8f) : U(0.9f), false), shape);
    }

    public override void Pressed(Graphics g, GraphicsPath shape, float rim)
    {
        RectangleF b = Bounds(shape);
        // Hot fill, then the sheen, then a white outline; the outline comes last so the sheen does
        // not cover it.
        g.FillPath(Hot(shape), shape);
        SheenOn(g, shape, b);
        g.DrawPath(_kit.Pen(Color.White, U(0.8f), false), shape);
    }

    public override void Lit(Graphics g, GraphicsPath shape, float rim,
        RectangleF? part = null)
    {
        var state = g.Save();
        // With a part, the fill is clipped to it and uses the brush for that part. Only a fully
        // lit shape gets the sheen.
        if (part is RectangleF clip)
            g.SetClip(clip);
        g.FillPath(Hot(shape, part), shape);
        g.Restore(state);
        if (part is null)
            SheenOn(g, shape, Bounds(shape));
    }

    // A trigger lets the skin out from its own end, from one
    // edge-rule to the other; that rule crosses the sheared face slanted,
    // so the leading, unfilled edge of a part-way trigger is one too.
    public override void LitLevel(Graphics g, GraphicsPath shape, RectangleF clip,
        Side side, bool pressed, float rim)
    {
        RectangleF b = Bounds(shape);
        float spine = b.Height * Slant;
        // lead is the share of the width covered from this side's end. Example b = (0, 0, 100,
        // 20), left side, clip.Right = 50: lead = 0.5.
        float lead = side == Side.Left
            ? (clip.Right - b.X) / b.Width : (b.Right - clip.Left) / b.Width;
        lead = Math.Clamp(lead, 0, 1);
        // Continuing the example: spine = 8.4 and shift = 91.6 × 0.5 = 45.8, giving (8.4,0),
        // (54.2,0), (45.8,20), (0,20). At lead 1 the quad matches TabPoints exactly.
        float shift = (b.Width - spine) * lead;  // the sheared reach of the travel
        // 0.999 rather than 1 lets a fill that is a hair short of complete, from float rounding,
        // still count as full.
        bool full = lead >= 0.999f;
        if (side == Side.Left)
        {
            _quad[0] = new PointF(b.X + spine, b.Y);
            _quad[1] = new PointF(b.X + spine + shift, b.Y);
            _quad[2] = new PointF(b.X + shift, b.Bottom);
            _quad[3] = new PointF(b.X, b.Bottom);
        }
        else
        {
            _quad[0] = new PointF(b.Right - shift, b.Y);
            _quad[1] = new PointF(b.Right, b.Y);
            _quad[2] = new PointF(b.Right - spine, b.Bottom);
            _quad[3] = new PointF(b.Right - spine - shift, b.Bottom);
        }
        g.FillPolygon(Hot(shape), _quad);
        if (full)
        {
            SheenOn(g, shape, b);
            return;
        }
        // a part-way trigger marks its leading edge in white.
        PointF from = side == Side.Left ? _quad[1] : _quad[0];
        PointF to = side == Side.Left ? _quad[2] : _quad[3];
        g.DrawLine(_kit.Pen(Color.White, U(1.4f), false), from, to);
    }

    public override void LitText(Graphics g, GraphicsPath text, RectangleF? filled, bool pressed)
    {
        // dark on the lit skin: no halo. The whole label when its button is
        // lit, or when the filled part covers the glyph with three units to
        // spare; otherwise light ink with a dark halo.
        RectangleF glyph = Bounds(text);
        // Example: glyph spanning 40–60 with U(3) = 3 counts as lit only when the filled part
        // covers 37–63 or more.
        bool lit = filled is not { } r
            || (r.Left <= glyph.Left - U(3) && r.Right >= glyph.Right + U(3));
        if (lit)
            g.FillPath(_kit.Brush(Dark), text);
        else
        {
            // The dark 2.4-unit stroke goes down first and the light fill over it, so only the
            // outer half of the stroke shows as a halo.
            g.DrawPath(_kit.Pen(Dark, U(2.4f), false), text);
            g.FillPath(_kit.Brush(Text), text);
        }
    }

    public override void Well(Graphics g, PointF c, float r)
    {
        var box = OverlayShapes.Circle(c, r);
        g.FillEllipse(_kit.Brush(Alpha(WellColor, WellAlpha)), box);
        g.DrawEllipse(_kit.Pen(Edge, U(0.9f), false), box);
    }

    // No group well in this look.
    public override void GroupWell(Graphics g, PointF c, float r) { }

    public override void Light(Graphics g, GraphicsPath path, bool on)
    {
        // A 3-unit dark stroke under the 1.4-unit light makes a dark border on both sides of the
        // light.
        g.DrawPath(_kit.Pen(Dark, U(3), true), path);
        g.DrawPath(_kit.Pen(on ? Strong : LightRest, U(1.4f), true), path);
    }

    public override void Seam(Graphics g, PointF a, PointF b) =>
        g.DrawLine(_kit.Pen(Edge, U(1), false), a, b);
    #endregion

    #region Discs, pucks, arrows, messages

    // The menu glyphs: bright, text or dim ink at rest, dark when pressed;
    // text-toned fills get a dark halo. strokeWidth is the caller's pen width.
    public override void Glyph(Graphics g, GraphicsPath fill, GraphicsPath stroke, float strokeWidth, Tone tone, bool pressed)
    {
        // Pressed always wins and gives Dark. Otherwise Bright gives white, Text gives Text, and
        // any other tone gives DimInk.
        Color ink = pressed ? Dark : tone == Tone.Bright ? Color.White : tone == Tone.Text ? Text : DimInk;
        if (fill is not null)
        {
            // Only resting text-toned fills get the halo; it is drawn before the fill so the fill
            // sits on top.
            if (tone == Tone.Text && !pressed)
                g.DrawPath(_kit.Pen(Dark, U(2.4f), false), fill);
            g.FillPath(_kit.Brush(ink), fill);
        }
        if (stroke is not null)
            g.DrawPath(_kit.Pen(ink, strokeWidth, false), stroke);
    }

    /// <summary>
    /// Example: sober 33 gives a cap radius of 27 and a disc radius of 26.4; pucks keep the full
    /// 33.
    /// </summary>
    public override float CapRadius(float sober) => sober * 27f / 33f;
    public override float DiscRadius(float sober) => sober * 0.8f;
    public override float PuckRadius(float sober) => sober;

    // A stick head: white with an orange core at rest, orange with a strong
    // ring when clicked.
    void Head(Graphics g, PointF at, float r, bool clicked)
    {
        // Translating to the head's centre lets Core's origin-centred brushes line up with the
        // circle.
        var state = g.Save();
        g.TranslateTransform(at.X, at.Y);
        var box = OverlayShapes.Circle(0, 0, r);
        if (clicked)
        {
            // Clicked: the whole head takes the gradient, edged in white, with a Strong ring 2.3
            // units outside.
            g.FillEllipse(Core(r), box);  // orange flash
            g.DrawEllipse(_kit.Pen(Color.White, U(0.9f), false), box);
            g.DrawEllipse(_kit.Pen(Strong, U(1.2f), false), OverlayShapes.Circle(0, 0, r + U(2.3f)));
        }
        else
        {
            g.FillEllipse(_kit.Brush(Color.White), box);  // white stick
            g.DrawEllipse(_kit.Pen(Dark, U(0.9f), false), box);
            // At rest the core is 46% of the radius, and it has its own cached brush for that
            // smaller radius.
            g.FillEllipse(Core(r * 0.46f), OverlayShapes.Circle(0, 0, r * 0.46f));
        }
        g.Restore(state);
    }

    public override void Cap(Graphics g, PointF at, float r, bool clicked) =>
        Head(g, at, r, clicked);
    public override void Disc(Graphics g, PointF at, float r, bool clicked) =>
        Head(g, at, r, clicked);

    public override void Puck(Graphics g, PointF at, float r, PuckState state)
    {
        if (state == PuckState.Dead)
        {
            g.FillEllipse(_kit.Brush(Color.FromArgb(115, 255, 255, 255)), OverlayShapes.Circle(at, r));
            // The edge width is at least 0.8, growing as 0.9 / Scale when Scale is below about
            // 1.1.
            g.DrawEllipse(_kit.Pen(Dark, Math.Max(0.8f, 0.9f / Scale), false), OverlayShapes.Circle(at, r));
            return;
        }

        // A Beyond puck is drawn like a clicked head; any other live state is drawn like a resting
        // one.
        Head(g, at, r, state == PuckState.Beyond);
    }

    public override void Trail(Graphics g, OverlayStickParts.Trail trail, long now,
        float ox, float oy, float k, float width, float head, bool big)
    {
        // the trail drawn as accent-to-strong chevrons
        float ink = big ? U(6.5f) : head * 0.8f, wing = head * 0.9f + ink * 0.15f, barb = ink * 0.5f;
        // The shared chevron pen is given its width right before each draw, since Trail is the
        // only thing that uses it.
        _chevron.Width = U(big ? 1.5f : 1.6f);
        trail.DrawChevrons(g, _chevron, _chev, now, ox, oy, k, Accent, Strong, ink, wing, barb, 6, 245);
    }

    #endregion

    #region Directional aid

    // The direction halo: an arc on the rim toward where the stick points.
    public override void Direction(Graphics g, PointF c, float edge, float x, float y)
    {
        // 0.0225 is 0.15 squared, so deflections under 0.15 of full travel draw no halo.
        if (x * x + y * y <= 0.0225f)
            return;

        // Example x = 0, y = 1: the angle is −90°, so the 63° arc starts at −121.5°, which GDI+
        // puts at the top of the rim. The arc sits 2.2 units inside edge.
        float r = edge - U(2.2f), angle = MathF.Atan2(-y, x) * 180 / MathF.PI;
        g.DrawArc(_kit.Pen(Strong, U(2.6f), false), c.X - r, c.Y - r, 2 * r, 2 * r, angle - 31.5f, 63);
    }
    #endregion

    #region Stick values

    public override bool TrailOnPads => true;
    public override Pen ValueHalo => _valueHalo;

    /// <summary>
    /// Dim values use alpha 115; normal values use PlateAlpha (230).
    /// </summary>
    public override Brush ValueInk(bool dim) =>
        _kit.Brush(dim ? Color.FromArgb(115, 255, 255, 255) : Color.FromArgb(PlateAlpha, 255, 255, 255));
    #endregion

    #region Banners

    // The navy no-pad bar with the orange wedge at its left; the bar's
    // parallelogram is cached per pill.
    readonly Dictionary<GraphicsPath, GraphicsPath> _pills = new();

    public override void NoPad(Graphics g, GraphicsPath pill, string text, Font font)
    {
        // The parallelogram is built once per pill path from the pill's bounds and cached; Dispose
        // releases it.
        if (!_pills.TryGetValue(pill, out var fill))
        {
            fill = new GraphicsPath();
            fill.AddPolygon(TabPoints(pill.GetBounds()));
            _pills[pill] = fill;
        }
        RectangleF b = Bounds(fill);
        using var format = new StringFormat
        {
            Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center
        };
        g.FillPath(_kit.Brush(Alpha(Navy, 240)), fill);
        g.DrawPath(_kit.Pen(Edge, U(0.9f), false), fill); // hairline frame
        // The wedge is 30% of the bar's height wide and uses the bar's slant, so its left edge
        // sits on the bar's left edge.
        float e = b.Height * Slant, w = b.Height * 0.3f;
        _quad[0] = new PointF(b.X + e, b.Y);
        _quad[1] = new PointF(b.X + e + w, b.Y);
        _quad[2] = new PointF(b.X + w, b.Bottom);
        _quad[3] = new PointF(b.X, b.Bottom);
        g.FillPolygon(_kit.Brush(Accent), _quad);
        // The text is centred in the bar's whole bounds, wedge included.
        g.DrawString(text, font, _kit.Brush(Color.White), b, format);
    }

    public override void NoPadText(Graphics g, GraphicsPath text)
    {
        OverlayStickParts.NoPad(g, text, _valueHalo, _kit.Brush(Color.White));
    }
    #endregion

    #region Colours

    /// <summary>
    /// Navy through Navy3 get lighter in that order; Navy3 is the top of the body gradient and
    /// Navy2 the bottom.
    /// </summary>
    internal static readonly Color Navy = Color.FromArgb(15, 17, 26);
    internal static readonly Color Navy2 = Color.FromArgb(39, 44, 68);
    internal static readonly Color Navy3 = Color.FromArgb(56, 62, 94);
    internal static readonly Color WellColor = Color.FromArgb(24, 27, 43);    // the directional wheel's and wells' fill
    internal static readonly Color Dark = Color.FromArgb(10, 11, 18);
    internal static readonly Color Edge = Color.FromArgb(66, 255, 255, 255);
    static readonly Color Text = Color.FromArgb(240, 255, 255, 255);
    static readonly Color DimInk = Color.FromArgb(217, 255, 255, 255);   // the glyphs' rest ink: a notch behind the lit white
    static readonly Color NeedleInk = Color.FromArgb(100, 255, 255, 255);
    static readonly Color Zone = Color.FromArgb(18, 255, 255, 255);    // the lit aim target inside the wheel
    #endregion

    public override void Dispose()
    {
        // Only objects this class created are disposed. The caller's paths used as keys in _hot
        // and _bounds are left alone; those entries are just cleared.
        _kit.Dispose();
        _valueHalo.Dispose();
        _chevron.Dispose();
        foreach (var brush in _hot.Values.Concat(_cores.Values))
            brush.Dispose();
        _hot.Clear();
        _cores.Clear();
        foreach (var pill in _pills.Values)
            pill.Dispose();
        _pills.Clear();
        _bounds.Clear();
    }

    const int WellAlpha = 242;
    /// <summary>
    /// Shared scratch points that any drawing call overwrites; each method fills _quad immediately
    /// before it uses it.
    /// </summary>
    readonly PointF[] _quad = new PointF[4], _chev = new PointF[3];
    readonly Dictionary<(GraphicsPath, RectangleF), LinearGradientBrush> _hot = new();
    readonly Dictionary<float, LinearGradientBrush> _cores = new();
    readonly Dictionary<GraphicsPath, RectangleF> _bounds = new();
    /// <summary>
    /// Flat caps and miter joins give the trail chevrons sharp points; Trail sets the width on each
    /// call.
    /// </summary>
    readonly Pen _chevron = new(Color.White, 1) { LineJoin = LineJoin.Miter,
        StartCap = LineCap.Flat, EndCap = LineCap.Flat };
}
