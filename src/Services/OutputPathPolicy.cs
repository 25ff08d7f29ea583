using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TeklaMcpServer.Services
{
    // A UNC output path hands the Windows user's credentials to whatever \\host\share it names the moment
    // an export tries to create the folder, so such paths are refused unless configured. Local absolute
    // paths are deliberately still allowed: pointing an export anywhere on the PC is the point of it.
    internal static class OutputPathPolicy
    {
        /// <summary>
        /// Read by the caller of Configure; this class only uses the name in its error message.
        /// </summary>
        public const string AllowedSharesEnvironmentVariable = "TEKLA_MCP_OUTPUT_ALLOWED_SHARES";
        public const string AllowAnyUncEnvironmentVariable = "TEKLA_MCP_OUTPUT_ALLOW_ANY_UNC";

        private static readonly object Gate = new object();
        /// <summary>
        /// Replaced as a whole under Gate and never mutated, so a reader holding the old list after
        /// releasing the lock still sees a consistent set.
        /// </summary>
        private static IReadOnlyList<string> _allowedShares = Array.Empty<string>();
        private static bool _allowAnyUnc;

        /// <summary>
        /// Applies output-path configuration. Returns the entries that were dropped because they did not look
        /// like a server-prefix, so the caller can log them.
        /// </summary>
        public static IReadOnlyList<string> Configure(IEnumerable<string>? allowedShares, bool allowAnyUnc)
        {
            var prefixes = new List<string>();
            var dropped = new List<string>();
            foreach (var entry in allowedShares ?? Array.Empty<string>())
            {
                var prefix = NormalizePrefix(entry);
                if (prefix == null)
                {
                    // A blank entry is dropped silently: a stray comma or an unset environment variable is
                    // not worth a warning on every start.
                    if (!string.IsNullOrWhiteSpace(entry))
                        dropped.Add(entry);
                    continue;
                }
                // Duplicates are dropped ignoring case, matching the case-insensitive comparison
                // in IsAllowed.
                if (!prefixes.Contains(prefix, StringComparer.OrdinalIgnoreCase))
                    prefixes.Add(prefix);
            }

            // Both fields change under one lock so a reader never pairs the new share list with
            // the old allow-any flag.
            lock (Gate)
            {
                _allowedShares = prefixes;
                _allowAnyUnc = allowAnyUnc;
            }
            return dropped;
        }

        public static (string Prefixes, bool AllowAnyUnc) Snapshot()
        {
            lock (Gate)
                return (string.Join(";", _allowedShares), _allowAnyUnc);
        }

        /// <summary>
        /// Whether a UNC path's literal text, interpolated parts included, is permitted by configuration.
        /// An interpolated literal must end at a separator; any ".." segment is refused.
        /// </summary>
        public static bool IsUncLiteralAllowed(string text, bool partOfInterpolation)
        {
            var normalised = text.Trim();

            // "\\?\C:\..." (extended-length) and "\\.\device" forms begin like a UNC path but are not one,
            // and a path consisting of only separators names no host at all.
            if (!IsUnc(normalised)) return false;
            if (normalised.Length < 3) return false;
            // Length is at least 3 here, so index 2 exists.
            if (normalised[2] == '?' || normalised[2] == '.') return false;

            // Before an interpolation gap the text must end at a separator, so the computed value starts a
            // new path component.
            if (partOfInterpolation && normalised[normalised.Length - 1] is not ('\\' or '/')) return false;

            // Both separator kinds are folded before splitting, so "\\host\share/../x" is caught
            // as well as the backslash form.
            if (normalised.Replace('/', '\\').Split('\\').Any(segment => segment == "..")) return false;

            IReadOnlyList<string> shares;
            bool allowAnyUnc;
            lock (Gate)
            {
                shares = _allowedShares;
                allowAnyUnc = _allowAnyUnc;
            }

            return IsAllowed(normalised, shares, allowAnyUnc);
        }

        // Deliberately does not go through Path.IsPathRooted: that accepts a single backslash ("\foo"),
        // which is a drive-relative root, not a UNC path. The two prefixes here are meant literally.
        public static bool IsUnc(string path)
        {
            return path.Length >= 2
                   && (path[0] == '\\' || path[0] == '/')
                   && (path[1] == '\\' || path[1] == '/');
        }

        public static void RequireUncAllowed(string fullPath, string paramName)
        {
            IReadOnlyList<string> prefixes;
            bool allowAnyUnc;
            lock (Gate)
            {
                prefixes = _allowedShares;
                allowAnyUnc = _allowAnyUnc;
            }

            // Unlike IsUncLiteralAllowed, the extended-length and device forms are not singled out
            // here; the caller is expected to pass an already normalised full path.
            if (IsAllowed(fullPath, prefixes, allowAnyUnc))
                return;

            // Checked after the configured list, and it reads the sharing settings on every call,
            // so a change to that folder takes effect without a restart.
            if (IsUnderSharingFolder(fullPath))
                return;

            var share = ShareRoot(fullPath);
            throw new ArgumentException(
                $"{paramName} '{fullPath}' is a network (UNC) path, which this server refuses by default: " +
                "connecting to a share sends the Windows user's credentials to that host and writes model data there. " +
                "Use a local path, or have the user allow the share in config.json: " +
                $"\"output\": {{ \"allowedShares\": [ \"{share.Replace("\\", "\\\\")}\" ] }} " +
                $"(or the {AllowedSharesEnvironmentVariable} environment variable, ';'-separated), then restart the server. " +
                "Mapped drive letters are not inspected.",
                paramName);
        }

        /// <summary>
        /// <paramref name="fullPath"/> must already be normalised. An allowed prefix also covers paths below
        /// it; a mere string prefix never counts (that would let "\\host\share" cover "\\host\share-clone").
        /// </summary>
        internal static bool IsAllowed(string fullPath, IReadOnlyList<string> allowedPrefixes, bool allowAnyUnc)
        {
            // Anything that is not UNC is allowed here; only network paths are restricted by this
            // policy.
            if (!IsUnc(fullPath))
                return true;
            if (allowAnyUnc)
                return true;

            // Trailing separators are trimmed so "\\host\share\" matches a prefix "\\host\share"
            // through the equal-length branch.
            var path = Canonical(fullPath);
            foreach (var prefix in allowedPrefixes)
            {
                if (path.Length < prefix.Length) continue;
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
                // The boundary check makes "\\host\share" cover "\\host\share\out" but not
                // "\\host\share2".
                if (path.Length == prefix.Length || path[prefix.Length] == '\\')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// A UNC path is also acceptable when it lies under the configured sharing folder.
        /// </summary>
        internal static bool IsUnderSharingFolder(string fullPath)
        {
            string? folder;
            // Any failure reading the settings means no extra share is allowed, rather than the
            // request failing for another reason.
            try { folder = Sharing.SharingSettings.Current.Folder; }
            catch (Exception) { return false; }

            var prefix = folder == null ? null : NormalizePrefix(folder);
            if (prefix == null || !IsUnc(fullPath))
                return false;

            return IsAllowed(fullPath, new[] { prefix }, allowAnyUnc: false);
        }

        // Host and share only, normalised, so the error names exactly the entry to add rather than the
        // whole directory path.
        private static string ShareRoot(string uncPath)
        {
            var s = Canonical(uncPath);
            var parts = s.Substring(2).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            // With fewer than two components the whole canonical path is returned, so the message
            // still names something.
            return parts.Length < 2 ? s : "\\\\" + parts[0] + "\\" + parts[1];
        }

        /// <summary>
        /// Only trailing separators are trimmed; repeated separators inside the path are kept, so
        /// "\\host\\share" never matches a prefix built by NormalizePrefix.
        /// </summary>
        private static string Canonical(string path) => path.Replace('/', '\\').TrimEnd('\\');

        // A prefix needs at least a host and a share; "." and ".." segments and invalid file name
        // characters are refused.
        private static string? NormalizePrefix(string? entry)
        {
            if (string.IsNullOrWhiteSpace(entry)) return null;
            var text = entry!.Trim();
            if (!IsUnc(text)) return null;
            // The "is" pattern binds to both chars, so this refuses a third character of '?' or
            // '.', the same forms IsUncLiteralAllowed refuses.
            if (text.Length > 2 && text[2] is '?' or '.') return null;

            var parts = text.Replace('/', '\\').Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts.Any(s => s == "." || s == ".." || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return null;

            // Empty segments are removed, so "//host//share/" and "\\host\share" normalise to the
            // same prefix.
            return "\\\\" + string.Join("\\", parts);
        }
    }
}
