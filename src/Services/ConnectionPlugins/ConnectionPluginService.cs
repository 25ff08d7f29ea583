/*
 * Turns what the plug-in store, approvals, installer, compiler and sharing services report about
 * connection plug-ins into sentences and DTOs for the list, the monitor and an agent. Status
 * gathers the approval record, the installer's record and the build folder, then hands the
 * installed DLL to ReadInstall for its live details. Rows walks the locations in the order given
 * and uses a name-to-scope map, so a later entry with a name already seen is flagged as shadowed.
 * Build returns an earlier DLL built from the same content hash before it calls the compiler.
 * Kinds pairs fixed kind descriptions with public engine members parsed from the engine sources.
 * The class has no fields, so each call reads its facts afresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Config;
using TeklaMcpServer.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// Connection plug-ins: where the libraries are, how approval reads, what is built and installed, the monitor's rows, the last test result and the
    /// kinds a definition can be.
    /// </summary>
    public static class ConnectionPluginService
    {
        /// <summary>The starter examples shipped with the application.</summary>
        public static string ExamplesFolder => Path.Combine(ServerPaths.InstallFolder, "connection-plugins", "examples");

        /// <summary>The office library, from the settings' library folder.</summary>
        public static PluginLocation Office(ConnectionPluginSettings settings) => PluginStore.Located("office", settings.LibraryFolder);
        /// <summary>
        /// The personal library, from the settings' user folder.
        /// </summary>
        public static PluginLocation User(ConnectionPluginSettings settings) => PluginStore.Located("user", settings.UserFolder);

        /// <summary>The company pack's plug-in folder, or null when there is no company pack.</summary>
        public static PluginLocation Company()
        {
            // A null folder means there is no company pack, so callers must handle a null
            // location.
            string folder = CompanyPack.ConnectionPluginsFolder;
            return folder is null ? null : new PluginLocation("company", folder);
        }

        /// <summary>
        /// The effective state in one word, for the list and the monitor: whether it is usable or waiting for approval, and whether it is an offline copy.
        /// </summary>
        public static string StateWord(PluginEntry entry, ConnectionPluginSettings settings)
        {
            // When approval is not required, every entry reads usable whatever its approval state;
            // for example, a Changed entry with RequireApproval false gives "usable".
            string approval = !settings.RequireApproval || PluginApprovals.State(entry) == PluginApprovalState.Approved
                ? "usable"
                : "waiting for approval";
            // The offline mark is appended after either word, as in "waiting for approval, offline
            // copy".
            return approval + (entry.Location.Offline ? ", offline copy" : string.Empty);
        }

        /// <summary>Its author in words, with the owner's name when the owner is the one who wrote the files.</summary>
        public static string AuthorWords(PluginEntry entry)
        {
            string author = PluginStore.AuthorOf(entry);
            // Author and owner are compared ignoring case; the owner's name is passed only when
            // they match, otherwise null.
            bool writerIsOwner = string.Equals(author, PluginStore.OwnerOf(entry), StringComparison.OrdinalIgnoreCase);
            string ownerName = writerIsOwner ? PluginStore.OwnerNameOf(entry) : null;
            return SharingIdentity.Describe(author, ownerName);
        }

        /// <summary>
        /// A new location object is built on each read.
        /// </summary>
        public static PluginLocation ExamplesLocation => new PluginLocation("example", ExamplesFolder);

        /// <summary>
        /// Every state other than Approved and Changed reads as "pending".
        /// </summary>
        public static string ApprovalText(PluginApprovalState state) => state switch
        {
            PluginApprovalState.Approved => "approved",
            PluginApprovalState.Changed => "changed",
            _ => "pending",
        };

        /// <summary>The rule on approval, in the sentence an agent reads back to the user; one place, so preview, list and the monitor agree.</summary>
        public static string ApprovalSentence(PluginEntry entry, ConnectionPluginSettings settings)
        {
            PluginApprovalState state = PluginApprovals.State(entry);
            // A readable company entry returns here, before the settings are checked, so the
            // company sentence wins even when approval is not required.
            if (PluginStore.IsCompany(entry.Location) && entry.Definition != null)
            {
                return "It comes with " + CompanyPack.EditionWords + ": no approval is needed, and it is read-only (action=duplicate makes your own copy to change).";
            }

            if (!settings.RequireApproval)
            {
                // Once approval is switched off, the offline note and the state below are not
                // reported.
                return "Approval is not required on this machine (connectionPlugins.requireApproval is false).";
            }

            // The offline note is added to every sentence returned from here on.
            string offlineNote = entry.Location.Offline ? " " + entry.Location.OfflineNote : string.Empty;
            // This branch covers only readable entries that are not approved and not the user's
            // own; the user's own unapproved entries and entries with no definition fall through
            // to the general wording below.
            if (state != PluginApprovalState.Approved && entry.Definition != null && !PluginStore.IsOwn(entry))
            {
                // The extra sentence appears only when the files name this account as their author
                // but still failed the ownership test above.
                string self = SharingIdentity.IsMe(PluginStore.AuthorOf(entry))
                    ? " It names this account as its author, but outside your own data folder that counts only when this Windows login created every file of the definition."
                    : string.Empty;
                return $"Waiting for approval: revision {entry.Definition.Revision} was written by {AuthorWords(entry)} (author check: {AuthorCheck.Word(PluginStore.CheckAuthor(entry))})." + self +
                    " Someone else's plug-in code is approved only by this user in the monitor (Connection plug-ins tab), unless approvals.autoApproveOthers is on or the " +
                    "author is in approvals.trustedAuthors with a verified author check. You cannot approve it." + offlineNote;
            }

            // Definition can be null on this path, so the revision is read with ?. and prints as
            // empty text in that case.
            string text = state switch
            {
                PluginApprovalState.Approved => PluginApprovals.Get(entry) switch
                {
                    { Auto: true } => $"Revision {entry.Definition?.Revision} was approved automatically (approvals.autoApprove); it can be installed. The user can revoke it in the monitor (Connection plug-ins tab).",
                    _ => $"Revision {entry.Definition?.Revision} is approved by this user; it can be installed."
                },
                PluginApprovalState.Changed => $"This revision ({entry.Definition?.Revision}) is NOT approved (an earlier one was): the user must approve it in the monitor (Connection plug-ins tab) before it can be installed.",
                _ => "Not approved yet: the user must approve it in the monitor (Connection plug-ins tab) before it can be installed. You cannot approve it.",
            };
            return text + offlineNote;
        }

        /// <summary>The standalone DLL for this content, built earlier, or null.</summary>
        public static string BuiltDll(PluginEntry entry)
        {
            // An unreadable definition has no build.
            if (entry.Definition is null)
            {
                return null;
            }

            // The build folder is keyed by the content hash, so changed content looks in a
            // different folder and never picks up an older build.
            string folder = PluginStore.BuildFolder(entry, entry.ContentHash);
            string dll = Path.Combine(folder, PluginStore.DllFileName(entry.Name));
            // The DLL counts only when the body file sits next to it; a DLL on its own returns
            // null.
            return File.Exists(dll) && File.Exists(Path.Combine(folder, PluginStore.BodyFileName(entry.Name))) ? dll : null;
        }

        /// <summary>The body next to a built DLL.</summary>
        public static string BuiltBody(PluginEntry entry)
        {
            string dll = BuiltDll(entry);
            // The body path is derived from the DLL's folder, so it is null whenever BuiltDll is
            // null.
            return dll is null ? null : Path.Combine(Path.GetDirectoryName(dll), PluginStore.BodyFileName(entry.Name));
        }

        /// <summary>
        /// Reads an installed plug-in into the status: its live body, content hash and revision, its shim signature compared with the current one, and
        /// whether Tekla needs a restart for the installed DLL.
        /// </summary>
        public static void ReadInstall(ConnectionPluginStatusDto status, string name, string dll, string currentSignature)
        {
            // The live body is looked up in the folder that holds the installed DLL.
            LiveBodyInfo live = PluginInstaller.LiveBody(Path.GetDirectoryName(dll), name);
            string shimBase64 = PluginInstaller.ShimSignatureIn(dll, name);
            status.Installed = true;
            status.InstalledDll = dll;
            // The hash comes from the live body when it has a non-empty one, else from the DLL
            // itself, else the value already in the status, such as the one Status copied from the
            // installer's record.
            status.InstalledHash = live?.ContentHash is { Length: > 0 } liveHash ? liveHash : PluginInstaller.ContentHashOf(dll) ?? status.InstalledHash;
            // Without a live body the revision already in the status is kept.
            status.InstalledRevision = live is not null ? live.Revision : status.InstalledRevision;
            // A DLL that carries a shim signature supports hot reload.
            status.HotReload = shimBase64 is not null;
            // ShimCurrent stays null, meaning unknown, when either signature is missing; otherwise
            // it is an exact ordinal match.
            status.ShimCurrent = shimBase64 is not null && currentSignature is not null ? string.Equals(shimBase64, currentSignature, StringComparison.Ordinal) : null;
            status.LiveBody = live?.File;
            status.LiveBodyRevision = live?.Revision;
            // If the write time cannot be read, the restart question is left as null rather than
            // guessed.
            DateTime? written = null;
            try
            {
                written = File.GetLastWriteTimeUtc(dll);
            }
            catch (Exception)
            {
                written = null;
            }

            status.TeklaRestartNeeded = written.HasValue ? PluginInstaller.RestartNeeded(written.Value) : null;
        }

        /// <summary>The full status of one entry: approval, what is installed, what can be built, and how the shim compares.</summary>
        public static ConnectionPluginStatusDto Status(PluginEntry entry, ConnectionPluginSettings settings)
        {
            // The approval record can be null; its fields then stay null in the status.
            PluginApproval approval = PluginApprovals.Get(entry);
            InstalledPlugin installed = PluginInstaller.Installed(entry.Name);
            string built = BuiltDll(entry);
            var status = new ConnectionPluginStatusDto
            {
                Approval = ApprovalText(PluginApprovals.State(entry)),
                ApprovedRevision = approval?.Revision,
                ApprovedBy = approval?.ApprovedBy,
                ApprovedUtc = approval?.ApprovedUtc,
                Built = built is not null,
                BuiltDll = built,
                InstallFolder = settings.InstallFolder,
                BitmapsFolder = settings.BitmapsFolder,
            };

            // The installed DLL is the installer's recorded path if that file exists; failing
            // that, the expected target in the install folder if it exists; otherwise null.
            string installedDll = installed is not null && File.Exists(installed.Dll)
                ? installed.Dll
                : settings.InstallFolder is not null && File.Exists(PluginInstaller.TargetDll(settings.InstallFolder, entry.Name)) ? PluginInstaller.TargetDll(settings.InstallFolder, entry.Name) : null;
            // The recorded values are copied even when the recorded file is gone; ReadInstall
            // below may then overwrite the hash and revision.
            if (installed is not null)
            {
                status.InstalledDll = installed.Dll;
                status.InstalledRevision = installed.Revision;
                status.InstalledHash = installed.ContentHash;
                status.InstalledUtc = installed.InstalledUtc;
            }

            // The install is read only with a readable definition, because the current shim
            // signature is computed from the definition and its picture.
            if (installedDll is not null && entry.Definition != null)
            {
                ReadInstall(status, entry.Name, installedDll, PluginGenerator.ShimSignature(entry.Definition, PictureOf(entry, out _)));
                // Hashes are compared ignoring case; after ReadInstall the installed hash reflects
                // the live body or the DLL where one was found.
                status.InstalledIsCurrent = string.Equals(status.InstalledHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase);
            }

            if (settings.InstallFolder is not null)
            {
                // Conflicts are checked against the expected target DLL; an empty list is stored
                // as null.
                List<string> conflicts = PluginInstaller.Conflicts(settings.InstallFolder, entry.Name, PluginInstaller.TargetDll(settings.InstallFolder, entry.Name));
                status.Conflicts = conflicts.Count == 0 ? null : conflicts;
            }

            return status;
        }

        /// <summary>
        /// Build a definition to a standalone DLL, reusing an earlier build of the same content.
        /// </summary>
        public static PluginCompileResult Build(PluginEntry entry, out bool reused)
        {
            reused = false;
            // An unreadable definition throws, with the folder and the load error in the message.
            PluginDefinition definition = entry.Definition ?? throw new InvalidOperationException($"{entry.Folder} cannot be read ({entry.LoadError}).");
            string built = BuiltDll(entry);
            // An earlier build of the same content hash is returned as a success with reused set,
            // without compiling.
            if (built is not null)
            {
                reused = true;
                return new PluginCompileResult
                {
                    Success = true,
                    DllPath = built,
                    BodyPath = BuiltBody(entry),
                    ShimSignature = PluginInstaller.ShimSignatureIn(built, entry.Name),
                    Folder = Path.GetDirectoryName(built),
                    Message = "Already built from this content.",
                };
            }

            // Problems found while parsing the picture are discarded here; the picture is null
            // when the entry has none.
            PluginPicture.Picture picture = PictureOf(entry, out _);
            // Missing code compiles as an empty string, and the assembly name is the DLL file name
            // without its extension; the output goes to the content-hash build folder that
            // BuiltDll checks next time.
            return PluginCompiler.Compile(definition, entry.Code ?? string.Empty, picture, entry.ContentHash, Path.GetFileNameWithoutExtension(PluginStore.DllFileName(entry.Name)), PluginStore.BuildFolder(entry, entry.ContentHash), false);
        }

        public static PluginPicture.Picture PictureOf(PluginEntry entry, out List<string> problems)
        {
            // The problems list is always new and empty when no picture JSON exists.
            problems = new List<string>();
            return entry.PictureJson is not null ? PluginPicture.Parse(entry.PictureJson, problems) : null;
        }

        /// <summary>The starter examples.</summary>
        public static List<PluginEntry> Examples() => PluginStore.List(ExamplesLocation);

        /// <summary>
        /// The monitor's rows, location by location in the order given. Every entry goes through the sharing filter; one that does not match still claims
        /// its name, so a later row with the same name is flagged as shadowed by the location that came first.
        /// </summary>
        public static List<ConnectionPluginRowDto> Rows(IReadOnlyList<PluginLocation> locations, ConnectionPluginSettings settings, string owner = null)
        {
            var rows = new List<ConnectionPluginRowDto>();
            // Maps each plug-in name, case-sensitively, to the scope of the first location that
            // had it.
            var seenBy = new Dictionary<string, string>(StringComparer.Ordinal);
            // The installer's state is loaded once per call and searched for each entry.
            List<InstalledPlugin> installed = PluginInstaller.LoadState();
            foreach (PluginLocation location in locations)
            {
                foreach (PluginEntry entry in PluginStore.List(location))
                {
                    // Only the first installed record with exactly the same name is used.
                    InstalledPlugin installedCopy = installed.FirstOrDefault(state => string.Equals(state.Name, entry.Name, StringComparison.Ordinal));
                    string author = PluginStore.OwnerOf(entry);
                    string ownerName = PluginStore.OwnerNameOf(entry);
                    // An entry filtered out by owner still claims its name, so a visible entry of
                    // the same name in a later location is still marked as shadowed.
                    if (!SharingIdentity.Matches(author, ownerName, owner))
                    {
                        if (!seenBy.ContainsKey(entry.Name))
                        {
                            seenBy[entry.Name] = location.Scope;
                        }

                        continue;
                    }

                    // ShadowedBy is looked up before this entry claims its name; with locations
                    // user then office both holding "EndPlate", the user row has no shadow and the
                    // office row reads "user". Kind is reported only for components, and Installed
                    // reads "older" when the installed hash differs from this content.
                    rows.Add(new ConnectionPluginRowDto
                    {
                        Scope = location.Scope,
                        Name = entry.Name,
                        Title = entry.Definition?.Title,
                        Kind = entry.Definition?.Kind == "component" ? "component" : null,
                        LastTest = LastTestLine(entry),
                        CatalogNeeds = entry.Definition?.Catalog is { Any: true } needs
                            ? $"{needs.Materials?.Count ?? 0} material(s), {needs.Shapes?.Count ?? 0} shape(s)"
                            : null,
                        Revision = entry.Definition?.Revision,
                        Approval = entry.Definition is null ? null : ApprovalText(PluginApprovals.State(entry)),
                        Owner = author,
                        OwnerName = ownerName,
                        AuthorCheck = entry.Definition is null ? null : AuthorCheck.Word(PluginStore.CheckAuthor(entry)),
                        State = entry.Definition is null ? null : StateWord(entry, settings),
                        Built = BuiltDll(entry) is not null,
                        Installed = installedCopy is null
                            ? null
                            : string.Equals(installedCopy.ContentHash, entry.ContentHash, StringComparison.OrdinalIgnoreCase) ? "installed" : "older",
                        ShadowedBy = seenBy.TryGetValue(entry.Name, out string shadow) ? shadow : null,
                        Error = entry.LoadError,
                    });
                    // Only the first claim is kept, so the map always names the earliest location.
                    if (!seenBy.ContainsKey(entry.Name))
                    {
                        seenBy[entry.Name] = location.Scope;
                    }
                }
            }

            return rows;
        }

        /// <summary>
        /// The first readable report among the three newest test reports, or null.
        /// </summary>
        public static ConnectionPluginTestReportDto LastTest(PluginEntry entry)
        {
            // At most three report files are tried, in the order the store lists them.
            foreach (string file in PluginStore.TestReports(entry).Take(3))
            {
                try
                {
                    // A file that cannot be read or parsed is skipped silently, as is one that
                    // parses to null, and the next file is tried.
                    ConnectionPluginTestReportDto report = JsonSerializer.Deserialize<ConnectionPluginTestReportDto>(File.ReadAllText(file), PluginDefinitionRules.Json);
                    if (report is not null)
                    {
                        // The file path is filled in only when the report does not already name
                        // its file.
                        report.ReportFile ??= file;
                        return report;
                    }
                }
                catch (Exception)
                {
                }
            }

            return null;
        }

        /// <summary>One line for the last test result, noting when it was made from other content; null when there is no report.</summary>
        public static string LastTestLine(PluginEntry entry)
        {
            ConnectionPluginTestReportDto report = LastTest(entry);
            if (report is null)
            {
                return null;
            }

            // The finish time is used when present, else the start time, formatted with the
            // invariant culture so the line reads the same on every machine.
            string when = (report.FinishedUtc ?? report.StartedUtc).ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture);
            // The hashes are compared exactly, case included, unlike the case-insensitive
            // comparisons elsewhere in this class.
            string otherContent = report.ContentHash != entry.ContentHash ? ", an earlier content" : string.Empty;
            // A complete run reports passes out of cases; an incomplete one reports how many ran
            // and how many failed.
            return report.Complete
                ? $"{report.Passed} of {report.Cases} case(s) passed (revision {report.Revision}{otherContent}, {when} UTC)"
                : $"incomplete: {report.Run} of {report.Cases} case(s) run, {report.Failed} failed (revision {report.Revision}{otherContent}, {when} UTC)";
        }

        /// <summary>
        /// What a definition can be: both kinds and their inputs, the validation tables, what is not supported yet, and the engine's building blocks.
        /// </summary>
        public static ConnectionPluginKindsDto Kinds()
        {
            // The two kind descriptions are fixed text; the tables are copied from the definition
            // rules.
            var result = new ConnectionPluginKindsDto
            {
                Kinds = new List<ConnectionPluginKindDto>(2)
                {
                    new ConnectionPluginKindDto
                    {
                        Kind = "connection",
                        Base = "ConnectionBase",
                        Inputs = "a primary and one or more secondaries (secondaries in plugin.json: 1 = one secondary, 2 or more = several)",
                        Insert = "obdedor_insert_component kind connection, number -100000, name = the plug-in name",
                        Use = "joints between members: end plates, splices, bases, timber and glass fixings to a member",
                    },
                    new ConnectionPluginKindDto
                    {
                        Kind = "component",
                        Base = "PluginBase",
                        Inputs = "inputs in pick order: part, point, points (a route, finished with a middle click)",
                        Insert = "the Applications and components catalog (pick the inputs); preview and test take inputs as GUIDs and points",
                        Use = "objects placed by picking: fixings on a pane, anchors, items; routes for MEP and electrical (cable trays, conduits, pipes, ducts, sleeves)",
                    },
                },
                InputTypes = PluginDefinitionRules.InputTypes.ToList(),
                TestLayouts = PluginDefinitionRules.TestLayouts.ToList(),
                SourceKinds = PluginDefinitionRules.SourceKinds.ToList(),
                ParameterTypes = PluginDefinitionRules.ParameterTypes.ToList(),
                Future = new List<string> { "detail and seam (ConnectionBase variants)", "drawing (DrawingPluginBase, e.g. MEP annotations)" },
            };
            // A failure to read the engine sources becomes a single explanatory line instead of an
            // exception, so Kinds still returns the rest.
            try
            {
                result.BuildingBlocks = EngineMembers();
            }
            catch (Exception ex)
            {
                result.BuildingBlocks = new List<string> { $"The engine sources could not be read: {ex.Message}" };
            }

            return result;
        }

        /// <summary>
        /// Every public member of every public top-level type in the engine sources, the context types first, at most 160 lines.
        /// </summary>
        /// <remarks>Syntax walk of PluginCompiler.EngineSources(): bodies are not compiled.</remarks>
        public static List<string> EngineMembers()
        {
            // Each line is paired with a rank, so the context types can be sorted first.
            var members = new List<(int Rank, string Text)>();
            foreach ((string Name, string Source) source in PluginCompiler.EngineSources())
            {
                // The source is only parsed into a syntax tree; nothing is compiled or run.
                Microsoft.CodeAnalysis.SyntaxTree tree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(source.Source);
                foreach (TypeDeclarationSyntax type in tree.GetRoot().DescendantNodes().OfType<TypeDeclarationSyntax>())
                {
                    // A type needs an explicit public modifier; types nested in another type are
                    // skipped.
                    if (!type.Modifiers.Any(m => m.ValueText == "public") || type.Parent is TypeDeclarationSyntax)
                    {
                        continue;   // top-level public types only
                    }

                    string typeName = type.Identifier.ValueText;
                    // JointContext ranks first, then the input, parameter and frame types, then
                    // everything else.
                    int rank = typeName switch
                    {
                        "JointContext" => 0,
                        "JointInput" or "JointParameters" or "MemberFrame" => 1,
                        _ => 2,
                    };
                    // Only members with an explicit public modifier count, so interface members
                    // written without one are left out.
                    foreach (MemberDeclarationSyntax member in type.Members.Where(m => m.Modifiers.Any(x => x.ValueText == "public")))
                    {
                        // Fields, events and other member kinds give null and are not listed.
                        string head = member switch
                        {
                            MethodDeclarationSyntax method => $"{typeName}.{method.Identifier.ValueText}{method.ParameterList}: {method.ReturnType}",
                            PropertyDeclarationSyntax property => $"{typeName}.{property.Identifier.ValueText}: {property.Type}",
                            ConstructorDeclarationSyntax constructor => $"new {typeName}{constructor.ParameterList}",
                            _ => null,
                        };

                        if (head != null)
                        {
                            // Runs of whitespace are collapsed to one space, so a parameter list
                            // spread over several lines becomes one line.
                            members.Add((rank, System.Text.RegularExpressions.Regex.Replace(head, @"\s+", " ")));
                        }
                    }
                }
            }

            // OrderBy is stable, so source order is kept within a rank; duplicates are dropped
            // after ordering and the list is cut to 160 lines.
            return members.OrderBy(m => m.Rank).Select(m => m.Text).Distinct(StringComparer.Ordinal).Take(160).ToList();
        }

        /// <summary>Pretty JSON, with ampersands and angle brackets left readable.</summary>
        public static string Pretty(JsonElement element) => JsonSerializer.Serialize(
            element,
            new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });
    }
}
