using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    // The operations on the office catalog that more than one
    // server tool uses and tools of their own. Returning a message instead of throwing
    // keeps a record request from failing the run that asked for it.
    //
    // A record into the office folder names the recording person and, when the
    // settings ask for it, leaves the entry to wait for someone else's approval.
    public static class OfficeCatalogService
    {
        public static OfficeCatalogLocation Office(OfficeCatalogSettings settings) => new OfficeCatalogLocation("office", settings.Folder);

        public static OfficeCatalogLocation User(OfficeCatalogSettings settings) => new OfficeCatalogLocation("user", settings.UserFolder);

        // Where the office catalog is READ from: the configured folder when it is
        // online, the server's own mirror of the shared folder otherwise (marked
        // Offline, with its note and the live folder it stands in for). Recording
        // keeps writing the configured folder itself.
        public static OfficeCatalogLocation OfficeForRead(OfficeCatalogSettings settings)
        {
            // The read root is the live folder when it is reachable, otherwise the mirror together
            // with the note that explains it.
            var read = SharedMirror.ReadRoot(settings.Folder);
            if (!read.Offline)
            {
                return Office(settings);
            }

            // LiveFolder keeps the configured path, so a caller can still name the folder the
            // offline copy stands in for.
            return new OfficeCatalogLocation("office", read.Folder) { Offline = true, OfflineNote = read.OfflineNote, LiveFolder = settings.Folder };
        }

        // null when the build carries no company pack with a catalog. Locations()
        // drops null; an explicit scope="company" request names the fix instead.
        public static OfficeCatalogLocation Company()
        {
            var folder = CompanyPack.OfficeCatalogFolder;

            return folder == null ? null : new OfficeCatalogLocation("company", folder);
        }

        // user, then office, then company: the first copy of a name is the one used
        public static List<OfficeCatalogLocation> Locations(OfficeCatalogSettings settings)
        {
            var locations = new List<OfficeCatalogLocation>
            {
                User(settings),
                OfficeForRead(settings)
            };

            var company = Company();

            if (company != null)
            {
                locations.Add(company);
            }

            return locations;
        }

        // The location of one scope; any other scope than office or company is the
        // user's. Throws for a company scope with no company pack, so a missing
        // pack is reported rather than listed as an empty catalog.
        public static OfficeCatalogLocation Location(OfficeCatalogSettings settings, string scope)
        {
            switch (scope)
            {
                case "office":
                    return OfficeForRead(settings);

                case "company":
                    return Company() ?? throw new ArgumentException("There is no company catalog: this build carries no company pack with office catalog entries (docs/company-packs.md).");

                default:
                    return User(settings);
            }
        }

        // Where recording sends an entry: its scope, and for the company catalog
        // the pack folder whether or not the catalog exists yet (a pack can bring
        // one).
        public static OfficeCatalogLocation WriteLocation(OfficeCatalogSettings settings, string scope)
        {
            switch (scope)
            {
                case "office":
                    return Office(settings);

                case "company":
                    // The pack folder is returned even without a catalog, so a record can create
                    // the first entry there.
                    return Company() ?? new OfficeCatalogLocation("company", CompanyPack.Folder);

                default:
                    return User(settings);
            }
        }

        // The note the monitor shows where the office catalog cannot be read, or
        // null when it is readable.
        public static string OfflineNote(OfficeCatalogSettings settings)
        {
            return OfficeForRead(settings).OfflineNote;
        }

        // Every entry of every readable catalog (user, office, company), or of one
        // scope, optionally of one kind; entries are approved automatically where
        // the settings ask for no approval.
        public static List<OfficeCatalogEntry> All(OfficeCatalogSettings settings, string scope = null, string kind = null)
        {
            // With no scope every readable catalog is listed; with scope "company" and no company
            // pack, Location throws instead of returning an empty list.
            var locations = scope == null ? Locations(settings) : new List<OfficeCatalogLocation> { Location(settings, scope) };
            var entries = locations.SelectMany(l => OfficeCatalogStore.List(l, kind)).ToList();

            // Runs on every entry before it is returned, so callers see the approved state when
            // the settings ask for no approval.
            OfficeCatalogApprovals.AutoApproveIfOn(entries, settings.RequireApproval);

            return entries;
        }

        public static OfficeCatalogRowDto Row(OfficeCatalogEntry entry, OfficeCatalogSettings settings)
        {
            // The owner is looked up even for an unreadable entry; only the fields read from the
            // file go null.
            var owner = OfficeCatalogStore.OwnerOf(entry);
            var state = OfficeCatalogApprovals.State(entry, settings.RequireApproval);
            var readable = entry.File != null;

            return new OfficeCatalogRowDto
            {
                Kind = entry.Kind,
                Name = entry.Name,
                Scope = entry.Scope,
                Revision = entry.File?.Revision,
                Approval = OfficeCatalogApprovals.Describe(entry, settings.RequireApproval),

                // Who recorded the entry and who holds it.
                Author = entry.File?.Author,
                Owner = owner.Owner,
                OwnerName = owner.OwnerName,
                AuthorCheck = entry.File == null ? null : AuthorCheck.Word(OfficeCatalogApprovals.CheckOf(entry)),
                State = StateWord(entry, state),

                UpdatedUtc = entry.File?.UpdatedUtc,
                Summary = readable ? Summary(entry.Kind, entry.File.Properties, entry.File.Files) : null,
                Error = entry.LoadError
            };
        }

        // The state of a monitor row: a file nothing can read, an entry still
        // waiting for a decision (new, or changed since it was approved), a copy
        // read from the mirror, or a usable entry.
        public static string StateWord(OfficeCatalogEntry entry, OfficeCatalogApprovalState state)
        {
            // An unreadable file is reported first, ahead of any approval state.
            if (entry.File == null)
            {
                return "unreadable";
            }

            if (state == OfficeCatalogApprovalState.Pending || state == OfficeCatalogApprovalState.Changed)
            {
                return "waiting for approval";
            }

            // Usable, but read from the local mirror because the shared
            // folder is down.
            return entry.Location.Offline ? "offline copy" : "usable";
        }

        // A short human summary for the list.
        public static string Summary(string kind, OfficeCatalogProperties p, IReadOnlyList<string> files)
        {
            switch (kind)
            {
                case OfficeCatalogKinds.Materials:
                    // Densities print "-" when unset; the modulus shows only when it is set and
                    // above zero, and aliases only when there is at least one.
                    return p.Type + ", density " + Number(p.ProfileDensity) + " / " + Number(p.PlateDensity)
                        + (p.Modulus is > 0 ? ", E " + Number(p.Modulus) : string.Empty)
                        + (p.Aliases is { Count: > 0 } ? ", aliases " + string.Join(" ", p.Aliases) : string.Empty);

                case OfficeCatalogKinds.Shapes:
                    if (p.Solid is { } solid)
                    {
                        // Anything that is neither box nor cylinder is described as an extrusion;
                        // an outline that is null counts as 0 corners.
                        var description = solid.Type == "box"
                            ? $"box {Number(solid.X)} x {Number(solid.Y)} x {Number(solid.Z)}"
                            : solid.Type == "cylinder"
                                ? $"cylinder D{Number(solid.Diameter)} x {Number(solid.Length)}"
                                : $"extrusion of {solid.Outline?.Count ?? 0} corners, {Number(solid.Depth)} deep";

                        return description;
                    }

                    return "geometry file " + string.Join(", ", files ?? Array.Empty<string>());

                case OfficeCatalogKinds.Profiles:
                    return p.From == null
                        ? "profile file " + string.Join(", ", files ?? Array.Empty<string>())
                        : "copy of " + p.From + (p.Values is { Count: > 0 } values ? " with " + string.Join(", ", values.Select(x => x.Key + " " + Number((double?)x.Value))) : string.Empty);

                default:

                    // a bolt standard generated from a geometry, a bolt standard file, or a bolt standard copy
                    if (p.From == null && p.Geometry != null)
                    {
                        return BoltStandardGenerator.Describe(p);
                    }

                    return p.From == null
                        ? "bolt standard file " + string.Join(", ", files ?? Array.Empty<string>())
                        : "copy of " + p.From + (p.Sizes is { Count: > 0 } sizes ? ", sizes " + string.Join(" ", sizes.Select(x => Number((double?)x))) : string.Empty)
                            + (p.Grade != null ? ", grade " + p.Grade : string.Empty)
                            + (p.Geometry != null ? ", checked against " + p.Geometry : string.Empty);
            }
        }

        // The entries a run may use, deconflicted: a personal entry hides an office
        // one of the same name. skipped names each one left out and why.
        public static List<OfficeCatalogEntry> Usable(OfficeCatalogSettings settings, string kind, string name, out List<(OfficeCatalogEntry Entry, string Reason)> skipped)
        {
            // Each scope's folder is checked before any catalog is read, so a problem with the
            // configuration surfaces ahead of the scan.
            foreach (var each in OfficeCatalogSettings.Scopes)
            {
                settings.CheckedFolder(each);
            }

            skipped = new List<(OfficeCatalogEntry, string)>();

            var usable = new List<OfficeCatalogEntry>();
            var takenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // All lists user entries first, then office, then company, so the first entry of a
            // kind and name to pass the checks below is the one kept; names compare
            // case-insensitively, so "S355" and "s355" are the same entry.
            foreach (var entry in All(settings, kind: kind).Where(e => name == null || string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                // The kind is part of the key, so a material and a profile may share a name
                // without hiding each other.
                var key = entry.Kind + "|" + entry.Name;

                if (entry.File == null)
                {
                    skipped.Add((entry, "cannot be read: " + entry.LoadError));
                    continue;
                }

                // Only an entry that was taken hides later ones; an unreadable or waiting personal
                // entry does not hide the office entry of the same name.
                if (takenNames.Contains(key))
                {
                    skipped.Add((entry, "a personal entry of the same name is used instead"));
                    continue;
                }

                var state = OfficeCatalogApprovals.State(entry, settings.RequireApproval);

                // Changed means the entry was approved but its file has moved on since; it waits
                // just as a new entry does.
                var waiting = state == OfficeCatalogApprovalState.Pending || state == OfficeCatalogApprovalState.Changed;

                if (waiting)
                {
                    skipped.Add((entry, state == OfficeCatalogApprovalState.Pending
                        ? "not approved: approve it in the monitor (tab Office catalog)"
                        : "changed since it was approved: approve this revision in the monitor (tab Office catalog)"));
                    continue;
                }

                // Added only after the approval check, so a waiting entry never claims the name.
                takenNames.Add(key);
                usable.Add(entry);
            }

            return usable;
        }

        // Bolt standards come from the Tekla environment, so the office catalog's
        // bolt standard entries are set aside. The kind stays in the contract, so
        // an entry a library already holds gets the plain answer instead of an
        // unknown-kind error. The entries set aside come back separately, so a
        // caller can say once how many were there and why.
        public static List<OfficeCatalogEntry> WithoutBoltStandards(IEnumerable<OfficeCatalogEntry> entries, out List<OfficeCatalogEntry> ignored)
        {
            // Materialised once, so the source sequence is enumerated a single time for both
            // lists.
            var usable = entries.ToList();

            ignored = usable.Where(e => e.Kind == OfficeCatalogKinds.BoltStandards).ToList();

            return usable.Where(e => e.Kind != OfficeCatalogKinds.BoltStandards).ToList();
        }

        /// <summary>
        /// The count covers every ignored entry, but only the first eight names are listed.
        /// </summary>
        public static string IgnoredBoltsNote(IReadOnlyList<OfficeCatalogEntry> ignored)
            => $"{ignored.Count} bolt standard entr(ies) of the office catalog ({string.Join(", ", ignored.Take(8).Select(e => e.Name))}) were " +
                "ignored: bolt standards come from the Tekla environment and MibeTia does not create or import them. A bolt standard " +
                "the model lacks is not part of this environment.";

        // Records a Tekla-readable entry into the office catalog (obdedor_office_catalog action=record).
        public static string Record(OfficeCatalogSettings settings, string scope, string kind, string name, OfficeCatalogProperties properties, string nativeFile, string recordedBy)
        {
            try
            {
                var problem = OfficeCatalogNames.Problem(name, kind);

                if (problem != null)
                {
                    return "Not recorded in the office catalog: " + problem + ".";
                }

                // Writing goes to the configured folder, never to the offline mirror OfficeForRead
                // may return.
                var folder = WriteLocation(settings, scope);

                // Both checks ahead of the (possibly remote) catalog scan, and the
                // writability one before the scope's folder is created.
                settings.CheckedFolder(scope);
                OfficeCatalogStore.RequireWritable(folder);

                // Only the target folder is searched, so the same name in another scope does not
                // block recording here.
                var existing = OfficeCatalogStore.Find(new[] { folder }, kind, name);

                if (existing != null)
                {
                    // The catalog already holds this name: recording twice leaves
                    // the entry as it is.
                    return $"The {scope} catalog already has {OfficeCatalogKinds.Singular(kind)} {name} (revision {existing.File?.Revision ?? 0}); it was left as it is.";
                }

                var file = OfficeCatalogStore.NativeFor(kind, name, properties, nativeFile);
                var recorded = OfficeCatalogStore.Create(folder, kind, name, properties, null, file, recordedBy);

                return $"Recorded {OfficeCatalogKinds.Singular(kind)} {name} in the {scope} catalog ({recorded.Folder})" +
                    (settings.WaitsForPerson(scope) ? "; it is added to other models once the user approves it in the monitor (tab Office catalog)." : ".");
            }
            catch (Exception ex)
            {
                // Any failure becomes the returned message, so a record request never fails the
                // run that asked for it.
                return "Not recorded in the office catalog: " + ex.Message;
            }
        }

        // The usable entries a run's materials, profiles and shapes resolve through.
        // Bolt standard entries are left out: they come from the Tekla environment.
        public static List<OfficeCatalogEntry> ForNames(
            OfficeCatalogSettings settings,
            IEnumerable<string> materials,
            IEnumerable<string> profiles,
            IEnumerable<string> bolts,
            IEnumerable<string> shapes)
        {
            var wanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var (kind, names) in new[] { (OfficeCatalogKinds.Materials, materials), (OfficeCatalogKinds.Profiles, profiles),
                (OfficeCatalogKinds.BoltStandards, bolts), (OfficeCatalogKinds.Shapes, shapes) })
            {
                foreach (var name in names)
                {
                    // Keys are built as kind|name, matching the comparison below and the keys
                    // Usable uses; bolt names are collected but never matched, since bolt standard
                    // entries are dropped below.
                    wanted.Add(kind + "|" + name);
                }
            }

            // An empty request returns at once and skips the scan of every catalog.
            if (wanted.Count == 0)
            {
                return new List<OfficeCatalogEntry>();
            }

            // Deconflicted and approval-checked first, then narrowed to the names the run asked
            // for.
            return Usable(settings, null, null, out _).Where(e => e.Kind != OfficeCatalogKinds.BoltStandards && wanted.Contains(e.Kind + "|" + e.Name)).ToList();
        }

        // Exports what the library holds to a folder (action=export): one folder
        // per kind with copies of the Tekla-readable files, entries.json with every
        // entry's properties and source note, and a README that says how to put the
        // firm catalog together.
        public static int Export(OfficeCatalogSettings settings, string folder, List<string> notes)
        {
            var usable = Usable(settings, null, null, out var skipped);

            Directory.CreateDirectory(folder);

            var files = 0;
            var withoutFile = new List<string>();

            foreach (var entry in usable)
            {
                // Entries without native files are still written to entries.json below; they are
                // listed in the README instead of copied.
                var natives = entry.NativeFiles();

                if (natives.Count == 0)
                {
                    withoutFile.Add(OfficeCatalogKinds.Singular(entry.Kind) + " " + entry.Name + ": " + Summary(entry.Kind, entry.File.Properties, null));
                    continue;
                }

                var kindFolder = Path.Combine(folder, entry.Kind);

                Directory.CreateDirectory(kindFolder);

                foreach (var native in natives)
                {
                    // Shape files are renamed to the entry's name plus the original extension,
                    // e.g. a shape "BasePlate" from "x17.xml" becomes "BasePlate.xml"; other kinds
                    // keep their file name.
                    var target = entry.Kind == OfficeCatalogKinds.Shapes ? entry.Name + Path.GetExtension(native) : Path.GetFileName(native);

                    // Overwrite lets a second export into the same folder replace the earlier
                    // copies; files counts copies, not entries.
                    File.Copy(native, Path.Combine(kindFolder, target), overwrite: true);
                    files++;
                }
            }

            // Every usable entry has a loaded File, because Usable skips entries whose file is
            // null.
            var manifest = usable.Select(e => new { e.Kind, e.Name, e.Scope, e.File.Revision, e.File.Source, e.File.Properties }).ToList();

            // UTF8Encoding(false) writes no byte order mark.
            File.WriteAllText(Path.Combine(folder, "entries.json"), JsonSerializer.Serialize(manifest, OfficeCatalogJson.Options), new UTF8Encoding(false));
            File.WriteAllText(Path.Combine(folder, "README.txt"), Readme(usable.Count, files, withoutFile, skipped.Count), new UTF8Encoding(false));

            if (withoutFile.Count > 0)
            {
                notes.Add($"{withoutFile.Count} entr(ies) have no Tekla file (a shape from a solid, a profile or bolt standard copied from another): README.txt says how to add them.");
            }

            if (skipped.Count > 0)
            {
                // The count covers every skipped entry; only the first ten are spelled out.
                notes.Add($"{skipped.Count} entr(ies) left out: "
                    + string.Join("; ", skipped.Take(10).Select(s => s.Entry.Scope + " " + OfficeCatalogKinds.Singular(s.Entry.Kind) + " " + s.Entry.Name + " (" + s.Reason + ")")));
            }

            return files;
        }

        private static string Readme(int entries, int files, List<string> withoutFile, int skipped)
        {
            var text = new StringBuilder();

            // Local time in an invariant format, e.g. "2024-03-05 14:07" regardless of the
            // machine's culture.
            text.AppendLine("Office catalog export (obdedor_office_catalog action=export, " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ")");
            text.AppendLine();
            text.AppendLine($"{entries} approved or personal entr(ies), {files} Tekla file(s); {skipped} entr(ies) left out (not approved, or unreadable).");
            text.AppendLine();
            text.AppendLine("Folders:");
            text.AppendLine("  materials\\      one .lis per material (Tekla's material export format)");
            text.AppendLine("  shapes\\         geometry files, each named after its shape");
            text.AppendLine("  profiles\\       .lis profile exports");
            text.AppendLine("  boltStandards\\  .bass bolt standard exports (JSON)");
            text.AppendLine("  entries.json    every entry's properties and source note");
            text.AppendLine();
            text.AppendLine("To put them into the firm folder (an administrator; Tekla's own catalog dialogs, not run or verified by this server):");
            text.AppendLine("  1. Open a model in the office's environment, with no other change pending.");
            text.AppendLine("  2. Materials: the Material catalog dialog: Import, choose the .lis files (or CatalogHandler.ImportMaterialItems on materials\\).");
            text.AppendLine("     The model's matdb.bin then holds them; copy that matdb.bin into the firm folder (XS_FIRM) so new models start with them.");
            text.AppendLine("  3. Shapes: the Shape catalog dialog: Import, choose the files in shapes\\.");
            text.AppendLine("  4. Profiles: the Profile catalog dialog: Import, choose the .lis files in profiles\\; then copy the model's profdb.bin into the firm folder.");
            text.AppendLine("  5. Bolt standards: the Bolt catalog dialog: Import, choose the .bass files in boltStandards\\; then copy the bolt catalog files into the firm folder.");
            text.AppendLine("  6. Check in a NEW model that the names are there before removing anything from the office library.");
            text.AppendLine();
            text.AppendLine("Every import overwrites a catalog entry of the same name without warning: check the names first.");
            text.AppendLine("Without the firm folder, each server adds what a model lacks by itself (officeCatalog.ensureOnConnect, or obdedor_office_catalog action=ensure).");

            if (withoutFile.Count > 0)
            {
                text.AppendLine();
                text.AppendLine("Entries without a Tekla file (add them with action=ensure in one model, then export them from Tekla's catalog dialogs):");
                foreach (var line in withoutFile)
                {
                    text.AppendLine("  - " + line);
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Up to six decimals with trailing zeros dropped and a point as separator: 7850 gives
        /// "7850", 0.1234567 gives "0.123457", null gives "-".
        /// </summary>
        internal static string Number(double? v)
            => v is { } x ? x.ToString("0.######", CultureInfo.InvariantCulture) : "-";
    }
}
