// Compilé pour net48 seulement : ce que .NET Framework, Polyfill et PolySharp n'ont pas.
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace CyviRio.Engine
{
    internal static class Net48Compat
    {
        extension(Environment)
        {
            public static long TickCount64 => Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        }

        extension(int)
        {
            public static int Clamp(int value, int min, int max) => Math.Min(Math.Max(value, min), max);
        }

        extension(long)
        {
            public static long Clamp(long value, long min, long max) => Math.Min(Math.Max(value, min), max);
        }

        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }

        extension(StringSplitOptions)
        {
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }

        /// <summary>
        /// Split avec TrimEntries, que .NET Framework refuse ; trouvé avant celui de Polyfill, plus
        /// éloigné dans les espaces de noms.
        /// </summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            IEnumerable<string> parts = text.Split(separator);
            if (((int)options & 2) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }

        extension(ECDsa ecdsa)
        {
            /// <summary>.NET Framework signe et vérifie déjà au format IEEE P1363 (r‖s).</summary>
            public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format) =>
                ecdsa.VerifyData(data, signature, hash);

            /// <summary>Une clé P-256 en SubjectPublicKeyInfo : le point non compressé 04‖X‖Y termine le DER.</summary>
            public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> spki, out int bytesRead)
            {
                var point = spki.Slice(spki.Length - 65);
                if (point[0] != 4) throw new CryptographicException("Point non compressé attendu.");
                ecdsa.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = point.Slice(1, 32).ToArray(), Y = point.Slice(33, 32).ToArray() },
                });
                bytesRead = spki.Length;
            }
        }
    }
}

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }
}

namespace System.Net.Http
{
    /// <summary>HttpClientHandler sous le nom de .NET récent ; le délai de connexion reste celui du système.</summary>
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan ConnectTimeout { get; set; }
    }
}
