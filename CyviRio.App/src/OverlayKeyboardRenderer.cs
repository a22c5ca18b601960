/*
 * Turns a detected keyboard layout into a keyboard-and-mouse overlay built once from paths. The
 * constructor keeps only layout keys whose code is in a fixed list and whose zone is main or fn,
 * places each on a unit grid and turns its label into a path. The mouse body, buttons, wheel and
 * side buttons are built from fixed art-space coordinates that line up with each other. DrawStatic
 * paints the unpressed art. DrawDynamic then paints pressed fills for whichever key or button bits
 * are set in the key mask, and FillKeyMask reports exactly the codes these two methods test.
 */
using System.Drawing.Drawing2D;
using CyviRio.Engine;
using CyviRio.Engine.Input;

namespace CyviRio.App;

/// <summary>
/// The keyboard overlay: the left-hand block of a keyboard drawn as rounded keys on a 22px pitch,
/// with a mouse beside it, and just the keys and buttons that are down lit up.
/// </summary>
internal sealed class OverlayKeyboardRenderer : OverlayRenderer
{
		/// <summary>
		/// Layout positions and sizes are in key units of U pixels, offset by Pad from the panel's
		/// corner, and every key is shrunk by Inset on each side so neighbouring caps keep a gap
		/// between them.
		/// </summary>
		private const float U = 22f;
		private const float Pad = 10f;
		private const float Inset = 1.2f;
		private const float KeyRadius = 4f;
		/// <summary>
		/// The space bar's width is taken from its left edge out to BlockWidth units, not from the
		/// layout's own width for that key.
		/// </summary>
		private const float BlockWidth = 7.25f;
		private const float BlockHeight = 6.25f;
		/// <summary>
		/// The mouse rectangle in art pixels; the buttons, the wheel, the side buttons and the
		/// seams drawn in DrawStatic are all placed to line up with it.
		/// </summary>
		private const float MouseW = 57.199997f;
		private const float MouseH = 96.8f;
		private const float MouseX = 191.5f;
		private const float MouseY = 50.699997f;
		private const int Space = 57;

		/// <summary>The art's own size, for a 100% scale: until it is rescaled the window and the pixels it draws are the same size.</summary>
		public static readonly SizeF Size = new(MathF.Ceiling(258.7f), MathF.Ceiling(157.5f));
		private readonly GraphicsPath _panel;

		/// <summary>
		/// Label sets at most one of Fill and Stroke, and a key with no label keeps both null, so
		/// Dispose checks each before freeing it.
		/// </summary>
		private sealed class Cap : IDisposable
		{
			public required int Code;
			// The key's whole outline, and its label as a filled or stroked path in its middle.
			public required GraphicsPath Shape;
			public GraphicsPath Fill, Stroke;
			public void Dispose() { Shape.Dispose(); Fill?.Dispose(); Stroke?.Dispose(); }
		}
		private readonly List<Cap> _caps = [];

		public OverlayKeyboardRenderer(OverlayOptions options, float scale) : base(options, scale, 1f)
    {
        Layout = KeyboardLayout.Get(KeyboardLayout.DetectKind());

        // The panel outline sits half a pixel in from each window edge, with corners of radius 18.
        _panel = OverlayShapes.Round(new RectangleF(0.5f, 0.5f, Size.Width - 1f, Size.Height - 1f), 18f);
        var drawn = new HashSet<int>(Codes);
        // A key outside the drawn set, or outside the main and function zones, is left out.
        using var family = LabelFamily(out var style);
        foreach (var k in Layout.Keys)
        {
            if (!drawn.Contains(k.Code) || k.Zone is not ("main" or "fn")) continue;
            // Rows below the first move up a quarter unit. The space bar runs to the block's right edge.
            float x = k.X, y = k.Y < 1 ? k.Y : k.Y - 0.25f,
                w = k.Code == Space ? BlockWidth - k.X : k.W;
            // For a key at X 1, Y 1, 1 by 1 unit, y becomes 0.75 and the box is (10 + 22 + 1.2, 10
            // + 16.5 + 1.2) = (33.2, 27.7), sized 22 − 2.4 = 19.6 pixels square.
            var box = new RectangleF(Pad + x * U + Inset, Pad + y * U + Inset, w * U - 2.0f * Inset, k.H * U - 2.0f * Inset);
            var cap = new Cap { Code = k.Code, Shape = OverlayShapes.Round(box, KeyRadius) };
            Label(cap, k, box, family, style);
            _caps.Add(cap);
        }
        _mouseBox = new(MouseX, MouseY, MouseW, MouseH);
        _mouse = MouseBody(_mouseBox);
        (_left, _right) = MouseButtons(_mouseBox);
        // The wheel: a narrow pill centred between the buttons, near the top of the body.
        var wheel = new RectangleF(215.81f, 59.412f, 8.58f, 18.392f);
        _wheel = OverlayShapes.Round(wheel, wheel.Width / 2);
        // Xbutton2 sits higher on the body's side (43% down) and Xbutton1 lower (59% down).
        _x2 = SideButton(0.43f);
        _x1 = SideButton(0.59f);
    }

		private static readonly int[] Codes = [1, 41, 2, 3, 4, 5, 6, 15, 16, 17, 18, 19, 20, 58, 30, 31, 32, 33, 34, 42, 86, 44, 45, 46, 47, 48, 29, 347, 56, 57];
		private static readonly int[] MouseCodes = [InputIds.Left, InputIds.Right, InputIds.Middle, InputIds.Xbutton1, InputIds.Xbutton2];
		private readonly GraphicsPath _mouse, _left, _right, _wheel, _x1, _x2;
		private readonly RectangleF _mouseBox;

    internal KeyboardLayout Layout { get; }

    /// <summary>The codes this renderer drew.</summary>
    internal IEnumerable<int> DrawnCodes => _caps.Select(c => c.Code);

    /// <summary>The bounds of one key's or mouse button's outline, or empty if it is not drawn.</summary>
    internal RectangleF BoundsOf(int code)
    {
        var cap = _caps.FirstOrDefault(c => c.Code == code);
        // Key caps are searched first, and any other code falls through to the mouse pieces;
        // bounds are measured again on every call.
        return cap is not null ? cap.Shape.GetBounds() : code switch
        {
            InputIds.Left => _left.GetBounds(),
            InputIds.Right => _right.GetBounds(),
            InputIds.Middle => _wheel.GetBounds(),
            InputIds.Xbutton1 => _x1.GetBounds(),
            InputIds.Xbutton2 => _x2.GetBounds(),
            _ => RectangleF.Empty,
        };
    }

    public override void FillKeyMask(Span<ulong> mask)
    {
        mask.Clear();
        // The code's high bits choose the 64-bit word and its low six bits choose the bit. Code
        // 347 sets bit 27 of word 5, so the span must hold at least as many words as the largest
        // code needs. Clearing first stops stale bits from an earlier renderer from surviving.
        foreach (var c in _caps) mask[c.Code >> 6] |= 1UL << (c.Code & 63);
        foreach (var code in MouseCodes) mask[code >> 6] |= 1UL << (code & 63);
    }

    /// <summary>The key's label as a path, centred in the key and shrunk to fit its width.</summary>
    private void Label(Cap cap, KeyCap k, RectangleF box, FontFamily family, FontStyle style)
    {
        var c = new PointF(box.X + box.Width / 2, box.Y + box.Height / 2);
        string label;
        // An empty Sym means the key gets no label, and each of the four icon symbols gets a
        // parsed path instead of text.
        switch (k.Sym)
        {
            case "":
                return;
            case "⇥":
                cap.Stroke = Icon(c, "M-4 0H3.2M0.6 -2.6L3.2 0L0.6 2.6M4.4 -3V3");
                return;
            case "⇧":
                cap.Stroke = Icon(c, "M0 -4.6L4.4 -0.2H2V4H-2V-0.2H-4.4Z");
                return;
            case "⇪":
                cap.Stroke = Icon(c, "M0 -5.4L4.2 -1.4H1.9V2.2H-1.9V-1.4H-4.2ZM-1.9 4.9H1.9");
                return;
            case "⊞":
                cap.Fill = Icon(c, "M-3.7 -3.7H-0.5V-0.5H-3.7ZM0.5 -3.7H3.7V-0.5H0.5ZM-3.7 0.5H-0.5V3.7H-3.7ZM0.5 0.5H3.7V3.7H0.5Z");
                return;
            default:
                // The switch binds tighter than ??, so a non-null Sym is always used as it stands,
                // and the name is mapped only when Sym is null.
                label = k.Sym ?? k.Name switch { "esc" => Options.English ? "Esc" : "Échap", "ctrl" => "Ctrl", "alt" => "Alt", _ => InputIds.Label(k.Code, Options.English) };
                break;
        }
        if (string.IsNullOrWhiteSpace(label)) return;
        var path = new GraphicsPath();
        // Single-character labels are laid out at em size 10 and longer ones at 8, then scaled
        // down below if they are too wide.
        path.AddString(label, family, (int)style, label.Length == 1 ? Pad : 8f, PointF.Empty, StringFormat.GenericTypographic);
        var bounds = path.GetBounds();
        if (bounds.Width <= 0 || bounds.Height <= 0) { path.Dispose(); return; }
        var max = box.Width - 4f;
        // A label 30 pixels wide on a 19.6-pixel key gets max 15.6 and f = 0.52, while one that
        // already fits keeps f = 1.
        float f = bounds.Width > max ? max / bounds.Width : 1f;
        using var m = new Matrix();
        // Matrix calls prepend, so points are moved first so that the label's centre sits on the
        // origin, then scaled, then moved onto the key's centre.
        m.Translate(c.X, c.Y); m.Scale(f, f); m.Translate(-(bounds.X + bounds.Width / 2), -(bounds.Y + bounds.Height / 2));
        path.Transform(m);
        cap.Fill = path;
    }

    /// <summary>Parses an icon's path and moves it to the middle of its key. Icons are authored centred on the origin.</summary>
    private static GraphicsPath Icon(PointF c, string d)
    {
        var p = OverlayShapes.Parse(d);
        using var m = new Matrix(); m.Translate(c.X, c.Y); p.Transform(m);
        return p;
    }

    private static GraphicsPath MouseBody(RectangleF r)
    {
        // The top corners use larger radii than the bottom ones. At this width 2·rx is about 54.9
        // of 57.2, so the two top arcs nearly meet, and the path joins each arc to the next with a
        // straight line.
        float rx = 0.48f * r.Width, ry = 0.32f * r.Height, bx = 0.44f * r.Width, by = 0.26f * r.Height;
        var p = new GraphicsPath();
        p.AddArc(r.X, r.Y, 2 * rx, 2 * ry, 180, 90); p.AddArc(r.Right - 2 * rx, r.Y, 2 * rx, 2 * ry, 270, 90);
        p.AddArc(r.Right - 2 * bx, r.Bottom - 2 * by, 2 * bx, 2 * by, 0, 90); p.AddArc(r.X, r.Bottom - 2 * by, 2 * bx, 2 * by, 90, 90);
        p.CloseFigure();
        return p;
    }

    /// <summary>
    /// The two buttons, each its own closed outline: the left runs from its lower outer corner up
    /// the side, round the top corner, across to the middle and down; the right runs the same way
    /// mirrored, so a fill on one cannot pass over onto the other.
    /// </summary>
    private static (GraphicsPath Left, GraphicsPath Right) MouseButtons(RectangleF r)
    {
        float rx = 0.48f * r.Width, ry = 0.32f * r.Height;
        // With this rectangle, top is 50.7 + 0.4·96.8 = 89.42 and mid is 220.1, the same lower
        // edge and split that DrawStatic's seams and the wheel's centre use.
        float top = r.Y + 0.40f * r.Height, mid = r.X + r.Width / 2;
        var left = new GraphicsPath();
        left.AddLine(r.X, top, r.X, r.Y + ry);
        left.AddArc(r.X, r.Y, 2 * rx, 2 * ry, 180, 90);
        left.AddLine(r.X + rx, r.Y, mid, r.Y);
        left.AddLine(mid, r.Y, mid, top);
        left.CloseFigure();

        var right = new GraphicsPath();
        right.AddLine(mid, top, mid, r.Y);
        right.AddLine(mid, r.Y, r.Right - rx, r.Y);
        right.AddArc(r.Right - 2 * rx, r.Y, 2 * rx, 2 * ry, 270, 90);
        right.AddLine(r.Right, r.Y + ry, r.Right, top);
        right.CloseFigure();
        return (left, right);
    }

		private static GraphicsPath SideButton(float top)
		{
			// A short rounded strip straddling the body's left side, sized to the body.
			var r = new RectangleF(185.78f, MouseY + top * MouseH, 6.8639994f, 12.584f);
			// The strip runs from 185.78 to about 192.64, across the body's left edge at 191.5.
			// Its top is at 50.7 + 0.43·96.8 ≈ 92.3 for Xbutton2.
			return OverlayShapes.Round(r, r.Width / 2);
		}

		public override void DrawStatic(Graphics g)
		{
			// The static layer is cleared to transparent first, so only the panel and outlines
			// drawn here remain.
			g.Clear(Color.Transparent);
			Look.Panel(g, _panel);
			foreach (var c in _caps)
			{
				Look.Outline(g, c.Shape, OverlayLook.Weight.Key);
				Look.Glyph(g, c.Fill, c.Stroke, 1.3f, OverlayLook.Tone.Text);
			}
			Look.Outline(g, _mouse, OverlayLook.Weight.Line);
			// The buttons' lower edge across the body, and the split between them.
			float by = 89.42f;
			Look.Seam(g, new PointF(192.1f, by), new PointF(248.09999f, by));
			Look.Seam(g, new PointF(220.1f, 51.299995f), new PointF(220.1f, by));
			Look.Outline(g, _wheel, OverlayLook.Weight.Key);
			foreach (var side in new[] { _x2, _x1 })
				Look.Outline(g, side, OverlayLook.Weight.Key, true);
		}

		public override void DrawDynamic(Graphics g, in PadSnapshot pad, ReadOnlySpan<ulong> keys)
		{
			// The glyph is drawn again after the pressed fill, so the label stays on top of it.
			foreach (var c in _caps) if (IsDown(keys, c.Code)) { Look.Pressed(g, c.Shape); Look.Glyph(g, c.Fill, c.Stroke, 1.3f, OverlayLook.Tone.Text, true); }

			if (IsDown(keys, InputIds.Left)) Look.Pressed(g, _left);
			if (IsDown(keys, InputIds.Right)) Look.Pressed(g, _right);
			if (IsDown(keys, InputIds.Middle)) Look.Pressed(g, _wheel);
			if (IsDown(keys, InputIds.Xbutton1)) Look.Pressed(g, _x1);
			if (IsDown(keys, InputIds.Xbutton2)) Look.Pressed(g, _x2);
		}

		public override void Dispose()
		{
			base.Dispose();
			// Each cap frees its own paths, and then the paths shared by the whole renderer are
			// freed.
			foreach (var c in _caps) c.Dispose();
			foreach (var p in new[] { _panel, _mouse, _left, _right, _wheel, _x1, _x2 }) p.Dispose();
		}
	}
