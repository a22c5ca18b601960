/*
 * Renders a shape once into a premultiplied-alpha bitmap at the target's current zoom, blurs it,
 * and blits it back later at device pixels. Make reads the target's transform and grows the bitmap
 * by a margin that covers the blur and the stroke. It fills or strokes the shape so that its
 * top-left lands at (margin, margin), then runs three horizontal-and-vertical box-blur passes.
 * Draw maps the stored anchor through the current transform and places the bitmap unscaled, so a
 * sprite lines up only while the zoom matches the one it was made at.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CyviRio.App;

/// <summary>
/// A shape already tinted and blurred, kept by the overlay and blitted each frame when its key is
/// down. It is what makes a glow or a gradient stroke affordable at a high polling rate: the cost
/// is paid once, on the frame a key is pressed, and never again while it stays down.
/// </summary>
internal sealed class OverlaySprite : IDisposable
{
    private OverlaySprite(Bitmap bitmap, PointF anchor, int margin)
    {
        Bitmap = bitmap;
        Anchor = anchor;
        Margin = margin;
    }

    public Bitmap Bitmap { get; }

    /// <summary>
    /// The shape's origin in the art's own space, before any transform. <see cref="Draw"/> takes it
    /// through the target's transform to find where the bitmap goes.
    /// </summary>
    public PointF Anchor { get; }

    /// <summary>The blur spills past the shape; this is how far, on each side, in device pixels.</summary>
    public int Margin { get; }

    public void Dispose() => Bitmap.Dispose();

    public static OverlaySprite Make(Graphics target, GraphicsPath shape, Color color, float width, float blur, float scale)
    {
        using var brush = new SolidBrush(color);
        // A hollow ring never fills its middle, so there is nothing worth tinting at the centre.
        return Make(target, shape, brush, fill: width <= 0, stroke: width, blur, scale);
    }

    /// <summary>
    /// The general shape: a gradient, a filled shape, a stroked one, any mix of the three, optionally
    /// masked to a rectangle. Most of the art is this.
    /// </summary>
    public static OverlaySprite Make(Graphics target, GraphicsPath shape, Brush brush, bool fill, float stroke, float blur, float scale, RectangleF? clip = null)
    {
        float zoom;
        // The first matrix element, the horizontal scale, is used as the zoom for both axes.
        using (var m = target.Transform) zoom = m.Elements[0];

        var b = shape.GetBounds();
        if (clip is { } c)
        {
            var k = RectangleF.Intersect(b, c);
            // A shape wholly outside its rim has nothing of its own to show.
            b = k.Width > 0 && k.Height > 0 ? k : b;
        }

        var reach = Math.Max(1, (int)Math.Ceiling(blur * scale));
        // With blur 3, scale 1.5, stroke 2 and zoom 1.5, reach is ceil(4.5) = 5 and margin is 10 +
        // 3 + 2 = 15. A shape 19.6 wide then gets a bitmap ceil(29.4) + 30 = 60 pixels wide.
        int margin = reach * 2 + (int)Math.Ceiling(Math.Max(0, stroke) * zoom) + 2;
        int w = Math.Max(1, (int)Math.Ceiling(b.Width * zoom) + 2 * margin);
        int h = Math.Max(1, (int)Math.Ceiling(b.Height * zoom) + 2 * margin);

        var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using var g = Graphics.FromImage(bmp);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.Half;
        g.Clear(Color.Transparent);

        // Same transform as the live art: the bitmap's own origin is the shape's pixel, so
        // drawing it back is a single blit with nothing left to interpolate.
        g.TranslateTransform(margin, margin);
        g.ScaleTransform(zoom, zoom);
        g.TranslateTransform(-b.X, -b.Y);
        // The clip is set in shape space after the transforms, so it is given in the same
        // coordinates as the shape.
        if (clip is { } clipBox) g.SetClip(clipBox);

        if (fill)
            g.FillPath(brush, shape);

        if (stroke > 0)
            using (var pen = new Pen(brush, stroke) { LineJoin = LineJoin.Round })
                g.DrawPath(pen, shape);

        Blur(bmp, reach);
        // Only the anchor and margin are stored, because the bitmap already holds the zoomed image
        // and the translation comes from Draw's transform.
        return new OverlaySprite(bmp, b.Location, margin);
    }

    /// <summary>Draws a <see cref="Make"/> sprite where the matching shape would be, at any zoom.</summary>
    public static void Draw(Graphics g, OverlaySprite s)
    {
        // The anchor is in the owner's space, so it goes through its transform once on the way out.
        var p = new[] { s.Anchor };
        // The anchor maps to the device pixel where the bitmap's (margin, margin) must land, since
        // that is where Make put the shape's top-left.
        using (var m = g.Transform) m.TransformPoints(p);

        var state = g.Save();
        g.ResetTransform();
        // With the transform reset and nearest-neighbour sampling, the bitmap is copied pixel for
        // pixel, and the fractional part of the anchor is rounded away.
        g.PixelOffsetMode = PixelOffsetMode.None;
        g.InterpolationMode = InterpolationMode.NearestNeighbor;
        g.DrawImage(s.Bitmap,
            (int)Math.Round(p[0].X) - s.Margin, (int)Math.Round(p[0].Y) - s.Margin,
            s.Bitmap.Width, s.Bitmap.Height);
        g.Restore(state);
    }

    /// <summary>
    /// A separable box blur, repeated. Three passes of a uniform window are a good approximation of
    /// a Gaussian, which is what reads as a soft halo rather than a hard outline.
    /// </summary>
    private static void Blur(Bitmap bmp, int radius)
    {
        int w = bmp.Width, h = bmp.Height;
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadWrite, PixelFormat.Format32bppPArgb);
        try
        {
            int stride = data.Stride;
            var buf = new byte[stride * h];
            var tmp = new byte[stride * h];
            Marshal.Copy(data.Scan0, buf, 0, buf.Length);

            // Three passes of a box approximate a Gaussian; one of its width would read as a hard edge.
            int r = Math.Max(1, (int)Math.Round(radius * 0.6));
            for (int pass = 0; pass < 3; pass++)
            {
                // Each pass blurs rows from buf into tmp and then columns back into buf, so the
                // result is in buf when the loop ends.
                Box(buf, tmp, w, h, stride, r, horizontal: true);
                Box(tmp, buf, w, h, stride, r, horizontal: false);
            }

            // The whole stride is copied back, including any row padding, so the buffers match the
            // locked layout byte for byte.
            Marshal.Copy(buf, 0, data.Scan0, buf.Length);
        }
        finally { bmp.UnlockBits(data); }
    }

    private static void Box(byte[] src, byte[] dst, int w, int h, int stride, int r, bool horizontal)
    {
        // Along the direction of travel we keep a running sum, so the cost is independent of r.
        Span<int> sum = stackalloc int[4];
        // The pixel order depends on the direction; the rest of the pass does not.
        int At(int lane, int k) => horizontal ? lane * stride + k * 4 : k * stride + lane * 4;
        int len = horizontal ? w : h, lanes = horizontal ? h : w;

        for (int lane = 0; lane < lanes; lane++)
        {
            sum.Clear();
            int n = 0;
            // The first window covers samples 0 to r, clipped to the lane's length, and n counts
            // them so that edge pixels average only real samples.
            for (int k = 0; k <= Math.Min(r, len - 1); k++)
            {
                int i = At(lane, k);
                for (int c = 0; c < 4; c++) sum[c] += src[i + c];
                n++;
            }
            for (int k = 0; k < len; k++)
            {
                int o = At(lane, k);
                // Every channel is averaged the same way, which is correct for premultiplied
                // alpha. The division truncates, so values can round down by up to one per pass.
                for (int c = 0; c < 4; c++) dst[o + c] = (byte)(sum[c] / n);

                // After writing output k, the sum moves to k + 1's window. With r = 2 and length 5
                // the windows are 0–2, 0–3, 0–4, 1–4 and 2–4, gaining a sample while add is in
                // range and losing one once sub reaches 0.
                int add = k + r + 1, sub = k - r;
                if (add < len) { int i = At(lane, add); for (int c = 0; c < 4; c++) sum[c] += src[i + c]; n++; }
                if (sub >= 0) { int i = At(lane, sub); for (int c = 0; c < 4; c++) sum[c] -= src[i + c]; n--; }
            }
        }
    }
}
