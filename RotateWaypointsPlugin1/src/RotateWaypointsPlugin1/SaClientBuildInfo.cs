/*
 * Works out a version string and a SHA-256 hex digest of the loaded assembly file, used as client
 * build identifiers, and caches both under one lock. The version is the first usable value from
 * the informational version, the file version, the built-in constant, then the assembly version.
 * Values whose numeric core is all zeros are skipped, and the chosen text is cleaned and capped at
 * 64 characters. ResetCacheForTest clears both caches so the next read recomputes them.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Reflection;
using System.Security.Cryptography;

namespace RotateWaypointsPlugin1
{
    internal static class SaClientBuildInfo
    {
        internal const string BuiltInProductVersion = "1.3-ShiftDMS+SyncHot+StickyCache";

        /// <summary>
        /// Guards both cache fields, so concurrent first reads compute each value once and later
        /// reads see the stored result.
        /// </summary>
        private static readonly object Sync = new object();
        private static string _cachedProductVersion;
        /// <summary>
        /// Only a successfully computed digest is stored here; a missing or unreadable file returns
        /// "" uncached, so the hash is retried on every later read.
        /// </summary>
        private static string _cachedDllSha256;

        public static string ProductName => "RotateWaypointsPlugin1";

        /// <summary>兼容旧调用点；不要再维护双份版本号。</summary>
        public static string ReleaseId => ProductVersion;

        public static string ProductVersion => GetProductVersion();

        public static string AppVersion => "MissionPlanner";

        public static string ClientPlatform => "windows";

        public static string DllSha256 => GetDllSha256();

        public static string AssemblyVersion
        {
            get
            {
                try
                {
                    var v = typeof(SaClientBuildInfo).Assembly.GetName().Version;
                    // Version is reported as "unknown" rather than null, so callers can always put
                    // it into text.
                    return v == null ? "unknown" : v.ToString();
                }
                catch
                {
                    return "unknown";
                }
            }
        }

        public static string DllPath
        {
            get
            {
                // An empty result means there is no file path; the file version and hash readers
                // both treat it as "no file" and fall back.
                try { return typeof(SaClientBuildInfo).Assembly.Location ?? ""; }
                catch { return ""; }
            }
        }

        public static string GetProductVersion()
        {
            lock (Sync)
            {
                // SafeShort never returns a blank value ("unknown" at worst), so after the first
                // call this cached value is always reused.
                if (!string.IsNullOrWhiteSpace(_cachedProductVersion)) return _cachedProductVersion;
                // Example: an informational version "0.0.0+abc" normalizes to null, so the file
                // version is tried next. If every source is blank, the literal "unknown" is
                // chosen.
                _cachedProductVersion = SafeShort(FirstNonEmpty(
                    NormalizeAssemblyVersion(ReadAssemblyInformationalVersion()),
                    NormalizeAssemblyVersion(ReadAssemblyFileVersion()),
                    BuiltInProductVersion,
                    NormalizeAssemblyVersion(ReadAssemblyVersion()),
                    "unknown"), 64);
                return _cachedProductVersion;
            }
        }

        /// <summary>
        /// Clears both caches so the next GetProductVersion or DllSha256 read recomputes from the
        /// assembly.
        /// </summary>
        public static void ResetCacheForTest()
        {
            lock (Sync)
            {
                _cachedProductVersion = null;
                _cachedDllSha256 = null;
            }
        }

        private static string GetDllSha256()
        {
            lock (Sync)
            {
                if (!string.IsNullOrWhiteSpace(_cachedDllSha256)) return _cachedDllSha256;
                try
                {
                    var p = DllPath;
                    if (string.IsNullOrWhiteSpace(p) || !System.IO.File.Exists(p)) return "";
                    using (var fs = System.IO.File.OpenRead(p))
                    using (var sha = SHA256.Create())
                    {
                        var hash = sha.ComputeHash(fs);
                        var sb = new StringBuilder(hash.Length * 2);
                        // Each byte becomes two lowercase hex digits, giving 64 characters for the
                        // 32-byte SHA-256 result.
                        for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                        _cachedDllSha256 = sb.ToString();
                        return _cachedDllSha256;
                    }
                }
                catch
                {
                    return "";
                }
            }
        }

        private static string ReadAssemblyVersion()
        {
            try
            {
                var v = typeof(SaClientBuildInfo).Assembly.GetName().Version;
                return v == null ? null : v.ToString();
            }
            catch { return null; }
        }

        private static string ReadAssemblyInformationalVersion()
        {
            try
            {
                var attr = Attribute.GetCustomAttribute(typeof(SaClientBuildInfo).Assembly, typeof(AssemblyInformationalVersionAttribute)) as AssemblyInformationalVersionAttribute;
                return attr == null ? null : attr.InformationalVersion;
            }
            catch { return null; }
        }

        private static string ReadAssemblyFileVersion()
        {
            try
            {
                var p = DllPath;
                if (string.IsNullOrWhiteSpace(p) || !System.IO.File.Exists(p)) return null;
                var info = FileVersionInfo.GetVersionInfo(p);
                // A null FileVersion is passed on as null, so FirstNonEmpty moves to the next
                // candidate.
                return info == null ? null : info.FileVersion;
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the trimmed input unchanged, suffixes included, unless its numeric core parses
        /// as all zeros. Example: "1.2.0-beta+sha" strips to "1.2.0", Major is 1, so the whole
        /// string is kept. "0.0" parses with Build -1, which passes the &lt;= 0 checks, so it
        /// returns null.
        /// </summary>
        private static string NormalizeAssemblyVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            string v = value.Trim();
            string bare = v;
            // Build metadata after '+' is cut first, then a prerelease tag after '-', leaving only
            // the dotted number for Version.TryParse.
            int plus = bare.IndexOf('+');
            if (plus >= 0) bare = bare.Substring(0, plus);
            int dash = bare.IndexOf('-');
            if (dash >= 0) bare = bare.Substring(0, dash);
            Version parsed;
            if (Version.TryParse(bare, out parsed) && parsed.Major == 0 && parsed.Minor == 0 && parsed.Build <= 0 && parsed.Revision <= 0)
                return null;
            return v;
        }

        /// <summary>
        /// Returns the first non-blank value, trimmed, or null when there is none.
        /// </summary>
        private static string FirstNonEmpty(params string[] values)
        {
            if (values == null) return null;
            for (int i = 0; i < values.Length; i++)
            {
                if (!string.IsNullOrWhiteSpace(values[i])) return values[i].Trim();
            }
            return null;
        }

        private static string SafeShort(string s, int max)
        {
            if (string.IsNullOrWhiteSpace(s)) return "unknown";
            // Turns line breaks and tabs into spaces. The loop then repeats because one Replace
            // pass turns four spaces into two, not one. The result is cut to max characters.
            string v = s.Trim().Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            while (v.Contains("  ")) v = v.Replace("  ", " ");
            if (v.Length > max) v = v.Substring(0, max);
            return v;
        }
    }
}
