// Compilé pour net48 seulement : ce que .NET Framework, Polyfill et PolySharp n'ont pas (dessin de l'overlay).
using System.Drawing.Drawing2D;

namespace System
{
    /// <summary>MathF en simple précision, pour les membres que l'overlay appelle.</summary>
    internal static class MathF
    {
        public const float PI = (float)Math.PI;

        public static float Sqrt(float x) => (float)Math.Sqrt(x);

        public static float Ceiling(float x) => (float)Math.Ceiling(x);

        public static float Round(float x) => (float)Math.Round(x);

        public static float Round(float x, MidpointRounding mode) => (float)Math.Round(x, mode);

        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    }
}

namespace CyviRio.App
{
    internal static class Net48Compat
    {
        /// <summary>FillPolygon sur un span, que seul le System.Drawing récent accepte.</summary>
        public static void FillPolygon(this Graphics g, Brush brush, ReadOnlySpan<PointF> points, FillMode mode) =>
            g.FillPolygon(brush, points.ToArray(), mode);
    }
}
