/*
 * Builds every shape of the full gamepad once, in layout units where the left half mirrors the
 * right about x = 300, and then draws in two passes. DrawStatic clears the layer and paints the
 * unchanging controller: the triggers, then the shell, then the controls. It then hands the
 * trigger box and both trigger paths to KeepTriggerPatches. DrawDynamic paints only what one
 * PadSnapshot has pressed over that layer. If no pad is connected, it shows the no-pad state
 * instead. The instance owns every path and frees them in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>The full gamepad layout: body, triggers, bumpers, sticks, d-pad, face buttons
/// and the centre Back, Start and Guide buttons.</summary>
internal sealed class OverlayPadRenderer : OverlayGamepadRenderer
{
    /// <summary>The top of the layout, above the body, where the triggers reach.</summary>
    private const float Top = -24;

    /// <summary>The outline of the controller body.</summary>
    private const string BodyPath = "M300 66C350 66 390 60 424 53"
        + "C466 45 506 48 534 69C559 88 573 118 581 151"
        + "C593 199 599 253 598 303C597 357 586 405 556 429"
        + "C530 448 490 446 470 422"
        + "C454 403 444 374 428 354C406 330 356 322 300 322"
        + "C244 322 194 330 172 354"
        + "C156 374 146 403 130 422"
        + "C110 446 70 448 44 429"
        + "C14 405 3 357 2 303C1 253 7 199 19 151"
        + "C27 118 41 88 66 69C94 48 134 45 176 53"
        + "C210 60 250 66 300 66Z";

    /// <summary>
    /// Parsed from BodyPath; filled and shaded by DrawCase.
    /// </summary>
    private readonly GraphicsPath _body;
    /// <summary>
    /// Its three curves are the ones BodyPath closes and opens with (176,53 → 300,66 → 424,53), so
    /// it follows the body's top rim.
    /// </summary>
    private readonly GraphicsPath _topEdge;
    private readonly GraphicsPath _rt;
    /// <summary>
    /// Built by mirroring _rt about x = 300.
    /// </summary>
    private readonly GraphicsPath _lt;
    private readonly GraphicsPath _rb;
    private readonly GraphicsPath _lb;
    /// <summary>
    /// Pressed bumper bands. They differ from _rb and _lb only in the third Band argument (0.6
    /// instead of -5) and are drawn over the static layer only while held.
    /// </summary>
    private readonly GraphicsPath _rbDown;
    private readonly GraphicsPath _lbDown;
    private readonly GraphicsPath _guide, _back, _start;
    private readonly GraphicsPath _guideMark;
    private readonly GraphicsPath _backIcon, _startIcon;
    /// <summary>
    /// Parallel to Faces, by index.
    /// </summary>
    private readonly GraphicsPath[] _faces;

    /// <summary>The face-button letters, centred on their buttons.</summary>
    private readonly GraphicsPath[] _letters;
    /// <summary>
    /// The d-pad cross, outlined once statically and relit arm by arm through ArmBoxes clips.
    /// </summary>
    private readonly GraphicsPath _cross;
    /// <summary>
    /// In Up, Down, Left, Right order, so index i lines up with ArmMasks and ArmBoxes.
    /// </summary>
    private readonly GraphicsPath[] _armArrows;

    /// <summary>The length of the d-pad arms from the centre.</summary>
    private const float ArmReach = 36;

    /// <summary>Half the width of each d-pad arm.</summary>
    private const float ArmHalf = 13;

    /// <summary>The radius of each face button.</summary>
    private const float FaceR = 17;

    /// <summary>The radius of Back and Start.</summary>
    private const float SmallR = 12;

    /// <summary>The radius of the Guide button.</summary>
    private const float GuideR = 21;

    private static readonly PointF Ls = new(150, 160);
    private static readonly PointF Rs = new(378, 250);
    private static readonly PointF DPad = new(222, 250);
    private static readonly PointF Abxy = new(450, 160);
    private static readonly PointF Guide = new(300, 108);
    private static readonly PointF Back = new(252, 166);
    private static readonly PointF Start = new(348, 166);
    /// <summary>
    /// Passed with both trigger paths to Triggers and KeepTriggerPatches. Its x-range 461–548.2
    /// covers RtPath's 462–548.
    /// </summary>
    private static readonly RectangleF TriggerBox = RectangleF.FromLTRB(461, -21.6f, 548.2f, 74);

    internal const float BumperOuter = 14;

    /// <summary>The body's top-right outline as cubic segments, along which the bumpers are banded.</summary>
    private static readonly PointF[][] TopRight =
    [
        [new(300, 66), new(350, 66), new(390, 60), new(424, 53)],
        [new(424, 53), new(466, 45), new(506, 48), new(534, 69)],
        [new(534, 69), new(559, 88), new(573, 118), new(581, 151)]
    ];

    // The right trigger; the left one mirrors it about the centre.
    private const string RtPath = "M462 66C458 34 466 -2 484 -16C498 -26 524 -22 535 -8C546 6 549 38 548 74Z";

    /// <summary>
    /// Duplicates the last and first curves of BodyPath, so the rim line sits exactly on the body
    /// outline.
    /// </summary>
    private const string TopEdge = "M176 53C210 60 250 66 300 66C350 66 390 60 424 53";

    /// <summary>
    /// Authored around the origin; Moved places it at the Guide centre, as with the two icons
    /// below.
    /// </summary>
    private const string GuideMark = "M0-8C0-1.1 1.2 0 8.7 0C1.2 0 0 1.1 0 8C0 1.1-1.2 0-8.7 0C-1.2 0 0-1.1 0-8z";
    private const string BackIcon = "M-5.5 -2.5h6.5v5.5h-6.5zM-2 -6h6.5v5.5";
    /// <summary>
    /// Three open 11-unit strokes with no area, which is why the icons go in Glyph's second path
    /// slot with Hairline width rather than the first.
    /// </summary>
    private const string StartIcon = "M-5.5 -3.6h11M-5.5 0h11M-5.5 3.6h11";

    // D-pad masks: Up, Down, Left, Right.
    private static readonly ushort[] ArmMasks = [PadSnapshot.DPadUp, PadSnapshot.DPadDown, PadSnapshot.DPadLeft, PadSnapshot.DPadRight];
    /// <summary>
    /// One clip box per arm. Each runs from the arm's tip plus 3.5 to the edge of the centre
    /// square, widened 3.5 on both sides. For Up: x 205.5–238.5, y 210.5–237. This lets Pressed on
    /// the whole _cross light only the held arm.
    /// </summary>
    private static readonly RectangleF[] ArmBoxes =
    [
        RectangleF.FromLTRB(DPad.X - ArmHalf - 3.5f, DPad.Y - ArmReach - 3.5f, DPad.X + ArmHalf + 3.5f, DPad.Y - ArmHalf),
        RectangleF.FromLTRB(DPad.X - ArmHalf - 3.5f, DPad.Y + ArmHalf, DPad.X + ArmHalf + 3.5f, DPad.Y + ArmReach + 3.5f),
        RectangleF.FromLTRB(DPad.X - ArmReach - 3.5f, DPad.Y - ArmHalf - 3.5f, DPad.X - ArmHalf, DPad.Y + ArmHalf + 3.5f),
        RectangleF.FromLTRB(DPad.X + ArmHalf, DPad.Y - ArmHalf - 3.5f, DPad.X + ArmReach + 3.5f, DPad.Y + ArmHalf + 3.5f)
    ];
    // Y above, A below, X left, B right.
    private static readonly (string Label, PointF Center, ushort Mask)[] Faces =
    [
        ("Y", new PointF(Abxy.X, Abxy.Y - 36), PadSnapshot.Y),
        ("A", new PointF(Abxy.X, Abxy.Y + 36), PadSnapshot.A),
        ("X", new PointF(Abxy.X - 36, Abxy.Y), PadSnapshot.X),
        ("B", new PointF(Abxy.X + 36, Abxy.Y), PadSnapshot.B)
    ];

    /// <summary>
    /// Each face button sits 36 units from Abxy; for example, Y is centred at (450,124).
    /// </summary>
    public OverlayPadRenderer(OverlayOptions options, float scale)
        : base(options, scale, Top, new RectangleF(110, 191, 380, 54))
    {
        _body = OverlayShapes.Parse(BodyPath);
        _topEdge = OverlayShapes.Parse(TopEdge);
        _rt = OverlayShapes.Parse(RtPath);
        // Mirror about 300 reflects x to 600 − x, so the left trigger spans x 52–138.
        _lt = OverlayShapes.Mirror(_rt, 300);

        (int, float, float)[] rightEdge = [(0, 0.9f, 1f), (1, 0f, 1f), (2, 0f, 0.18f)];
        // Each tuple picks a TopRight segment and a sub-range of it. Together they trace the
        // body's top-right shoulder, from near the end of segment 0 to 0.18 into segment 2.
        _rb = Polygon(OverlayShapes.Band(TopRight, rightEdge, -5, BumperOuter, 0.08f));
        _lb = OverlayShapes.Mirror(_rb, 300);
        _rbDown = Polygon(OverlayShapes.Band(TopRight, rightEdge, 0.6f, BumperOuter, 0.08f));
        _lbDown = OverlayShapes.Mirror(_rbDown, 300);
        _guide = Circle(Guide, GuideR);
        _back = Circle(Back, SmallR);
        _start = Circle(Start, SmallR);
        _guideMark = Moved(OverlayShapes.Parse(GuideMark), Guide);
        _backIcon = Moved(OverlayShapes.Parse(BackIcon), Back);
        _startIcon = Moved(OverlayShapes.Parse(StartIcon), Start);

        // Filled in the same index order as Faces.
        _faces = new GraphicsPath[Faces.Length];
        _letters = new GraphicsPath[Faces.Length];
        using FontFamily family = LabelFamily(out FontStyle style);
        for (int i = 0; i < Faces.Length; i++)
        {
            _faces[i] = Circle(Faces[i].Center, FaceR);
            GraphicsPath letter = new();
            letter.AddString(Faces[i].Label, family, (int)style, 15, PointF.Empty, StringFormat.GenericTypographic);
            RectangleF b = letter.GetBounds();
            using Matrix m = new();
            // Moves the glyph's bounding-box centre onto the button centre. If Y's bounds were
            // centred at (5,9), it shifts by (445,115) to land on (450,124).
            m.Translate(Faces[i].Center.X - (b.X + b.Width / 2), Faces[i].Center.Y - (b.Y + b.Height / 2));
            letter.Transform(m);
            _letters[i] = letter;
        }

        // Look.Cross may return null, in which case the simple pad's cross of the same size is
        // used.
        _cross = Look.Cross(DPad, ArmHalf, ArmReach) ?? OverlaySimplePadRenderer.Cross(DPad, ArmHalf, ArmReach, 6);
        (float x, float y) = (DPad.X, DPad.Y);
        // The arrows on the four d-pad arms.
        _armArrows =
        [
            Polygon([new(x, y - 28), new(x - 5, y - GuideR), new(x + 5, y - GuideR)]),
            Polygon([new(x, y + 28), new(x - 5, y + GuideR), new(x + 5, y + GuideR)]),
            Polygon([new(x - 28, y), new(x - GuideR, y - 5), new(x - GuideR, y + 5)]),
            Polygon([new(x + 28, y), new(x + GuideR, y - 5), new(x + GuideR, y + 5)])
        ];
    }

    public override void DrawStatic(Graphics g)
    {
        // Clearing to transparent leaves everything outside the drawn shapes see-through.
        g.Clear(Color.Transparent);
        // Triggers come first so the shell drawn next covers their lower ends; RtPath reaches y =
        // 74, below the body's top at y = 53–66.
        DrawTriggers(g, _lt, _rt);
        DrawShell(g);
        DrawControls(g);
        // Called last, after the static layer is complete.
        KeepTriggerPatches(TriggerBox, _lt, _rt);
    }

    protected override void DrawBumpers(Graphics g)
    {
        // Each bumper is filled solid before Look shades it.
        Solid(g, _lb);
        Look.Bumper(g, _lb);
        Solid(g, _rb);
        Look.Bumper(g, _rb);
    }

    protected override void DrawCase(Graphics g)
    {
        Solid(g, _body);
        Look.Shell(g, _body, null, _topEdge);
    }

    private void DrawControls(Graphics g)
    {
        // Well radii leave a margin around each group: 43 for the d-pad (arm reach 36), 58 for
        // ABXY (36 offset + 17 radius = 53) and 25 for Guide (radius 21).
        Look.GroupWell(g, DPad, 43);
        Look.Outline(g, _cross, OverlayLook.Weight.Line);
        Look.Hub(g, DPad, ArmHalf);

        foreach (GraphicsPath path in _armArrows)
            Look.Glyph(g, path, null, 0, OverlayLook.Tone.Dim);

        Look.Well(g, Ls, StickWellR);
        Look.Well(g, Rs, StickWellR);

        Look.GroupWell(g, Abxy, 58);
        for (int i = 0; i < Faces.Length; i++)
        {
            Look.Outline(g, _faces[i], OverlayLook.Weight.Line);
            Look.Glyph(g, _letters[i], null, 0, OverlayLook.Tone.Bright);
        }

        Look.Outline(g, _back, OverlayLook.Weight.Line2);
        Look.Outline(g, _start, OverlayLook.Weight.Line2);
        Look.Glyph(g, null, _backIcon, Hairline, OverlayLook.Tone.Bright);
        Look.Glyph(g, null, _startIcon, Hairline, OverlayLook.Tone.Bright);
        Look.GroupWell(g, Guide, 25);
        Look.Outline(g, _guide, OverlayLook.Weight.Line2);
        Look.Glyph(g, _guideMark, null, 0, OverlayLook.Tone.Bright);
    }

    public override void DrawDynamic(Graphics g, in PadSnapshot p, ReadOnlySpan<ulong> keys)
    {
        // With no controller, nothing below runs, so no presses or stick caps are drawn.
        if (!p.Connected)
        {
            NoPad(g, Ls, Rs);
            return;
        }

        Triggers(g, in p, _lt, _rt, TriggerBox);
        if (p.IsDown(PadSnapshot.LeftBumper))
            Look.BumperDown(g, _lbDown);
        if (p.IsDown(PadSnapshot.RightBumper))
            Look.BumperDown(g, _rbDown);

        // A diagonal sets two bits, and each lights its own arm.
        for (int i = 0; i < ArmMasks.Length; i++)
        {
            if (!p.IsDown(ArmMasks[i]))
                continue;
            // Without the clip, Pressed would light the whole cross.
            g.SetClip(ArmBoxes[i]);
            Look.Pressed(g, _cross, Rim);
            // Reset before the arrow so it and all later drawing are unclipped.
            g.ResetClip();
            Look.Glyph(g, _armArrows[i], null, 0, OverlayLook.Tone.Dim, true);
        }

        for (int i = 0; i < Faces.Length; i++)
            if (p.IsDown(Faces[i].Mask))
            {
                Look.Pressed(g, _faces[i]);
                Look.Ring(g, _faces[i]);
                Look.Glyph(g, _letters[i], null, 0, OverlayLook.Tone.Bright, true);
            }
        if (p.IsDown(PadSnapshot.Back))
        {
            Look.Pressed(g, _back);
            Look.Glyph(g, null, _backIcon, Hairline, OverlayLook.Tone.Bright, true);
        }
        if (p.IsDown(PadSnapshot.Start))
        {
            Look.Pressed(g, _start);
            Look.Glyph(g, null, _startIcon, Hairline, OverlayLook.Tone.Bright, true);
        }
        if (p.IsDown(PadSnapshot.Guide))
        {
            Look.Pressed(g, _guide);
            Look.Glyph(g, _guideMark, null, 0, OverlayLook.Tone.Bright, true);
        }

        // Caps are drawn last so they sit above everything else. The final 0 or 1 tells the base
        // which stick is meant.
        Cap(g, Ls, p.Lx, p.Ly, p.IsDown(PadSnapshot.LeftStick), 0);
        Cap(g, Rs, p.Rx, p.Ry, p.IsDown(PadSnapshot.RightStick), 1);
    }

    /// <summary>
    /// Each path here is owned by this instance and freed exactly once. A new path field must be
    /// added to this chain or it leaks.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        foreach (GraphicsPath p in _faces.Concat(_letters).Concat(_armArrows).Append(_body)
            .Append(_topEdge).Append(_rt).Append(_lt).Append(_rb).Append(_lb).Append(_rbDown).Append(_lbDown)
            .Append(_guide).Append(_back).Append(_start)
            .Append(_guideMark).Append(_backIcon).Append(_startIcon).Append(_cross))
            p.Dispose();
    }
}
