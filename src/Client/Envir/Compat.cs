// Newer .NET APIs that the client calls, for net48 on Mono.
global using ServerPackets = Library.Network.ServerPackets;
using System.Diagnostics;
using System.Security.Cryptography;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Client.Tests")]

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// Lets the compiler accept [ModuleInitializer] on net48, whose framework lacks this attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = false)] public sealed class ModuleInitializerAttribute : Attribute { }
    /// <summary>
    /// Lets init accessors and records compile on net48.
    /// </summary>
    static class IsExternalInit { }
}

namespace Client.Envir
{
    static class Compat
    {
        extension(Enum) { public static T[] GetValues<T>() where T : struct, Enum => (T[])Enum.GetValues(typeof(T)); }
        /// <summary>
        /// Gives uppercase hex without separators by stripping BitConverter's dashes: bytes 0xAB,
        /// 0x01 give "AB01".
        /// </summary>
        extension(Convert) { public static string ToHexString(byte[] data) => BitConverter.ToString(data).Replace("-", ""); }
        extension(SHA256) { public static byte[] HashData(byte[] data) { using var sha = SHA256.Create(); return sha.ComputeHash(data); } }
        /// <summary>
        /// Converts timestamp ticks to seconds by dividing by Stopwatch.Frequency.
        /// </summary>
        extension(Stopwatch) { public static TimeSpan GetElapsedTime(long start) => TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency); }
        extension(Environment) { public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency; }
        extension(Array) { public static void Clear(Array array) => Array.Clear(array, 0, array.Length); }
        /// <summary>
        /// Deletes an existing target first when overwrite is set; without it, File.Move throws if
        /// the target exists.
        /// </summary>
        extension(File) { public static void Move(string from, string to, bool overwrite) { if (overwrite && File.Exists(to)) File.Delete(to); File.Move(from, to); } }
    }
}
