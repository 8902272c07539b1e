// Stand-in (net48 legs only, Mono): the .NET 5–8 members that the sources call and that Mono's
// own assemblies lack, written from their callers. Compiled into the Core and the Shell, internal.
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit { }
}

namespace System.Text.RegularExpressions
{
    /// <summary>Marks the partial methods whose net48 bodies are in stubs/net48/Core/Regexes.cs.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None) { }
    }
}

namespace System.Text
{
    /// <summary>A Unicode scalar value: one char, or a surrogate pair.</summary>
    internal readonly struct Rune
    {
        private readonly string _text;
        internal Rune(string text) { _text = text; Value = char.ConvertToUtf32(text, 0); }
        public int Value { get; }
        public override string ToString() => _text;
    }

    internal static class RuneExtensions
    {
        public static IEnumerable<Rune> EnumerateRunes(this string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                int n = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                // A lone surrogate stands for U+FFFD, as in .NET.
                yield return char.IsSurrogate(s[i]) && n == 1 ? new Rune("\uFFFD") : new Rune(s.Substring(i, n));
                i += n - 1;
            }
        }
    }
}

namespace System
{
    internal static class Net8Extensions
    {
        extension(Encoding)
        {
            public static Encoding Latin1 => Encoding.GetEncoding(28591);
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes)
            {
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var b in bytes) sb.Append(b.ToString("X2"));
                return sb.ToString();
            }

            public static byte[] FromHexString(string hex)
            {
                if (hex.Length % 2 != 0) throw new FormatException("longueur hexadécimale impaire");
                var bytes = new byte[hex.Length / 2];
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (!Uri.IsHexDigit(hex[2 * i]) || !Uri.IsHexDigit(hex[2 * i + 1])) throw new FormatException("chiffre hexadécimal attendu");
                    bytes[i] = (byte)(Uri.FromHex(hex[2 * i]) * 16 + Uri.FromHex(hex[2 * i + 1]));
                }
                return bytes;
            }
        }

        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hash, int length)
            {
                // Only SHA256 is accepted here, and any other hash throws; .NET's Pbkdf2 also
                // takes SHA1, SHA384 and SHA512.
                if (hash != HashAlgorithmName.SHA256) throw new CryptographicException("SHA256 attendu");
                // RFC 8018 §5.2 with HMAC-SHA256.
                using var hmac = new HMACSHA256(password);
                var output = new byte[length];
                for (int block = 1, done = 0; done < length; block++)
                {
                    var u = hmac.ComputeHash([.. salt, (byte)(block >> 24), (byte)(block >> 16), (byte)(block >> 8), (byte)block]);
                    var t = (byte[])u.Clone();
                    for (int i = 1; i < iterations; i++)
                    {
                        u = hmac.ComputeHash(u);
                        for (int j = 0; j < t.Length; j++) t[j] ^= u[j];
                    }
                    int n = Math.Min(t.Length, length - done);
                    Array.Copy(t, 0, output, done, n);
                    done += n;
                }
                return output;
            }
        }

        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using var rng = RandomNumberGenerator.Create();
                rng.GetBytes(bytes);
                return bytes;
            }
        }

        extension(OperatingSystem)
        {
            public static bool IsWindows() => Environment.OSVersion.Platform == PlatformID.Win32NT;
        }

        extension(File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                // The destination is deleted before the move, in two separate calls, whereas
                // .NET's overwrite replaces it within a single move.
                if (overwrite && File.Exists(destination)) File.Delete(destination);
                File.Move(source, destination);
            }
        }

        extension(Environment)
        {
            /// <summary>Under Mono the process is mono itself: the program is the entry assembly.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        public static async Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken ct)
        {
            // Cancelling stops the whole listener here, so it accepts nothing more until it is
            // started again, whereas .NET's overload cancels only the pending accept.
            using (ct.Register(listener.Stop))
            {
                try { return await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (Exception) when (ct.IsCancellationRequested) { throw new OperationCanceledException(ct); }
            }
        }
    }
}
