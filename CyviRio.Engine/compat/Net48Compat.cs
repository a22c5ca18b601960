// Compilé pour net48 seulement : ce que .NET Framework, Polyfill et PolySharp n'ont pas.
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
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
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(p => p.Trim());
            if ((options & StringSplitOptions.RemoveEmptyEntries) != 0) parts = parts.Where(p => p.Length > 0);
            return parts.ToArray();
        }

        extension(Marshal)
        {
            public static int GetLastPInvokeError() => Marshal.GetLastWin32Error();
        }

        extension(string)
        {
            /// <summary>string.Create(provider, $"...") : le texte formaté dans la culture donnée.</summary>
            public static string Create(IFormatProvider? provider, FormattableString text) => text.ToString(provider);
        }

        /// <summary>Exchange(ref IntPtr) de .NET Framework ne prend pas un entier : la forme nint.</summary>
        extension(Interlocked)
        {
            public static nint Exchange(ref nint location, nint value) => Interlocked.Exchange(ref location, (IntPtr)value);
        }

        /// <summary>Les formes de Volatile que .NET Framework n'a pas : l'écriture d'un nint, la lecture par in.</summary>
        extension(Volatile)
        {
            public static void Write(ref nint location, nint value) => Volatile.Write(ref location, (IntPtr)value);
            public static ulong Read(in ulong location) => Volatile.Read(ref Unsafe.AsRef(in location));
        }

        /// <summary>Un IntPtr comparé à un entier, comme le permet .NET récent.</summary>
        extension(IntPtr)
        {
            public static bool operator ==(IntPtr left, int right) => (long)left == right;
            public static bool operator !=(IntPtr left, int right) => (long)left != right;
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

namespace System.Runtime.InteropServices
{
    /// <summary>
    /// NativeLibrary de .NET récent, réduit à ce qu'appelle XInput : LoadLibraryExW et GetProcAddress.
    /// Hors de Windows (Mono), rien ne se charge.
    /// </summary>
    internal static class NativeLibrary
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern nint LoadLibraryExW(string name, nint file, uint flags);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, BestFitMapping = false)]
        private static extern nint GetProcAddress(nint module, string name);

        public static bool TryLoad(string libraryName, System.Reflection.Assembly assembly, DllImportSearchPath? searchPath, out nint handle)
        {
            // LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x800.
            uint flags = searchPath == DllImportSearchPath.System32 ? 0x800u : 0u;
            try { handle = LoadLibraryExW(libraryName, 0, flags); }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { handle = 0; }
            return handle != 0;
        }

        public static bool TryGetExport(nint handle, string name, out nint address)
        {
            address = handle == 0 ? 0 : GetProcAddress(handle, name);
            return address != 0;
        }
    }

    /// <summary>NativeMemory de .NET récent, sur le tas global de Windows (AllocHGlobal).</summary>
    internal static unsafe class NativeMemory
    {
        public static void* AllocZeroed(nuint byteCount)
        {
            var p = (void*)Marshal.AllocHGlobal((nint)Math.Max(byteCount, 1u));
            new Span<byte>(p, (int)byteCount).Clear();
            return p;
        }

        public static void* AllocZeroed(nuint elementCount, nuint elementSize) => AllocZeroed(checked(elementCount * elementSize));

        public static void Free(void* ptr) { if (ptr != null) Marshal.FreeHGlobal((nint)ptr); }
    }
}
