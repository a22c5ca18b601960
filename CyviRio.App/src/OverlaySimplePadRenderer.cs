/*
 * Draws a flat gamepad overlay in two layers. DrawStatic paints the face-plate, the stick wells,
 * every resting outline, the tab labels and the face marks. DrawDynamic adds only what the current
 * PadSnapshot presses, plus the stick discs. The constructor picks one of two fixed layouts from
 * the options and builds every path once; both draw methods reuse those paths, and Dispose
 * releases them. Triggers fill in proportion to their level, the D-pad lights one arm at a time by
 * clipping the shared cross, and stick positions are kept inside the unit circle before the disc
 * and its optional trail are placed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// The <see cref="OverlayOptions.SimplePad"/> renderer: a flat pad made of a soft face-plate, a well under each joystick, four shoulder/trigger
/// tabs, a D-pad cross and a diamond of face buttons. The outlines are precomputed and stroked identically at rest and under press, so the pad
/// never shifts between frames.
/// </summary>
internal sealed class OverlaySimplePadRenderer : OverlayRenderer
{
    /// <summary>
    /// 232 by 154: the 216×134 body plus 8 on each side horizontally and 10 vertically; this is the
    /// size of the Both layout.
    /// </summary>
    public static readonly SizeF Size = new(216 + 2 * 8, 134 + 2 * 10);

    /// <summary>The size of the pad without its right stick.</summary>
    public static readonly SizeF LeftOnlySize = new(220, 134);

    /// <summary>
    /// Trigger level (0–255) at or above which a trigger counts as pressed for LitLevel and
    /// LitText; any level from 1 up to this still draws a partial fill, but unpressed.
    /// </summary>
    private const byte TriggerPressed = 30;
    private const float Stroke = 1.5f;

    /// <summary>Gap kept between a stick's ring and the travel of its disc.</summary>
    private const float Gap = 2;

    /// <summary>Well geometry: ring and disc radii of the left and right sticks.</summary>
    private const float LsR = 28, LsDisc = 12.5f, RsR = 24, RsDisc = 11;

    /// <summary>
    /// Corner radius of the face-plate outline.
    /// </summary>
    private const float PlateRadius = 16;

    /// <summary>One layout per stick set: the pad size, the stick centers (no right stick when <c>Rs</c> is null), the face diamond, the D-pad
    /// cross and the four shoulder/trigger boxes.</summary>
    internal sealed record Layout(SizeF Size, PointF Ls, PointF? Rs, PointF Face, float FaceR, float FaceGap, PointF DPad, float ArmHalf, float ArmReach,
        RectangleF Lt, RectangleF Lb, RectangleF Rt, RectangleF Rb);

    /// <summary>The pad's layout without the right stick.</summary>
    internal static readonly Layout LeftOnly = new(LeftOnlySize, new(42, 90), null, new(179, 90), 9.5f, 20,
        new(110, 90), 6.5f, 19, RectangleF.FromLTRB(14, 12, 68, 27), RectangleF.FromLTRB(14, 31, 68, 46), RectangleF.FromLTRB(152, 12, 206, 27), RectangleF.FromLTRB(152, 31, 206, 46));
    /// <summary>
    /// Layout with the right stick shown: the right stick sits low in the middle at (146,118), so
    /// the D-pad moves left to (86,118) and the right-hand tabs shift to x 164..218 to fit the
    /// wider plate.
    /// </summary>
    internal static readonly Layout Both = new(Size, new(41, 86), new(146, 118), new(191, 86), 8.5f, 18.5f,
        new(86, 118), 6, 17, RectangleF.FromLTRB(14, 12, 68, 27), RectangleF.FromLTRB(14, 31, 68, 46), RectangleF.FromLTRB(164, 12, 218, 27), RectangleF.FromLTRB(164, 31, 218, 46));

    public static SizeF SizeFor(OverlayOptions options) => LayoutFor(options).Size;

    /// <summary>
    /// SimpleRightStick chooses Both, otherwise LeftOnly; SizeFor and the constructor both go
    /// through here, so the reported size always matches the drawn layout.
    /// </summary>
    internal static Layout LayoutFor(OverlayOptions options) => options.SimpleRightStick ? Both : LeftOnly;

    /// <summary>Bit for each cross arm, in Up/Down/Left/Right order.</summary>
    private static readonly ushort[] ArmMasks = [PadSnapshot.DPadUp, PadSnapshot.DPadDown, PadSnapshot.DPadLeft, PadSnapshot.DPadRight];

    /// <summary>Center of each face diamond point, in FaceUp/FaceDown/FaceLeft/FaceRight order, with its button mask.</summary>
    private readonly (PointF Center, ushort Mask)[] _faces;

    /// <summary>Each face diamond point's pressed shape, same order as <see cref="_faces"/>.</summary>
    private readonly GraphicsPath[] _facesPressed;

    private readonly Layout _layout;
    /// <summary>
    /// Disc radii after the look adjusts the base LsDisc and RsDisc; Disc subtracts them from the
    /// stick's travel.
    /// </summary>
    private readonly float _lsDisc, _rsDisc;

    /// <summary>Each D-Pad arm's box, the clip under which the cross is lit when that arm is pressed.</summary>
    private readonly RectangleF[] _armBoxes;
    private readonly GraphicsPath _plate;              // face-plate, always resting
    private readonly GraphicsPath _lt, _lb, _rt, _rb;  // shoulder/trigger shapes in all four boxes
    private readonly GraphicsPath _cross;              // the D-pad cross
    private readonly GraphicsPath _ltText, _lbText, _rtText, _rbText;
    private readonly GraphicsPath[] _outlines;         // LT, LB, RT, RB, cross, then one per face diamond point
    private readonly GraphicsPath[] _labels;           // trigger/bumper labels, same order as the tab outlines
    private readonly GraphicsPath _pill;
    private readonly Font _message;
    /// <summary>Each <see cref="_faces"/> entry's glyph outline or icon outline, or null when no face marks are drawn.</summary>
    private readonly (GraphicsPath? Glyph, GraphicsPath? Icon)[]? _marks;

    /// <summary>
    /// Index 0 follows the left stick and index 1 the right; both are cleared while no pad is
    /// connected.
    /// </summary>
    private readonly OverlayStickParts.Trail[] _trails = [new(), new()];

    /// <summary>Mark stroke weight.</summary>
    private const float MarkStroke = 1.6f;

    public OverlaySimplePadRenderer(OverlayOptions options, float scale) : base(options, scale, 1.0f)
    {
        _layout = LayoutFor(options);
        _lsDisc = Look.DiscRadius(LsDisc);
        _rsDisc = Look.DiscRadius(RsDisc);

        // Inset by half a unit and shrunk by one, so the plate's outline lies inside the pad's
        // size rather than on its edge.
        _plate = OverlayShapes.Round(new(0.5f, 0.5f, _layout.Size.Width - 1, _layout.Size.Height - 1), PlateRadius);
        // The four button boxes: the look's own tab shape when it has one, else a rounded rectangle.
        _lt = Look.Tab(_layout.Lt, true, true) ?? Rounded(_layout.Lt, 7, 3, 3, 3);
        // Corner radii go top-left, top-right, bottom-right, bottom-left, so LT rounds its
        // top-left corner at 7 and RT its top-right, leaving every other corner at 3.
        _rt = Look.Tab(_layout.Rt, true, false) ?? Rounded(_layout.Rt, 3, 7, 3, 3);
        _lb = Look.Tab(_layout.Lb, false, true) ?? OverlayShapes.Round(_layout.Lb, 3);
        _rb = Look.Tab(_layout.Rb, false, false) ?? OverlayShapes.Round(_layout.Rb, 3);
        _cross = Look.Cross(_layout.DPad, _layout.ArmHalf, _layout.ArmReach) ?? Cross(_layout.DPad, _layout.ArmHalf, _layout.ArmReach, 2.5f);

        // Each arm's light box, reaching from the cross's middle to just past the arm's tip.
        float dx = _layout.DPad.X, dy = _layout.DPad.Y, armHalf = _layout.ArmHalf, reach = _layout.ArmReach;
        // Each box stops at the edge of the middle square (dy − armHalf for Up), so no arm lights
        // the hub. With Both (dx 86, dy 118, armHalf 6, reach 17), Up is LTRB 78.5, 99.5, 93.5,
        // 112. The 1.5 margin on the outer sides lets the lit edge past the arm's outline show.
        _armBoxes =
        [
            RectangleF.FromLTRB(dx - armHalf - 1.5f, dy - reach - 1.5f, dx + armHalf + 1.5f, dy - armHalf), // Up
            RectangleF.FromLTRB(dx - armHalf - 1.5f, dy + armHalf, dx + armHalf + 1.5f, dy + reach + 1.5f), // Down
            RectangleF.FromLTRB(dx - reach - 1.5f, dy - armHalf - 1.5f, dx - armHalf, dy + armHalf + 1.5f), // Left
            RectangleF.FromLTRB(dx + armHalf, dy - armHalf - 1.5f, dx + reach + 1.5f, dy + armHalf + 1.5f), // Right
        ];

        // The face diamond: FaceUp, FaceDown, FaceLeft, FaceRight.
        _faces =
        [
            (new PointF(_layout.Face.X, _layout.Face.Y - _layout.FaceGap), PadSnapshot.Y), (new PointF(_layout.Face.X, _layout.Face.Y + _layout.FaceGap), PadSnapshot.A),
            (new PointF(_layout.Face.X - _layout.FaceGap, _layout.Face.Y), PadSnapshot.X), (new PointF(_layout.Face.X + _layout.FaceGap, _layout.Face.Y), PadSnapshot.B),
        ];

        // Each diamond point's pressed shape, a little larger than its outline.
        _facesPressed = _faces.Select(f => Circle(f.Center, _layout.FaceR + 0.75f)).ToArray();

        // Each trigger/bumper label in the active controller convention.
        string lt, lb, rt, rb;
        // PlayStation wins when both flags are set; the Nintendo names apply only without it, and
        // LT/LB/RT/RB are the default.
        if (!options.PlayStation && options.Nintendo)
            (lt, lb, rt, rb) = ("ZL", "L", "ZR", "R");
        else if (options.PlayStation)
            (lt, lb, rt, rb) = ("L2", "L1", "R2", "R1");
        else
            (lt, lb, rt, rb) = ("LT", "LB", "RT", "RB");
        // A look may supply its own label path; otherwise Text centres the string in the tab's
        // box.
        _ltText = Look.Label(lt, _layout.Lt) ?? Text(lt, _layout.Lt);
        _lbText = Look.Label(lb, _layout.Lb) ?? Text(lb, _layout.Lb);
        _rtText = Look.Label(rt, _layout.Rt) ?? Text(rt, _layout.Rt);
        _rbText = Look.Label(rb, _layout.Rb) ?? Text(rb, _layout.Rb);
        // The face marks, only when the look draws them.
        _marks = Look.FaceMarks ? FaceMarks(options) : null;

        // Dispose releases every entry here. The face outlines are circles of radius FaceR, 0.75
        // smaller than the pressed shapes in _facesPressed.
        _outlines = [_lt, _lb, _rt, _rb, _cross, .. _faces.Select(f => Circle(f.Center, _layout.FaceR))];
        _labels = [_ltText, _lbText, _rtText, _rbText];

        _message = UiFont(RsDisc, true);
        _pill = OverlayShapes.Round(new(_layout.Size.Width / 2 - 78, _layout.Size.Height / 2 - 9, 156, RsR), 12);
    }

    /// <summary>
    /// True only while pad trails are enabled and at least one of the two stick trails is still
    /// fading.
    /// </summary>
    public override bool Animating => Look.TrailOnPads && OverlayStickParts.Trail.AnyFading(_trails);

    /// <summary>The four diamond points' marks: PlayStation shapes (triangle, cross, square, circle) as icons, none for a Nintendo layout,
    /// else the Y/A/X/B letters as glyphs.</summary>
    private (GraphicsPath? Glyph, GraphicsPath? Icon)[]? FaceMarks(OverlayOptions options)
    {
        PointF P(PointF v, float x, float y) => new(v.X + x, v.Y + y);
        // Same precedence as the labels: a Nintendo layout gets no marks only when PlayStation is
        // not also set.
        if (options.Nintendo && !options.PlayStation)
            return null;
        // Marks are sized from half the face circle's radius; with Both (FaceR 8.5) r is 4.25.
        float r = _layout.FaceR * 0.5f;
        var marks = new (GraphicsPath? Glyph, GraphicsPath? Icon)[_faces.Length];
        if (options.PlayStation)
        {
            PointF up = _faces[0].Center, down = _faces[1].Center, left = _faces[2].Center, right = _faces[3].Center;
            // Triangle with its apex r above the centre and its base 0.65r below it, reaching
            // 0.95r to each side.
            marks[0] = (null, Polygon([P(up, 0, -r), P(up, r * 0.95f, r * 0.65f), P(up, -r * 0.95f, r * 0.65f)]));
            var cross = new GraphicsPath();
            float q = r * 0.75f;
            cross.AddLine(P(down, -q, -q), P(down, q, q));
            // StartFigure keeps the two diagonals as separate strokes, so no line joins the end of
            // the first to the start of the second.
            cross.StartFigure();
            cross.AddLine(P(down, q, -q), P(down, -q, q));
            marks[1] = (null, cross);
            float side = r * 0.78f;
            var square = new GraphicsPath();
            // Square of side 1.56r, centred on the left point.
            square.AddRectangle(new RectangleF(left.X - side, left.Y - side, 2 * side, 2 * side));
            marks[2] = (null, square);
            marks[3] = (null, Circle(right, r * 0.85f));
            return marks;
        }
        using var family = LabelFamily(out FontStyle labelStyle);
        string[] glyphs = ["Y", "A", "X", "B"];
        for (int i = 0; i < _faces.Length; i++)
        {
            var path = new GraphicsPath();
            // Each letter is laid out at the origin at 1.25 × FaceR, then moved so the centre of
            // its bounds lands on its point. Centring by bounds, not by font metrics, keeps
            // letters of different shapes visually centred.
            path.AddString(glyphs[i], family, (int)labelStyle, _layout.FaceR * 1.25f, PointF.Empty, StringFormat.GenericTypographic);
            var b = path.GetBounds();
            using var center = new Matrix();
            center.Translate(_faces[i].Center.X - (b.X + b.Width / 2), _faces[i].Center.Y - (b.Y + b.Height / 2));
            path.Transform(center);
            marks[i] = (path, null);
        }
        return marks;
    }

    /// <summary>
    /// Rounded rectangle with its own radius per corner, traced clockwise from the top-left arc.
    /// Each radius should stay within half the box's width and height, or neighbouring arcs
    /// overlap.
    /// </summary>
    private static GraphicsPath Rounded(RectangleF r, float tl, float tr, float br, float bl)
    {
        var path = new GraphicsPath();
        path.AddArc(r.Left, r.Top, tl * 2, tl * 2, 180, 90);
        path.AddArc(r.Right - tr * 2, r.Top, tr * 2, tr * 2, 270, 90);
        path.AddArc(r.Right - br * 2, r.Bottom - br * 2, br * 2, br * 2, 0, 90);
        path.AddArc(r.Left, r.Bottom - bl * 2, bl * 2, bl * 2, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// Traces the plus outline clockwise from the left corner of the top arm's tip: two rounded
    /// corners at each tip and a sharp inner corner between arms. Here a is the arm's half-width,
    /// reach is the distance from the centre to a tip, and reach must exceed a plus the corner
    /// radius.
    /// </summary>
    internal static GraphicsPath Cross(PointF c, float a, float reach, float corner)
    {
        float d = corner * 2;
        var p = new GraphicsPath();
        p.AddArc(c.X - a, c.Y - reach, d, d, 180, 90);
        p.AddArc(c.X + a - d, c.Y - reach, d, d, 270, 90);
        Vertex(p, c.X + a, c.Y - a);
        p.AddArc(c.X + reach - d, c.Y - a, d, d, 270, 90);
        p.AddArc(c.X + reach - d, c.Y + a - d, d, d, 0, 90);
        Vertex(p, c.X + a, c.Y + a);
        p.AddArc(c.X + a - d, c.Y + reach - d, d, d, 0, 90);
        p.AddArc(c.X - a, c.Y + reach - d, d, d, 90, 90);
        Vertex(p, c.X - a, c.Y + a);
        p.AddArc(c.X - reach, c.Y + a - d, d, d, 90, 90);
        p.AddArc(c.X - reach, c.Y - a, d, d, 180, 90);
        Vertex(p, c.X - a, c.Y - a);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// A zero-length line adds an exact point, so the path turns at a sharp concave corner instead
    /// of cutting straight from one arc's end to the next arc's start.
    /// </summary>
    private static void Vertex(GraphicsPath path, float x, float y) => path.AddLine(x, y, x, y);

    private static GraphicsPath Text(string text, RectangleF box)
    {
        var path = new GraphicsPath();
        using var family = LabelFamily(out FontStyle labelStyle);
        // The string is set at 9.5 units at the origin, then translated so the centre of its
        // bounds meets the box's centre; for the left-trigger box (14,12,68,27) that centre is
        // (41,19.5).
        path.AddString(text, family, (int)labelStyle, 9.5f, PointF.Empty, StringFormat.GenericTypographic);
        var b = path.GetBounds();
        using var center = new Matrix();
        center.Translate(box.X + box.Width / 2 - (b.X + b.Width / 2), box.Y + box.Height / 2 - (b.Y + b.Height / 2));
        path.Transform(center);
        return path;
    }

    public override void DrawStatic(Graphics g)
    {
        // Clearing to transparent first means nothing shows outside the plate's rounded corners.
        g.Clear(Color.Transparent);
        Look.Panel(g, _plate);
        // The well rings under the joysticks.
        Look.Well(g, _layout.Ls, LsR);
        if (_layout.Rs is { } rs) Look.Well(g, rs, RsR);
        // Drawn at rest and identical under press, so the pad never shifts when a button goes down.
        foreach (var outline in _outlines)
            Look.Outline(g, outline, OverlayLook.Weight.Line, false);
        // The hub covers the cross's middle square, which none of the arm boxes light.
        Look.Hub(g, _layout.DPad, _layout.ArmHalf);
        foreach (var label in _labels) Look.Glyph(g, label, null, 0, OverlayLook.Tone.Text); // each trigger/bumper carries its convention's letter
        if (_marks is { } marks)
            foreach (var (glyph, icon) in marks)
                Look.Glyph(g, glyph!, icon, MarkStroke, OverlayLook.Tone.Bright);
    }

    public override void DrawDynamic(Graphics g, in PadSnapshot p, ReadOnlySpan<ulong> keys)
    {
        // One timestamp for both sticks, so both trails age against the same time within a frame.
        long now = Clock();
        if (!p.Connected)
        {
            // While disconnected, the discs are drawn centred and without trails, and the message
            // goes in the pill. Clearing the trails keeps a later connection from continuing an
            // old trail.
            _trails[0].Clear(); _trails[1].Clear();
            Disc(g, _layout.Ls, LsR, _lsDisc, 0, 0, false, null, now);
            if (_layout.Rs is { } idle) Disc(g, idle, RsR, _rsDisc, 0, 0, false, null, now);
            Look.NoPad(g, _pill, NoPadText, _message);
            return;
        }
        // Triggers fill from their outer edges: LT from the left and RT from the right.
        Trigger(g, _lt, _layout.Lt, p.Lt, true, _ltText);
        Trigger(g, _rt, _layout.Rt, p.Rt, false, _rtText);
        // Bumpers are digital, so they are either lit whole or not drawn at all here.
        if (p.IsDown(PadSnapshot.LeftBumper)) Lit(g, _lb, _lbText);
        if (p.IsDown(PadSnapshot.RightBumper)) Lit(g, _rb, _rbText);
        // Each pressed D-Pad arm lights the cross, clipped to that arm's box.
        for (int i = 0; i < ArmMasks.Length; i++)
            if (p.IsDown(ArmMasks[i]))
                Look.Lit(g, _cross, 1.5f, _armBoxes[i]);
        // Each pressed face point lights its own shape, drawn before the wells.
        for (int i = 0; i < _faces.Length; i++)
        {
            if (!p.IsDown(_faces[i].Mask)) continue;
            // The pressed circle is lit and ringed over the static outline, then the mark is drawn
            // again on top so the lit fill does not hide it.
            Look.Lit(g, _facesPressed[i], 0f);
            Look.Ring(g, _facesPressed[i]);
            if (_marks is { } glyphMarks)
                Look.Glyph(g, glyphMarks[i].Glyph, glyphMarks[i].Icon, MarkStroke, OverlayLook.Tone.Bright, true);
        }
        // The sticks come last, so their discs sit above everything else in the dynamic layer.
        Disc(g, _layout.Ls, LsR, _lsDisc, p.Lx, p.Ly, p.IsDown(PadSnapshot.LeftStick), _trails[0], now);
        if (_layout.Rs is { } r) Disc(g, r, RsR, _rsDisc, p.Rx, p.Ry, p.IsDown(PadSnapshot.RightStick), _trails[1], now);
    }

    /// <summary>A fully pressed bumper: its shape lit, and its label drawn lit.</summary>
    private void Lit(Graphics g, GraphicsPath shape, GraphicsPath text)
    {
        Look.Lit(g, shape, 1.5f);
        Look.LitText(g, text, null, true);
    }

    private void Trigger(Graphics g, GraphicsPath shape, RectangleF box, byte level, bool fromLeft, GraphicsPath text)
    {
        // A released trigger draws nothing, leaving only its static outline.
        if (level == 0) return;

        // The fill width is proportional to the level: a 54-wide box at level 128 gives 54 × 128 /
        // 255 ≈ 27.1, and that counts as pressed because 128 ≥ 30.
        float w = box.Width * level / 255f;
        // The fill reaches 1.5 past the box on the outer, top and bottom sides so the lit edge is
        // included; toward the inside it ends exactly at the fill width.
        var fill = fromLeft ? RectangleF.FromLTRB(box.Left - 1.5f, box.Top - 1.5f, box.Left + w, box.Bottom + 1.5f)
                            : RectangleF.FromLTRB(box.Right - w, box.Top - 1.5f, box.Right + 1.5f, box.Bottom + 1.5f);
        bool pressed = level >= TriggerPressed;

        Look.LitLevel(g, shape, fill, fromLeft ? OverlayLook.Side.Left : OverlayLook.Side.Right, pressed, 1.5f);
        Look.LitText(g, text, fill, pressed);
    }

    private void Disc(Graphics g, PointF c, float ring, float r, short x, short y, bool clicked, OverlayStickParts.Trail? trail, long now)
    {
        // Axes are scaled to −1..1; −32768 would give just below −1, so it is clamped.
        float tx = Math.Clamp(x / 32767f, -1, 1), ty = Math.Clamp(y / 32767f, -1, 1);
        float m = tx * tx + ty * ty;
        // Keeps the disc inside a circle, not a square: a full diagonal (1, 1) gives m = 2 and is
        // scaled by 1/√2 to about (0.707, 0.707).
        if (m > 1)
        {
            float inv = 1f / MathF.Sqrt(m);
            tx *= inv; ty *= inv;
        }

        // The disc travels inside the ring, minus half the stroke, the gap and its own radius.
        float travel = ring - Stroke / 2 - Gap - r;
        // The trail records the normalised position and is drawn with the same travel, so it
        // follows the disc's actual path.
        if (trail is not null && Look.TrailOnPads)
        {
            trail.Observe(now, tx, ty);
            Look.Trail(g, trail, now, c.X, c.Y, travel, 1.5f, r, false);
        }
        Look.Direction(g, c, ring, tx, ty);
        // y is subtracted because screen y grows downward, so a positive stick y places the disc
        // above the well's centre.
        Look.LitDisc(g, new(c.X + tx * travel, c.Y - ty * travel), r, clicked);
    }

    public override void Dispose()
    {
        base.Dispose();
        _plate.Dispose();
        // _outlines holds the tab shapes, the cross and the face circles, while the pressed
        // circles are kept apart, so both arrays are walked.
        foreach (var outline in _outlines.Concat(_facesPressed)) outline.Dispose();
        foreach (var label in _labels) label.Dispose();
        if (_marks is { } marks)
            foreach (var (glyph, icon) in marks)
            {
                // Each mark has either a glyph or an icon, so both are checked for null.
                glyph?.Dispose();
                icon?.Dispose();
            }
        _pill.Dispose();
        _message.Dispose();
    }
}
