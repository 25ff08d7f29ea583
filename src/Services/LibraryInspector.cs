using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A saved connection library file: its path, the model it belongs to, and an optional note.
    /// </summary>
    public sealed record LibraryLocation(string Path, string ModelName, string Note);

    /// <summary>
    /// Every place a connection can be saved, for one model.
    /// </summary>
    /// <remarks>
    /// The libraries are read in a fixed order: project, then office, then company.
    /// </remarks>
    internal sealed record LibraryScopes(
        string ModelName,
        ProjectFolders Folders,
        ConnectionStoreLocation Project,
        ConnectionStoreLocation Office,
        string Note)
    {
        /// <summary>
        /// The company connection library.
        /// </summary>
        public ConnectionStoreLocation Company { get; init; } = ConnectionStore.Company();

        /// <summary>Where each library is probed, in the order the libraries are read.</summary>
        public IReadOnlyList<ConnectionStoreLocation> InOrder =>
            new[] { Project, Office, Company }.Where(l => l != null).Select(l => l).ToList();

        /// <summary>
        /// The library for a scope: "office", "company", or the project for any other value.
        /// </summary>
        public ConnectionStoreLocation Get(string scope)
        {
            // Only the exact lowercase strings "office" and "company" pick those libraries; any
            // other value, including null, falls through to the project library without a check.
            // Office and company throw when their location is null, but the project location is
            // returned even if null.
            return scope == "office"
                ? Office ?? throw new ArgumentException("There is no office connection library on this PC: set sharing.folder (or connections.officeFolder) in config.json.")
                     : scope == "company" ? Company ?? throw new ArgumentException("There is no company connection library: this build carries no company pack with saved connections (docs/company-packs.md).")
                     : Project;
        }

        /// <summary>
        /// The notes that apply to this read, joined: this set's own note, plus the distinct notes
        /// of the libraries used.
        /// </summary>
        public string Notes(IEnumerable<ConnectionStoreLocation> used)
        {
            // This set's own note always comes first, ahead of the library notes, in the order the
            // libraries were used.
            var all = new List<string>();
            if (Note != null) { all.Add(Note); }
            // Duplicate notes are dropped so a note shared by several libraries appears once, but
            // a library note equal to this set's own note is still repeated.
            all.AddRange(used.Select(u => u.Note).Where(n => n != null).Distinct());
            // Returns null rather than an empty string when no note applies, so callers can tell
            // that nothing needs explaining.
            return all.Count == 0 ? null : string.Join(" ", all);
        }
    }

    /// <summary>A part of a saved joint.</summary>
    public sealed record LibraryMember(string Guid, int Id, string Profile);

    /// <summary>
    /// One saved joint, with its primary and secondary members.
    /// </summary>
    public sealed record LibraryJoint(LibraryMember Primary, IReadOnlyList<LibraryMember> Secondaries, bool FromSelection);
}
