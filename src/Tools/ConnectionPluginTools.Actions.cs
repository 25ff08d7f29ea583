/*
 * Implements the shared operations behind the connection plug-in tool's verbs: choosing whom to
 * hand a definition over to, importing a shipped example, duplicating a definition, checking a
 * definition, its code and its picture together, and building the results for get, list and
 * status. Import and duplicate both run CheckAll, which throws before anything is written.
 * PluginStore.Duplicate then writes the copy, and Saved compiles what was written to report
 * whether it builds. Get, Saved and Status start from Describe for the fields common to one
 * definition. Get and Saved then pass through WithPicture to attach a rendered sketch, while List
 * and Status return no images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// MCP tools that author Tekla <b>connection check plug-ins</b>: small C# classes built into
    /// DLLs for the BelveVio.ConnCheck AddIn. <c>obdedor_connection_plugin</c> manages the definitions
    /// (a description with parameters, the picture and the code) and builds, installs or removes them.
    /// </summary>
    public sealed partial class ConnectionPluginTools
    {
        // ---- Operations shared by verbs ----------------------------------------------------------

        /// <summary>
        /// The account a match was recorded under for a name someone typed. <paramref name="owner"/>
        /// is an e-mail, a <c>domain\user</c> or a display name, like the owner the sharing tools
        /// show.
        /// </summary>
        /// <exception cref="ArgumentException">The name is yourself, or nobody fits it and it is no account.</exception>
        private static SharedOwner HandOverTarget(PluginEntry entry, string owner)
        {
            // The typed name is trimmed first, so padding does not defeat a match. An empty
            // result, the word me in any letter case, and any identity that SharingIdentity.IsMe
            // recognises are all refused with the same message.
            string wanted = owner.Trim();
            if (wanted.Length == 0 || string.Equals(wanted, "me", StringComparison.OrdinalIgnoreCase)
                || SharingIdentity.IsMe(wanted))
                throw new ArgumentException(
                    "owner: give the person to hand the plug-in over to (account DOMAIN\\user, user or display name), not yourself.");
            // Takes the first person from SharingPeople.List(null) whose account or display name
            // matches. The recorded account and display name are returned rather than the typed
            // text, so typing a display name yields the stored account.
            SharedPersonFile named = SharingPeople.List(null).FirstOrDefault(p =>
                SharingIdentity.Matches(p.Account, p.DisplayName, wanted));
            if (named != null)
                return new SharedOwner { Owner = named.Account, OwnerName = named.DisplayName };
            if (wanted.IndexOf('\\') > 0)
                return new SharedOwner { Owner = wanted };
            throw new ArgumentException("owner: nobody named " + wanted +
                " shares in the shared folder (people/); give the account as DOMAIN\\user to hand " +
                entry.Name + " over.");
        }

        /// <summary>
        /// Builds trailing clauses that are appended straight after a sentence, so each begins with
        /// a comma. A part appears only when its count is above zero: (2, 0) gives ", 2 source
        /// file(s) added", and (0, 0) gives the empty string. Counts use the invariant culture.
        /// </summary>
        private static string SourcesSentence(int added, int removed)
        {
            return (added > 0 ? ", " + added.ToString(CultureInfo.InvariantCulture) +
                    " source file(s) added" : string.Empty) +
                (removed > 0 ? ", " + removed.ToString(CultureInfo.InvariantCulture) +
                    " removed (kept with the earlier revision)" : string.Empty);
        }

        /// <summary>
        /// Copies a shipped example into an editable library as a new definition with its own name
        /// and revision 1 (the example's own name stays the default).
        /// </summary>
        private ImageToolResult ImportExample(string name, string newName, string scope)
        {
            string example = RequireName(name, "name");
            // Only the shipped examples location is searched. A name that exists only in a user or
            // project library is therefore reported as no such example.
            PluginEntry source = PluginStore.Find(new[] { ConnectionPluginService.ExamplesLocation }, example) ??
                throw new ArgumentException("No shipped example named " + example + " in " +
                    ConnectionPluginService.ExamplesFolder + ". action=list shows the examples.");
            // An entry that was found but whose definition failed to load is reported with its
            // LoadError rather than copied.
            PluginDefinition sourceDefinition = source.Definition ??
                throw new ArgumentException("The example " + example + " cannot be read (" + source.LoadError + ").");

            // Without newName the copy keeps the example's own name; with one, that name must pass
            // RequireName.
            string copyName = newName == null ? example : RequireName(newName, "newName");
            PluginDefinition copy = DefinitionInput.Copy(sourceDefinition);
            copy.Name = copyName;
            // The copy starts with an empty rename history, so names the example was once renamed
            // from are not carried into the new definition.
            copy.RenamedFrom = new List<string>();
            // The copy is validated under its final name before any write. Bad content or a bad
            // name throws and leaves the target library untouched.
            List<string> notes = CheckAll(copy, source.Code ?? string.Empty, source.PictureJson);

            PluginLocation location = ScopeLocation(scope);
            // The last argument is true only when the copy got a different name. A copy keeping
            // the example's name records no basedOn, while a renamed copy does.
            PluginEntry entry = PluginStore.Duplicate(source, location, copyName, !string.Equals(
                copyName, example, StringComparison.Ordinal));
            return Saved("importExample", entry, notes,
                "Imported the example " + example + " as " + copyName + " revision 1 into the " +
                scope + " library (" + entry.Folder + ").");
        }

        /// <summary>
        /// Copies an existing definition, revision, source files, picture and editable code, into
        /// one library as a new name at revision 1.
        /// </summary>
        private ImageToolResult Duplicate(PluginEntry source, string newName, string toScope)
        {
            // Read before the new name is checked, so a copy of a definition with no readable
            // revision is reported as such rather than as a naming problem.
            PluginDefinition from = Readable(source);
            // A missing or invalid newName is reported only after the source has proved readable,
            // so the order of these two checks decides which error the caller sees.
            string copyName = RequireName(newName, "newName");
            // Without toScope, a definition from the company library goes to the configured
            // DefaultScope, and any other definition stays in its own scope.
            string scope = toScope ??
                (PluginStore.IsCompany(source.Location) ? settings.DefaultScope : source.Location.Scope);
            // An unchanged scope reuses the source's own location object, so the folder compared
            // next is exactly the source's folder.
            PluginLocation target = scope == source.Location.Scope ? source.Location : ScopeLocation(scope);
            // A copy is refused only for the same name in the same folder. Folders compare
            // ignoring case and names compare by exact case, so Foo copied as foo into the same
            // library passes this check.
            if (string.Equals(copyName, source.Name, StringComparison.Ordinal) &&
                string.Equals(target.Folder, source.Location.Folder, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("newName is the current name in the same library (" +
                    source.Name + "); give another name or another toScope.");
            // The code and picture are checked as they stand in the source entry. Only the name
            // differs from the source.
            PluginDefinition copy = DefinitionInput.Copy(from);
            copy.Name = copyName;
            List<string> notes = CheckAll(copy, source.Code ?? string.Empty, source.PictureJson);
            // recordBasedOn is always true here, unlike ImportExample, where it depends on the name.
            PluginEntry entry = PluginStore.Duplicate(source, target, copyName, recordBasedOn: true);
            // Logs the revision that was read, which is the revision the copy is based on, while
            // the copy itself starts at revision 1.
            logger.LogInformation("{Tool} duplicate: {Source} ({Scope}) revision {Revision} -> {Name} in the {Target} library ({Folder}).",
                ToolName, source.Name, source.Location.Scope, from.Revision, copyName, scope, entry.Folder);
            // This note is added after CheckAll, so it appears alongside the rule notes in every
            // duplicate result.
            notes.Add("A copy is a new plug-in with its own catalog name (" + copyName +
                "); it needs its own approval, build and install. Change it with action=update.");
            return Saved("duplicate", entry, notes, "Duplicated " + source.Name + " revision " +
                from.Revision.ToString(CultureInfo.InvariantCulture) + " (" + source.Location.Scope +
                ") as " + copyName + " revision 1 in the " + scope + " library (" + entry.Folder +
                "); basedOn records where it came from.");
        }

        /// <summary>
        /// Parses and checks all three inputs; nothing is written while a problem remains.
        /// </summary>
        private List<string> CheckAll(PluginDefinition definition, string code, string pictureText,
            int? sourceCount = null)
        {
            // Starts from the definition's own rule violations. The later checks append to the
            // same list, so a single exception can report every problem at once.
            List<string> problems = PluginDefinitionRules.Validate(definition);
            // The source-file count is checked only when a caller passes one: 31 adds a problem
            // and 30 passes.
            if (sourceCount.HasValue && sourceCount.Value > 30)
                problems.Add(sourceCount + " source files; at most " + 30 + ".");

            PluginPicture.Picture picture = null;
            // Null picture text means there is no picture and is not a problem. Text over 200,000
            // characters is reported without being parsed; otherwise Parse appends its own
            // problems to the list.
            if (pictureText != null)
            {
                if (pictureText.Length > 200000)
                    problems.Add("picture is " + pictureText.Length.ToString("N0") +
                        " characters; at most " + 200000.ToString("N0") + ".");
                else
                    picture = PluginPicture.Parse(pictureText, problems);
            }

            // A null result from JointTypeName means no Joint class was found in the code, and
            // that is reported as a problem.
            if (PluginGenerator.JointTypeName(code) == null)
                problems.Add("Joint.cs declares no class named Joint: write public static class Joint { " +
                    "public static void Build(JointContext ctx) { ... } }.");

            // Any problem aborts before a write. Only the first 30 texts are joined, though the
            // count covers all of them: 42 problems show "42 problem(s)" with 30 texts.
            if (problems.Count > 0)
                throw new ArgumentException("The definition is not valid (" + problems.Count +
                    " problem(s)); nothing was written: " + string.Join(" ", problems.Take(30)));

            // Warnings the save still allows.
            List<string> notes = PluginDefinitionRules.Notes(definition, settings.NamePrefix);
            // Tags are compared only when a picture parsed. Reaching this point means no problems
            // remained, so a non-null picture here is a valid one.
            if (picture != null)
            {
                IReadOnlyList<string> drawn = PluginPicture.Tags(picture);
                List<string> asked = definition.Parameters.Where(p => p.Tag != null).Select(p => p.Tag).ToList();
                // Ordinal set differences in both directions, with duplicates dropped by Except. A
                // drawn tag H, checked against parameters tagged H and W, gives W in nowhere and
                // nothing in undimensioned.
                List<string> undimensioned = drawn.Except(asked, StringComparer.Ordinal).ToList();
                List<string> nowhere = asked.Except(drawn, StringComparer.Ordinal).ToList();
                // Say only the direction that actually holds.
                if (undimensioned.Count > 0)
                    notes.Add("The picture shows tag(s) " + string.Join(", ", undimensioned) +
                        " that no parameter has.");
                if (nowhere.Count > 0)
                    notes.Add("Tagged parameter(s) " + string.Join(", ", nowhere) +
                        " have no dimension in the picture.");
            }
            else if (definition.Parameters.Any(p => p.Tag != null))
                notes.Add("Parameters carry tags but there is no picture: the dialog lists them without a sketch.");

            // A null tests list and an empty one are treated alike.
            if ((definition.Tests?.Count ?? 0) == 0)
                notes.Add("No test cases yet: add definition.tests (profiles and layouts the joint must " +
                    "handle, and one it must refuse) and run action=test.");
            // This note appears only when both the engineering basis and the rules are missing;
            // either one alone suppresses it.
            if (definition.Engineering == null && (definition.Rules?.Count ?? 0) == 0)
                notes.Add("No engineering basis or rules recorded: put what the engineer gave (basis, " +
                    "properties, calculations, rules in words) in the definition so the next change " +
                    "keeps to it.");
            return notes;
        }

        /// <summary>
        /// Rejects blank code and code over 200,000 characters, the same limit CheckAll puts on the
        /// picture, and otherwise returns the code unchanged.
        /// </summary>
        private static string RequireCode(string code)
        {
            if (string.IsNullOrWhiteSpace(code))
                throw new ArgumentException("code (the complete Joint.cs) is required.");
            if (code.Length > 200000)
                throw new ArgumentException("code is " + code.Length.ToString("N0") +
                    " characters; at most " + 200000.ToString("N0") + ".");
            return code;
        }

        private ImageToolResult Saved(string action, PluginEntry entry, List<string> notes, string message)
        {
            // What writing produced, compiled once so the note below can say whether the plug-in as
            // saved would build and pass the review.
            PluginCompileResult compiled = entry.Definition == null ? null :
                PluginCompiler.Compile(entry.Definition, entry.Code ?? string.Empty,
                    ConnectionPluginService.PictureOf(entry, out _), entry.ContentHash,
                    "BelveVio.ConnCheck." + entry.Name, null, false);
            // Success is set here without a condition. The callers shown reach Saved only after
            // PluginStore.Duplicate has returned the written entry.
            ConnectionPluginResultDto result = Describe(action, entry);
            result.Success = true;
            result.Compile = compiled == null ? null : ConnectionPluginCompileDto.From(compiled);
            // The entry's folder is the single place listed as written.
            result.Written = new List<string> { entry.Folder };
            // An empty notes list becomes null rather than an empty list.
            result.Notes = notes.Count == 0 ? null : notes;
            // The compile clause is added only when the saved definition could be read: either a
            // confirmation, or the compiler's message followed by how to fix it. The approval
            // sentence is always appended last.
            result.Message = message + (compiled == null ? string.Empty :
                compiled.Success ? " It compiles and passes the review." :
                " " + compiled.Message + " Fix it with action=update (codeEdits).") + " " +
                ConnectionPluginService.ApprovalSentence(entry, settings);
            return WithPicture(result, entry);
        }

        private ImageToolResult Get(PluginEntry entry)
        {
            ConnectionPluginResultDto result = Describe("get", entry);
            // Success follows whether the definition loaded. An unreadable entry still returns its
            // folder, revisions, last test and load error.
            result.Success = entry.Definition != null;
            result.Definition = entry.Definition;
            result.Code = entry.Code;
            if (entry.PictureJson != null)
            {
                try
                {
                    // The root element is cloned so it stays usable after the using block disposes
                    // the document. Invalid JSON becomes a warning instead of failing the get.
                    using (var picture = System.Text.Json.JsonDocument.Parse(entry.PictureJson))
                        result.Picture = picture.RootElement.Clone();
                }
                catch (System.Text.Json.JsonException)
                {
                    result.Warnings = new List<string> { "picture.json is not valid JSON." };
                }
            }
            if (entry.Definition != null)
            {
                result.Dialog = PluginGenerator.DialogText(entry.Definition,
                    ConnectionPluginService.PictureOf(entry, out _));
                result.Status = ConnectionPluginService.Status(entry, settings);
                // The source files the definition lists, full paths.
                List<string> sourcePaths = (entry.Definition.Sources ?? new List<PluginSource>())
                    .Select(s => Path.Combine(entry.Folder, s.File.Replace('/', Path.DirectorySeparatorChar)))
                    .ToList();
                // No sources gives null rather than an empty list, which also leaves the
                // source-file clause out of the message below.
                result.SourceFiles = sourcePaths.Count == 0 ? null : sourcePaths;
                List<string> missing = sourcePaths.Where(f => !File.Exists(f)).ToList();
                // Warnings is created on first use, keeping any picture warning already added
                // above.
                if (missing.Count > 0)
                    (result.Warnings ?? (result.Warnings = new List<string>())).Add(
                        "Source file(s) missing from the folder: " + string.Join(", ", missing) + ".");
            }
            // Revisions and the last test line are read whether or not the definition loaded.
            result.Revisions = PluginStore.Revisions(entry);
            result.LastTest = ConnectionPluginService.LastTestLine(entry);

            // An unreadable entry's message is its folder and load error. A readable one names its
            // revision, kind, scope and approval, and mentions its source files when there are
            // any.
            result.Message = entry.Definition == null
                ? entry.Folder + " cannot be read: " + entry.LoadError
                : entry.Name + " revision " + entry.Definition.Revision.ToString(CultureInfo.InvariantCulture) +
                  " (" + entry.Definition.Kind + ") in the " + entry.Location.Scope + " library. " +
                  ConnectionPluginService.ApprovalSentence(entry, settings) +
                  (result.SourceFiles != null && result.SourceFiles.Count > 0
                      ? " " + result.SourceFiles.Count + " source file(s): read them (sourceFiles) before " +
                        "changing the joint." : string.Empty);
            return WithPicture(result, entry);
        }

        private ImageToolResult List(string scope, string owner)
        {
            var notes = new List<string>();
            List<PluginLocation> locations;
            // With a scope, only that single library is listed; without one, every search location
            // is.
            if (scope != null)
            {
                locations = new List<PluginLocation> { ScopeLocation(scope) };
            }
            else
            {
                locations = SearchLocations(null);
                // This note is added only when no location with scope project was found among the
                // search locations.
                if (!locations.Any(l => l.Scope == "project"))
                    notes.Add("The project library is not listed: no open model is known yet " +
                        "(scope=project reads it from Tekla).");
            }

            // The owner filter is passed down to the rows, so the filtering happens there.
            List<ConnectionPluginRowDto> rows = ConnectionPluginService.Rows(locations, settings, owner);
            // The examples are listed once for the whole catalogue, never per scope, and only
            // with the full list (not with scope or owner filters).
            List<ConnectionPluginExampleDto> examples = scope == null && owner == null
                ? ConnectionPluginService.Examples().Select(e => new ConnectionPluginExampleDto
                {
                    Name = e.Name,
                    Title = e.Definition?.Title,
                    Description = e.Definition?.Description
                }).ToList() : null;
            // Without an install folder the settings' NoTeklaNote is added, as Status also does.
            if (settings.InstallFolder == null)
                notes.Add(settings.NoTeklaNote);
            // Each offline location with a note contributes one line. Distinct drops identical
            // lines, so two offline libraries of the same scope with the same note give a single
            // line.
            foreach (string note in locations.Where(l => l.Offline && l.OfflineNote != null)
                         .Select(l => l.Scope + " library: " + l.OfflineNote).Distinct(StringComparer.Ordinal))
                notes.Add(note);
            if (owner != null)
                notes.Add("Only the definitions owned by " + owner.Trim() +
                    " are listed (owner filter).");

            // List never attaches images. The message counts the rows, names each location's scope
            // and folder, and adds the examples clause only when examples were gathered.
            return new ImageToolResult(new ConnectionPluginResultDto
            {
                Action = "list",
                Success = true,
                Plugins = rows,
                Examples = examples,
                Notes = notes.Count == 0 ? null : notes,
                Message = rows.Count + " definition(s) in " +
                    string.Join(", ", locations.Select(l => l.Scope + " (" + l.Folder + ")")) +
                    (examples != null ? "; " + examples.Count + " shipped example(s) (action=importExample)." : ".")
            }, Array.Empty<ToolImage>());
        }

        private ImageToolResult Status(string name, string scope)
        {
            string wanted = RequireName(name, "name");
            PluginEntry entry = PluginStore.Find(SearchLocations(scope), wanted);
            if (entry == null)
            {
                // Nothing of that name in the libraries: still report whether a plug-in by that
                // name is sitting in Tekla (stale or hand-built content).
                InstalledPlugin installed = PluginInstaller.Installed(wanted);
                // The DLL path is derived only when an install folder is configured. Without one,
                // teklaPresent is false even if Installed returned a record.
                string teklaTarget = settings.InstallFolder == null ? null :
                    PluginInstaller.TargetDll(settings.InstallFolder, wanted);
                bool teklaPresent = teklaTarget != null && File.Exists(teklaTarget);
                // Describes what is installed with no definition behind it. The installed fields
                // stay null when Installed returned null.
                var stale = new ConnectionPluginStatusDto
                {
                    Approval = "none (no definition)",
                    InstalledDll = installed?.Dll,
                    InstalledRevision = installed?.Revision,
                    InstalledHash = installed?.ContentHash,
                    InstalledUtc = installed?.InstalledUtc,
                    InstallFolder = settings.InstallFolder,
                    BitmapsFolder = settings.BitmapsFolder
                };
                // The DLL file itself is read only when it exists on disk.
                if (teklaPresent)
                    ConnectionPluginService.ReadInstall(stale, wanted, teklaTarget, null);
                return new ImageToolResult(new ConnectionPluginResultDto
                {
                    Action = "status",
                    Success = true,
                    Name = wanted,
                    Status = stale,
                    Message = "No definition named " + wanted + " in the libraries; " +
                        (teklaPresent ? "a plug-in of that name is installed at " + teklaTarget + "."
                                      : "nothing of that name is installed here."),
                    Notes = settings.InstallFolder == null ? new List<string> { settings.NoTeklaNote } : null
                }, Array.Empty<ToolImage>());
            }

            ConnectionPluginResultDto result = Describe("status", entry);
            // Status is filled only for a readable definition. StatusSentence is reached only on
            // that branch of the message, so it never sees a null status.
            result.Success = entry.Definition != null;
            if (entry.Definition != null)
                result.Status = ConnectionPluginService.Status(entry, settings);
            // The joint's last test result.
            result.LastTest = ConnectionPluginService.LastTestLine(entry);
            result.Message = entry.Definition == null
                ? entry.Folder + " cannot be read: " + entry.LoadError
                : ConnectionPluginService.ApprovalSentence(entry, settings) + StatusSentence(result.Status);
            // Notes hold only the missing-install-folder note, and are null otherwise.
            result.Notes = settings.InstallFolder == null ? new List<string> { settings.NoTeklaNote } : null;
            return new ImageToolResult(result, Array.Empty<ToolImage>());
        }

        /// <summary>One clause per thing the status reports.</summary>
        private static string StatusSentence(ConnectionPluginStatusDto status)
        {
            // Joins independent clauses in a fixed order: built, installed (current content or
            // another revision, then the hot-reload state), shim age, restart need, and conflicts.
            // Each clause starts with a space so it follows the approval sentence directly.
            // Nullable flags count only when true (or false, for ShimCurrent), so an unknown value
            // adds nothing. For example, Built true and Installed false with the rest null gives "
            // Built. Not installed."
            return (status.Built ? " Built." : " Not built from this content yet.") +
                (status.Installed
                    ? " " + (status.InstalledIsCurrent == true
                        ? "This content is installed"
                        : "Another content of this name is installed (revision " +
                          (status.InstalledRevision?.ToString(CultureInfo.InvariantCulture) ?? "unknown") + ")") +
                      (status.HotReload == true
                        ? (status.LiveBody != null
                            ? "; the live body is revision " +
                              status.LiveBodyRevision?.ToString(CultureInfo.InvariantCulture) +
                              ", run at each joint's next run."
                            : "; its body is MISSING, so its joints fail: install it again.")
                        : "; the installed DLL predates hot reload (the next install writes a hot-reloadable " +
                          "shim: one Tekla restart).")
                    : " Not installed.") +
                (status.ShimCurrent == false
                    ? " The installed dialog (shim) is older than this definition's: install, then restart Tekla to show the new dialog."
                    : string.Empty) +
                (status.TeklaRestartNeeded == true
                    ? " A running Tekla started before the shim was written: Tekla must be restarted to load the shim and its dialog."
                    : string.Empty) +
                (status.Conflicts != null && status.Conflicts.Count > 0
                    ? " CONFLICT: another DLL declares this plug-in name: " +
                      string.Join("; ", status.Conflicts) + "."
                    : string.Empty);
        }

        /// <summary>The fields every result about one definition shares.</summary>
        private ConnectionPluginResultDto Describe(string action, PluginEntry entry)
        {
            // Revision, approval, author check and state need a readable definition and are null
            // when it failed to load. Owner and owner name are asked of the store either way, and
            // author follows the definition.
            return new ConnectionPluginResultDto
            {
                Action = action,
                Name = entry.Name,
                Scope = entry.Location.Scope,
                Folder = entry.Folder,
                Revision = entry.Definition?.Revision,
                ContentHash = entry.ContentHash,
                Approval = entry.Definition == null ? null :
                    ConnectionPluginService.ApprovalText(PluginApprovals.State(entry)),
                Owner = PluginStore.OwnerOf(entry),
                OwnerName = PluginStore.OwnerNameOf(entry),
                Author = entry.Definition?.Author,
                AuthorCheck = entry.Definition == null ? null :
                    AuthorCheck.Word(PluginStore.CheckAuthor(entry)),
                State = entry.Definition == null ? null : ConnectionPluginService.StateWord(entry, settings)
            };
        }

        /// <summary>Adds the drawn sketch of the definition's picture to a result that has one.</summary>
        private ImageToolResult WithPicture(ConnectionPluginResultDto result, PluginEntry entry)
        {
            // The list starts empty, so a result without a picture, or whose drawing fails,
            // carries no image.
            var images = new List<ToolImage>();
            // The problems PictureOf reports are not surfaced here; a picture that yields nothing
            // simply gets no sketch.
            PluginPicture.Picture picture = ConnectionPluginService.PictureOf(entry, out List<string> pictureProblems);
            if (picture != null)
            {
                // Any exception while rendering becomes a warning, so the result is still
                // returned. The caption gives the picture's width and height in pixels.
                try
                {
                    images.Add(ToolImages.FromPng(PluginPicture.RenderPng(picture),
                        "Dialog sketch of " + entry.Name + " (" + picture.Width + " x " + picture.Height +
                        " px)"));
                }
                catch (Exception ex)
                {
                    (result.Warnings ?? (result.Warnings = new List<string>()))
                        .Add("The sketch could not be drawn: " + ex.Message);
                }
            }
            return new ImageToolResult(result, images);
        }
    }
}
