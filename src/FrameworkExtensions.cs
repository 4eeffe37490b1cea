/*
 * Members that the code calls as in modern .NET and that neither .NET Framework nor Polyfill
 * give as needed here: under Mono the process is the mono runtime, so ProcessPath names the
 * entry assembly, which is SeldaVio.exe, and the path rules follow the platform's separators.
 */
using System.Diagnostics;
using System.Reflection;

namespace QuavoTia.Setup;

internal static class FrameworkExtensions
{
    extension(Environment)
    {
        public static int ProcessId
        {
            get { using var process = Process.GetCurrentProcess(); return process.Id; }
        }

        public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
    }

    extension(Path)
    {
        /// <summary>
        /// Rooted with no drive- or directory-relative part: "C:\obs" and "\\server\obs" pass,
        /// "C:obs" and "\obs" fail; on Unix any path from "/" passes.
        /// </summary>
        public static bool IsPathFullyQualified(string path) => Path.DirectorySeparatorChar == '/'
            ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 2 && path[0] is '\\' or '/' && path[1] is '\\' or '/'
                || path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/';
    }
}
