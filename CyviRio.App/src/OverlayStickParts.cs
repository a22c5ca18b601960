using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using CyviRio.Engine;

namespace CyviRio.App;

/// <summary>
/// Helpers for the stick overlay: axis math (deadzone, puck position, dodge zone, readout
/// rounding), text paths and the UI font, the value glyphs, and the <see cref="Trail"/>
/// ring buffer.
/// </summary>
internal static class OverlayStickParts
{
    /// <summary>A signed 16-bit stick axis (<c>LX/LY/RX/RY</c>) → -1..1.</summary>
    public static float Axis(short raw) => Math.Clamp(raw / 32767f, -1f, 1f);

    /// <summary>
    /// Whether each axis is <b>in the deadzone</b>: per-axis strict <c>|v| &lt; deadzone</c>.
    /// </summary>
    public static (bool X, bool Y) Dead(float x, float y, double deadzone)
        => (Math.Abs(x) < deadzone, Math.Abs(y) < deadzone);

    /// <summary>
    /// Where the puck is drawn for a stick displacement: the deflection is capped at the
    /// unit disc.
    /// </summary>
    public static (float X, float Y) PuckPosition(float x, float y)
    {
        float m = MathF.Sqrt(x * x + y * y);
        return m > 1f ? (x / m, y / m) : (x, y);
    }

    /// <summary>
    /// Whether the stick sits in the <b>dodge zone</b>: the sum of both axes, each rescaled
    /// past the deadzone, reaches the dodge threshold (with a tiny tolerance).
    /// </summary>
    public static bool Beyond(float x, float y, double dodge, double deadzone)
    {
        if (dodge <= 0) return false; // no dodge zone configured, nothing to mark
        return Scaled(x, deadzone) + Scaled(y, deadzone) >= dodge - 1e-6;
    }

    /// <summary>One axis rescaled past its deadzone (0 inside).</summary>
    private static double Scaled(float v, double deadzone)
    {
        double dz = Math.Clamp(deadzone, 0, .999);
        return Math.Max(0, (Math.Abs(v) - dz) / (1 - dz));
    }

    /// <summary>
    /// Radius where the dodge zone begins: the dodge fraction of the range beyond the
    /// deadzone, capped at 1.
    /// </summary>
    public static double DodgeReach(double deadzone, double dodge)
    {
        double dz = Math.Clamp(deadzone, 0, .999);
        return Math.Min(1, dz + dodge * (1 - dz));
    }

    /// <summary>The two-decimal axis reading (<c>0.47</c>, <c>-1.00</c>) the numbers show.</summary>
    public static int Hundredths(float v) => (int)MathF.Round(Math.Clamp(v, -1f, 1f) * 100f, MidpointRounding.AwayFromZero);

    /// <summary>
    /// No-pad notice: a soft radial shadow behind the text, then the halo stroke, then the ink.
    /// </summary>
    public static void NoPad(Graphics g, GraphicsPath text, Pen halo, Brush ink)
    {
        RectangleF wreath = RectangleF.Inflate(text.GetBounds(), 22, 14);
        using var fade = OverlayShapes.Radial(wreath, 0.5f, 0.5f, 0.5f,
            Color.FromArgb(150, 0, 0, 0), Color.FromArgb(0, 0, 0, 0));
        g.FillEllipse(fade, wreath);
        g.DrawPath(halo, text);
        g.FillPath(ink, text);
    }

    /// <summary>Text as a path, centered in <paramref name="box"/>, shrunk when wider than it.</summary>
    public static GraphicsPath Centered(string text, FontFamily family, float size, RectangleF box)
    {
        var p = new GraphicsPath();
        p.AddString(text, family, 0, size, PointF.Empty, StringFormat.GenericTypographic);
        var b = p.GetBounds();
        float k = b.Width > box.Width - 12 ? (box.Width - 12) / b.Width : 1;
        using var m = new Matrix();
        m.Translate(box.X + box.Width / 2f, box.Y + box.Height / 2f);
        m.Scale(k, k);
        m.Translate(-(b.X + b.Width / 2f), -(b.Y + b.Height / 2f));
        p.Transform(m);
        return p;
    }

    /// <summary>
    /// The overlay's UI font: the first candidate family that exists and yields outlines for
    /// a digit; the generic sans serif is the fallback. The caller disposes the result.
    /// </summary>
    public static FontFamily TextFamily()
    {
        foreach (string name in new[] { "Segoe UI Variable Small", "Segoe UI Variable Text", "Segoe UI" })
        {
            FontFamily? f = null;
            try
            {
                f = new FontFamily(name);
                using var probe = new GraphicsPath();
                probe.AddString("0", f, 0, 10, PointF.Empty, StringFormat.GenericTypographic);
                if (probe.PointCount > 0) return f;
            }
            catch (ArgumentException) { }
            f?.Dispose();
        }
        return FontFamily.GenericSansSerif;
    }

    /// <summary>
    /// Prebuilt glyph outlines for the live numbers, laid out in fixed cells (label, sign,
    /// digits, dot) so the readout does not shift as the values change.
    /// </summary>
    public sealed class ValueGlyphs : IDisposable
    {
        public const int Dot = 10, Minus = 11, LabelX = 12, LabelY = 13;
        private const string Chars = "0123456789.−XY";
        private readonly GraphicsPath?[] _fill = new GraphicsPath[Chars.Length];
        private readonly GraphicsPath?[] _halo = new GraphicsPath[Chars.Length];
        private readonly Pen _haloPen;
        private readonly SolidBrush _haloBrush;
        private readonly float _labelCell, _signCell, _digitCell, _dotCell, _dy;
        private readonly float[] _dx = new float[Chars.Length];

        public ValueGlyphs(FontFamily family, float size, Pen halo)
        {
            _haloPen = halo;
            _haloBrush = new SolidBrush(halo.Color);
            var bounds = new RectangleF[Chars.Length];
            for (int i = 0; i < Chars.Length; i++)
            {
                var p = new GraphicsPath();
                p.AddString(Chars[i].ToString(), family, 0, size, PointF.Empty, StringFormat.GenericTypographic);
                bounds[i] = p.GetBounds();
                _fill[i] = p;
                if (p.PointCount > 0)
                {
                    var h = (GraphicsPath)p.Clone();
                    h.Widen(halo);
                    h.FillMode = FillMode.Winding;
                    // Keep the widened outline only when it actually grew; otherwise the
                    // halo pen strokes the fill path when drawing.
                    if (h.GetBounds().Width > bounds[i].Width + halo.Width / 2) _halo[i] = h;
                    else h.Dispose();
                }
            }
            float dot = size * 0.1f, digitWidth = 0;
            for (int i = 0; i < Dot; i++) digitWidth = Math.Max(digitWidth, bounds[i].Width);
            float labelWidth = Math.Max(bounds[LabelX].Width, bounds[LabelY].Width);
            for (int i = 0; i < Chars.Length; i++)
            {
                float cell = i < Dot ? digitWidth : i >= LabelX ? labelWidth : bounds[i].Width;
                _dx[i] = (cell - bounds[i].Width) / 2 - bounds[i].X;
            }
            _labelCell = labelWidth + size * 0.45f; // the label plus a gap
            _signCell = bounds[Minus].Width + dot;
            _digitCell = digitWidth + dot;
            _dotCell = bounds[Dot].Width + 2 * dot;
            _dy = bounds[0].Y + bounds[0].Height / 2;       // digit centerline
            Width = _labelCell + _signCell + 3 * _digitCell + _dotCell - dot;
        }

        /// <summary>Total width of a reading: the label cell, the sign cell, three digit
        /// cells and the dot, less the trailing gap.</summary>
        public float Width { get; }

        /// <summary>The value for <c>hundredths</c> starting at <c>x</c>, vertically
        /// centered on <c>mid</c>, after the given label glyph.</summary>
        public void Draw(Graphics g, int label, int hundredths, float x, float mid, Brush ink)
        {
            int v = Math.Abs(hundredths);
            Span<int> idx = stackalloc[] { label, hundredths < 0 ? Minus : -1, v / 100, Dot, v / 10 % 10, v % 10 };
            Span<float> pen = stackalloc[] { x, x += _labelCell, x += _signCell, x += _digitCell, x += _dotCell, x + _digitCell };
            var save = g.Save();
            float dy = mid - _dy;
            for (int pass = 0; pass < 2; pass++)
                for (int i = 0; i < idx.Length; i++)
                {
                    int c = idx[i];
                    if (c < 0) continue;
                    float tx = pen[i] + _dx[c];
                    g.TranslateTransform(tx, dy);
                    if (pass == 1) g.FillPath(ink, _fill[c]!);
                    else if (_halo[c] is { } h) g.FillPath(_haloBrush, h);
                    else g.DrawPath(_haloPen, _fill[c]!);
                    g.TranslateTransform(-tx, -dy);
                }
            g.Restore(save);
        }

        public void Dispose()
        {
            foreach (var p in _fill) p!.Dispose();
            foreach (var p in _halo) p?.Dispose();
            _haloBrush.Dispose();
        }
    }

    /// <summary>
    /// The last 180 ms of stick positions, fading toward the tail, in stopwatch ticks.
    /// </summary>
    public sealed class Trail
    {
        /// <summary>The fade window.</summary>
        public const double Seconds = 0.18;
        /// <summary>Ring capacity.</summary>
        private const int Max = 32;
        /// <summary>
        /// Axis units a new sample must move from the last one to be appended — below it the
        /// last point only gets a fresh stamp, so a held stick leaves a single point.
        /// </summary>
        private const float Still = 0.004f;
        private readonly (long At, float X, float Y)[] _points = new (long, float, float)[Max];
        private int _count;

        /// <summary>Whether there is still a tail to draw.</summary>
        public bool Fading => _count > 1;

        /// <summary>Drops the whole tail.</summary>
        public void Clear() => _count = 0;

        /// <summary>The last observed position, if any.</summary>
        public bool Head(out float x, out float y)
        {
            if (_count == 0) { x = y = 0; return false; }
            (_, x, y) = _points[_count - 1];
            return true;
        }

        /// <summary>Whether any of the trails is still fading.</summary>
        public static bool AnyFading(Trail[] trails)
        {
            foreach (var t in trails)
                if (t.Fading) return true;
            return false;
        }

        /// <summary>Records where the stick is now, dropping points past the fade window.</summary>
        /// <remarks>
        /// A sample that has not moved (<see cref="Still"/>) only refreshes the last one's
        /// stamp instead of appending.
        /// </remarks>
        public void Observe(long now, float x, float y)
        {
            bool moved = true;
            if (_count > 0)
            {
                ref var last = ref _points[_count - 1];
                last.At = now; // the tail end always tracks the stick
                moved = Math.Abs(last.X - x) + Math.Abs(last.Y - y) > Still;
            }
            if (moved)
            {
                if (_count == Max) { Array.Copy(_points, 1, _points, 0, Max - 1); _count--; }
                _points[_count++] = (now, x, y);
            }
            long keep = (long)(Seconds * Stopwatch.Frequency);
            int drop = 0;
            while (drop < _count - 1 && now - _points[drop].At >= keep) drop++;
            if (drop > 0) { Array.Copy(_points, drop, _points, 0, _count - drop); _count -= drop; }
        }

        /// <summary>
        /// Strokes the tail segment by segment into <paramref name="pen"/>: each segment's
        /// alpha and width fade with its older point's age. Drawn at <paramref name="scale"/>
        /// device pixels per axis unit about (<paramref name="ox"/>, <paramref name="oy"/>), Y up.
        /// </summary>
        public void Draw(Graphics g, Pen pen, Color color, float width, int alpha, long now,
            float ox, float oy, float scale)
        {
            double life = Seconds * Stopwatch.Frequency;
            for (int i = 1; i < _count; i++)
            {
                var (t0, x0, y0) = _points[i - 1];
                var (_, x1, y1) = _points[i];
                double f = Math.Min(1, 1 - (now - t0) / life); // 1 = newest, 0 = faded out
                int a = f > 0 ? (int)(alpha * f) : 0;
                if (a <= 0) continue;
                pen.Width = width * (float)(0.5 + 0.5 * f);
                pen.Color = Color.FromArgb(a, color);
                g.DrawLine(pen, ox + x0 * scale, oy - y0 * scale, ox + x1 * scale, oy - y1 * scale);
            }
        }

        /// <summary>
        /// The tail as <b>one filled ribbon</b>: a Catmull-Rom centerline whose half-width
        /// shrinks with age over <paramref name="seconds"/>, cut where it fades out, with a
        /// round cap at the head.
        /// </summary>
        public void DrawInk(Graphics g, Brush brush, long now, float ox, float oy, float scale,
            float width, double seconds, float dx, float dy)
        {
            if (_count < 2 || width <= 0 || seconds <= 0) return;
            // Scratch buffers, sized once for a full ring.
            _inkLine ??= new PointF[126];
            _inkWidth ??= new float[_inkLine.Length];
            _inkShape ??= new PointF[2 * _inkLine.Length + InkArc + 1];
            double hz = Stopwatch.Frequency;
            Span<PointF> cut = stackalloc PointF[_count + 1]; // an interpolated cut past them
            Span<float> cutAge = stackalloc float[_count + 1];
            int nCut = 0;
            for (int i = _count - 1; i >= 0; i--)
            {
                var (_, x, y) = _points[i];
                long t0 = i > 0 ? _points[i - 1].At : 2 * _points[0].At - _points[1].At;
                float age = (float)((now - t0) / hz / seconds);
                var pt = new PointF(ox + x * scale + dx, oy - y * scale + dy);
                if (age >= 1)
                {
                    if (nCut <= 0) break; // tail already past the fade
                    float o0 = cutAge[nCut - 1];
                    float u = age > o0 ? (1 - o0) / (age - o0) : 0;
                    var s0 = cut[nCut - 1];
                    cut[nCut] = new PointF(s0.X + (pt.X - s0.X) * u, s0.Y + (pt.Y - s0.Y) * u);
                    cutAge[nCut++] = 1;
                    break; // the cut is the last vertex: everything older is faded
                }
                cut[nCut] = pt;
                cutAge[nCut++] = Math.Max(0, age);
            }
            if (nCut < 2) return;

            int nLine = 0;
            for (int i = 0; i < nCut - 1; i++)
            {
                var p = cut[Math.Max(i - 1, 0)];
                var p1 = cut[i];
                var p2 = cut[i + 1];
                var p3 = cut[Math.Min(i + 2, nCut - 1)];
                for (int j = 0; j < InkSub; j++)
                {
                    float t = j / (float)InkSub;
                    float t2 = t * t, t3 = t2 * t; // uniform Catmull-Rom
                    _inkLine[nLine] = new PointF(
                        0.5f * (2 * p1.X + (p2.X - p.X) * t + (2 * p.X - 5 * p1.X + 4 * p2.X - p3.X) * t2
                            + (3 * p1.X - p.X - 3 * p2.X + p3.X) * t3),
                        0.5f * (2 * p1.Y + (p2.Y - p.Y) * t + (2 * p.Y - 5 * p1.Y + 4 * p2.Y - p3.Y) * t2
                            + (3 * p1.Y - p.Y - 3 * p2.Y + p3.Y) * t3));
                    _inkWidth[nLine++] = width * Math.Max(0, 1 - (cutAge[i] + (cutAge[i + 1] - cutAge[i]) * t)) / 2;
                }
            }
            _inkLine[nLine] = cut[nCut - 1];
            _inkWidth[nLine++] = width * Math.Max(0, 1 - cutAge[nCut - 1]) / 2;

            // One edge per side, then a round cap at the head:
            int nShape = 0;
            float nx = 0, ny = 0;
            for (int i = 0; i < nLine; i++)
            {
                var (ex, ey) = Normal(i, nLine, ref nx, ref ny);
                _inkShape[nShape++] = new PointF(_inkLine[i].X + ex * _inkWidth[i], _inkLine[i].Y + ey * _inkWidth[i]);
            }
            for (int i = nLine - 1; i >= 0; i--)
            {
                var (ex, ey) = Normal(i, nLine, ref nx, ref ny);
                _inkShape[nShape++] = new PointF(_inkLine[i].X - ex * _inkWidth[i], _inkLine[i].Y - ey * _inkWidth[i]);
                if (i == 0)
                {
                    // The cap: the normal swept through a half turn about the head.
                    for (int j = 1; j < InkArc; j++)
                    {
                        double a = Math.PI * j / InkArc;
                        float rx = (float)(-ex * Math.Cos(a) - ey * Math.Sin(a));
                        float ry = (float)(-ey * Math.Cos(a) + ex * Math.Sin(a));
                        _inkShape[nShape++] = new PointF(_inkLine[0].X + rx * _inkWidth[0], _inkLine[0].Y + ry * _inkWidth[0]);
                    }
                }
            }
            g.FillPolygon(brush, _inkShape.AsSpan(0, nShape), FillMode.Winding);
        }

        /// <summary>Centerline normal at <c>i</c> (span tangent turned 90°): lastX/lastY carry
        /// the previous one over stations whose span is too short.</summary>
        private (float, float) Normal(int i, int m, ref float lastX, ref float lastY)
        {
            var p = _inkLine![Math.Max(i - 1, 0)];
            var q = _inkLine[Math.Min(i + 1, m - 1)];
            float tx = q.X - p.X, ty = q.Y - p.Y;
            float l = MathF.Sqrt(tx * tx + ty * ty);
            if (l > 1e-4f) { lastX = -ty / l; lastY = tx / l; }
            return (lastX, lastY);
        }

        // Scratch for the filled ribbon, sized once.
        private PointF[]? _inkLine, _inkShape;
        private float[]? _inkWidth;
        private const int InkSub = 4; // spline samples per span
        private const int InkArc = 6; // steps across the head cap

        /// <summary>
        /// V marks along the tail: up to <paramref name="count"/> of them, the first
        /// <paramref name="first"/> px behind the head and then every <paramref name="gap"/> px,
        /// shrinking and fading with age and colored along the ramp from
        /// <paramref name="to"/> (old) to <paramref name="from"/>.
        /// </summary>
        public void DrawChevrons(Graphics g, Pen pen, PointF[] points, long now,
            float ox, float oy, float scale, Color from, Color to, float size, float first, float gap, int count, int alphaMax)
        {
            if (_count < 2 || count <= 0 || points.Length < 3) return;
            double life = Seconds * Stopwatch.Frequency;
            float next = first;
            float back = 0;
            for (int i = 0, k = _count - 1; k > 0 && i < count; k--)
            {
                var (_, x, y) = _points[k];
                var (t0, xp, yp) = _points[k - 1];
                float px = ox + x * scale, py = oy - y * scale;
                float sdx = px - (ox + xp * scale), sdy = py - (oy - yp * scale);
                float len = MathF.Sqrt(sdx * sdx + sdy * sdy);
                if (len < 1e-3f) continue; // jitter-length span, no direction
                float fade = (float)Math.Clamp(1 - (now - t0) / life, 0, 1);
                if (fade <= 0.02f) break; // the tail's tip is past, so is everything older
                float ux = sdx / len, uy = sdy / len;
                while (i < count && next <= back + len)
                {
                    float d = next - back;
                    float cx = px - ux * d, cy = py - uy * d;
                    float s = size * (0.55f + 0.45f * fade);
                    float wx = -uy * 0.75f * s, wy = ux * 0.75f * s; // wings
                    float gx = ux * 0.45f * s, gy = uy * 0.45f * s; // wing roots pulled back
                    points[0] = new PointF(cx - gx + wx, cy - gy + wy);
                    points[1] = new PointF(cx + ux * 0.3f * s, cy + uy * 0.3f * s); // apex forward
                    points[2] = new PointF(cx - gx - wx, cy - gy - wy);
                    pen.Color = Color.FromArgb((int)(alphaMax * (0.35f + 0.65f * fade)),
                        OverlayLook.Mix(from, to, fade));
                    g.DrawLines(pen, points);
                    i++;
                    next += gap;
                }
                back += len;
            }
        }

        /// <summary>
        /// A ramp-colored glow (2.2× wide, at 30% of the age-scaled alpha) under the
        /// <paramref name="wMin"/>..<paramref name="wMax"/> core — thin at the tail, full at
        /// the head. Per-segment, so each color/weight is constant along a segment.
        /// </summary>
        public void DrawComet(Graphics g, Pen pen, long now, float ox, float oy, float scale,
            Color from, Color to, float wMin, float wMax, int alphaMax)
        {
            double life = Seconds * Stopwatch.Frequency;
            for (int pass = 0; pass < 2; pass++) // outer glow, inner core
                for (int i = 1; i < _count; i++)
                {
                    var (t0, x0, y0) = _points[i - 1]; // earlier endpoint: an older age
                    var (_, x1, y1) = _points[i];
                    double f = Math.Clamp(1 - (now - t0) / life, 0, 1);
                    if (f <= 0.02) continue;
                    var c = OverlayLook.Mix(from, to, (float)f);
                    float w = wMin + (wMax - wMin) * (float)f;
                    pen.Width = pass == 0 ? w * 2.2f : w;
                    pen.Color = Color.FromArgb((int)(alphaMax * (pass == 0 ? 0.3 * f : 0.15 + 0.85 * f)), c);
                    g.DrawLine(pen, ox + x0 * scale, oy - y0 * scale, ox + x1 * scale, oy - y1 * scale);
                }
        }
    }
}
