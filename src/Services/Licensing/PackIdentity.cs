using System;
using TeklaMcpServer.Config;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>
    /// Which connection-plugin pack this server was installed with, read from the pack's own file.
    /// The pack, not the licence, names the plugins, so the plugins the licence already keeps can
    /// only be dropped when the running server is really serving that pack; when it is not, every
    /// plugin stays (a plugin missing from the catalogue is a base-rule fallback rather than a
    /// wrong connection). <c>pack.json</c> is what <c>Install-Pack.ps1</c> writes (and
    /// <c>Export-CompanyPack.ps1 -URL</c> too), and a server installed by hand rather than by a
    /// pack has none, so the installed plugins and the server then come from the original kit and
    /// nothing is pruned.
    /// </summary>
    public sealed record PackIdentity
    {
        /// <summary>
        /// Guards the three cached fields below together, so a stamp and the pack read under it are
        /// always seen as a pair.
        /// </summary>
        private static readonly object Sync = new object();
        /// <summary>
        /// Starts at MinValue so the first call always reaches the file.
        /// </summary>
        private static DateTime _checkedUtc = DateTime.MinValue;
        /// <summary>
        /// The default stamp has a null path, so it never equals a real one and the first check
        /// always reads.
        /// </summary>
        private static FileStamp _stamp;

        private static PackIdentity _pack;

        /// <param name="File">The <c>pack.json</c> the identity was read from.</param>
        /// <param name="Company">The pack's <c>company</c> (its identifier, lower case).</param>
        /// <param name="Revision">The pack's <c>revision</c>.</param>
        /// <param name="Problem">
        /// Why the file could not be read; normally none. A pack that exists but does not read is
        /// still returned by <see cref="Read"/>, with no <c>Company</c> and this set.
        /// </param>
        public PackIdentity(string File, string Company, int? Revision, string Problem)
        {
            this.File = File;
            this.Company = Company;
            this.Revision = Revision;
            this.Problem = Problem;
        }

        /// <summary>The <c>pack.json</c> its identity is read from.</summary>
        public string File { get; init; }

        /// <summary>The pack's <c>company</c> (its identifier, lower case), or null when <see cref="Problem"/>.</summary>
        public string Company { get; init; }

        /// <summary>The pack's <c>revision</c>, or null when <see cref="Problem"/>.</summary>
        public int? Revision { get; init; }

        /// <summary>
        /// Why the file could not be read, or null when <see cref="Company"/> and
        /// <see cref="Revision"/> hold what it records.
        /// </summary>
        public string Problem { get; init; }

        /// <summary>The <c>pack.json</c> beside this server, or where one would be beside it.</summary>
        public static string PackFile
        {
            get { return System.IO.Path.Combine(ServerPaths.InstallFolder, "customer", "pack.json"); }
        }

        /// <summary>
        /// The pack this server was installed with, or null for an ordinary pack-less install. The
        /// file is read again when it changes (a pack can be installed or removed on a server that
        /// stays up), and at most once a second in between, since the plugin scan asks this once
        /// per tool.
        /// </summary>
        public static PackIdentity Current
        {
            get
            {
                lock (Sync)
                {
                    DateTime now = DateTime.UtcNow;
                    // Within a second of the last check the cached answer is returned without
                    // touching the disk, even if the file changed meanwhile; the change is seen on
                    // the first call after the second has passed.
                    if (now - _checkedUtc < TimeSpan.FromSeconds(1))
                        return _pack;
                    // The check time moves forward before the file is looked at, so a file whose
                    // stamp cannot be read is still not tried again for another second.
                    _checkedUtc = now;

                    string path = PackFile;
                    FileStamp stamp = FileStamp.Of(path);
                    // Only a change in presence, last write time or length causes a re-read; a
                    // rewrite that keeps both the time and the length is not noticed.
                    if (!stamp.Equals(_stamp))
                    {
                        _stamp = stamp;
                        // A stamp that now reads as missing clears the cached pack, so removing
                        // pack.json on a running server reads as a pack-less install; a present
                        // file that fails to read still gives a PackIdentity with Problem set.
                        _pack = stamp.Exists ? Read(path) : null;
                    }
                    return _pack;
                }
            }
        }

        /// <summary>
        /// Reads <paramref name="file"/> as a pack's identity.
        /// <para>
        /// <paramref name="file"/> is named by the caller, so it is not necessarily the pack in
        /// <see cref="PackFile"/>: <c>Install-Pack.ps1 -PackFile</c> reads a pack that has no
        /// <c>pack.json</c> of its own, and installing the one this server is already running reads
        /// the installed copy, which differs. Naming it is what lets the caller say which pack was
        /// not readable rather than a pack that is not there.
        /// </para>
        /// </summary>
        public static PackIdentity Read(string file)
        {
            try
            {
                var info = CompanyPack.ParseStrict(System.IO.File.ReadAllText(file));
                // The company is lower-cased here, so two packs differing only in case name the
                // same company.
                return new PackIdentity(file, info.Company.ToLowerInvariant(), info.Revision, null);
            }
            catch (Exception e)
            {
                // A pack that exists but does not read says what is wrong, rather than reading as
                // "not installed".
                return new PackIdentity(file, null, null, e.Message);
            }
        }

        /// <summary>
        /// Matches the constructor's order, so a PackIdentity can be unpacked as (file, company,
        /// revision, problem).
        /// </summary>
        public void Deconstruct(out string File, out string Company, out int? Revision, out string Problem)
        {
            File = this.File;
            Company = this.Company;
            Revision = this.Revision;
            Problem = this.Problem;
        }
    }

    /// <summary>A file's presence, last write time and length, to tell when it changed.</summary>
    internal readonly record struct FileStamp(string Path, bool Exists, DateTime LastWriteUtc, long Length)
    {
        public static FileStamp Of(string path)
        {
            try
            {
                var info = new System.IO.FileInfo(path);
                return info.Exists
                    ? new FileStamp(path, true, info.LastWriteTimeUtc, info.Length)
                    : new FileStamp(path, false, default(DateTime), 0L);
            }
            catch (Exception)
            {
                // A path that cannot be examined counts as absent, so a transient error reads as
                // "no pack" until the stamp changes again.
                return new FileStamp(path, false, default(DateTime), 0L);
            }
        }
    }
}
