// Compilé pour net48 seulement : ce que .NET Framework, Polyfill et PolySharp n'ont pas.
using System.Drawing.Drawing2D;
using System.Security.Cryptography;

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

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>Split avec TrimEntries, que .NET Framework refuse.</summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = text.Split(separator);
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        extension(Path)
        {
            /// <summary>Lecteur et racine (C:\…) ou chemin réseau (\\serveur\…) ; sous Mono, un chemin en /….</summary>
            public static bool IsPathFullyQualified(string path) =>
                path.StartsWith(@"\\", StringComparison.Ordinal)
                || path.Length >= 3 && path[1] == ':' && (path[2] == '\\' || path[2] == '/')
                || Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal);
        }

        extension(ECDsa ecdsa)
        {
            /// <summary>.NET Framework vérifie déjà au format IEEE P1363 (r‖s) ; le format vient du moteur.</summary>
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format) =>
                ecdsa.VerifyData(data, signature, hash);
        }
    }
}

namespace CyviRio.App.Updates
{
    /// <summary>HashSet n'a pas IReadOnlySet sous .NET Framework : ce type le remplace par conversion.</summary>
    internal sealed class IReadOnlySet<T>(HashSet<T> set)
    {
        public bool Contains(T item) => set.Contains(item);

        public static implicit operator IReadOnlySet<T>(HashSet<T> set) => new(set);
    }
}
