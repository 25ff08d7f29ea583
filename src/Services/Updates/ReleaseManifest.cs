using System;
using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.Updates
{
    /// <summary>
    /// One release line of the update manifest.
    /// </summary>
    public sealed record ReleaseInfo(
        string Version,
        DateTime ReleaseDate,
        string Notes);

    /// <summary>
    /// The read of the published release list.  Either the releases, or one
    /// sentence naming why they could not be read, so an offline machine gets a
    /// reason to act on, not a crash.
    /// </summary>
    public sealed record ReleaseManifestRead(
        IReadOnlyList<ReleaseInfo> Releases,
        string Problem)
    {
        /// <summary>
        /// Ok depends only on Problem being null, so Releases is not checked here.
        /// </summary>
        public bool Ok => Problem == null;

        /// <summary>
        /// The entry for this version, or `null` when the manifest does not
        /// mention it.  SemVer metadata (everything after `+`) does not tell two
        /// versions apart, so it is ignored.
        /// </summary>
        public ReleaseInfo Find(string version)
        {
            // Comparison ignores case and surrounding spaces. The first match wins if the list
            // repeats a version. Both this argument and each stored Version must be non-null, or
            // Trim throws.
            return Releases.FirstOrDefault(r => string.Equals(WithoutMetadata(r.Version), WithoutMetadata(version), StringComparison.OrdinalIgnoreCase));
        }

        private static string WithoutMetadata(string version)
        {
            string v = version.Trim();
            int plus = v.IndexOf('+');
            // Only the part after '+' is dropped; a prerelease tag after '-' is kept, so
            // 1.2.0-beta and 1.2.0 stay different.
            return plus < 0 ? v : v.Substring(0, plus);
        }
    }
}
