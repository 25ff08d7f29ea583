using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using TeklaMcpServer.Config;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.SavedTools
{
    /// <summary>
    /// Where saved tool definitions live, read and written, per scope. The user scope is the `tools` folder inside the server's config home (ServerPaths.Home). The project scope is the `tools` folder directly under the model folder. The office scope is the folder SharingSettings.SavedToolsOfficeFolder names. The company scope is the installed company pack's saved tools, read-only.
    /// Saving a new name in a shared scope is claimed through SharedWrite.ClaimName, so two people saving the same new tool at once cannot both succeed.
    /// A new saved tool's name is held to at most 31 characters, so the MCP tool name it becomes stays within the 64 some clients enforce: `project_` adds 8 (39), `office_` adds 7 (38), `user_` adds 5 (36). A longer new name is refused before anything is written, with a note saying why.
    /// </summary>
    public static class SavedToolStore
    {
        /// <summary>The scope names a saved tool can live under.</summary>
        public const string UserScope = "user";
        public const string ProjectScope = "project";
        public const string OfficeScope = "office";

        /// <summary>The folder inside a scope's own anchor that holds that scope's saved tools.</summary>
        public const string ToolsFolderName = "tools";

        /// <summary>The longest MCP tool name a new saved tool can end up with: `project_` plus the longest new name.</summary>
        public const int MaxMcpToolNameLength = 39;

        public const string CompanyScope = "company";

        /// <summary>The user scope's anchor: the tools folder inside the server's own config home. The folder itself need not exist yet: List yields nothing for a missing folder, the same as for an empty one.</summary>
        public static SavedToolLocation UserLocation
        {
            get { return new SavedToolLocation(UserScope, null, Path.Combine(ServerPaths.Home, ToolsFolderName)); }
        }

        /// <summary>The project scope's anchor: the tools folder directly under a model folder.</summary>
        public static SavedToolLocation ProjectLocation(string projectFolder, string projectName)
        {
            return new SavedToolLocation(ProjectScope, projectName, Path.Combine(projectFolder, ToolsFolderName));
        }

        /// <summary>The office scope's anchor: the folder SharingSettings.SavedToolsOfficeFolder names, read fresh each call. Null when it is not configured or the settings cannot be read. Marked offline, with a note, when the shared mirror reports it offline or the folder cannot be reached.</summary>
        public static SavedToolLocation OfficeLocation()
        {
            try
            {
                SharingSettings settings = SharingSettings.Current;
                string officeFolder = settings.SavedToolsOfficeFolder;
                if (officeFolder == null)
                {
                    return null;
                }
                // Reads go through the shared mirror; while it is offline the folder stays the write anchor and reads come from the mirror's copy.
                SharedReadRoot read = SharedMirror.ReadRoot(officeFolder, settings);
                if (read.Offline)
                {
                    // While offline, the write anchor stays the office folder, and ReadFolder
                    // points at the mirror's copy so listing still works. RequireReachable refuses
                    // writes because Offline is set.
                    return new SavedToolLocation(OfficeScope, null, officeFolder) { ReadFolder = read.Folder, Offline = true, OfflineNote = read.OfflineNote };
                }
                // The mirror's online state is checked first. The folder is probed directly only
                // when the mirror is online.
                if (!SharedFolderProbe.IsReachable(officeFolder))
                {
                    return new SavedToolLocation(OfficeScope, null, officeFolder) { Offline = true, OfflineNote = "The office tools folder " + officeFolder + " cannot be reached; no office tool can be listed or run until it is back." };
                }
                return new SavedToolLocation(OfficeScope, null, officeFolder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>The note given when there is no office scope: neither the sharing folder nor an explicit office folder is configured.</summary>
        public static string NoOfficeScopeNote
        {
            get { return "There is no office scope for saved tools: neither sharing.folder nor savedTools.officeFolder is set in config.json (docs/sharing.md). Use scope project or user."; }
        }

        /// <summary>The company scope's anchor: the saved tools folder inside the installed company pack, read-only like every other company entry: listed and runnable, refused by Save and Delete. Null without a company pack that carries saved tools (CompanyPack.SavedToolsFolder).</summary>
        public static SavedToolLocation CompanyLocation()
        {
            string folder = CompanyPack.SavedToolsFolder;
            return folder == null ? null : new SavedToolLocation(CompanyScope, null, folder);
        }

        /// <summary>The note given when there is no company scope.</summary>
        public static string NoCompanyScopeNote
        {
            get { return "There is no company scope for saved tools: this build carries no company pack with saved tools (docs/company-packs.md). Use scope project or user."; }
        }

        /// <summary>The refusal a write gets when its target is a company tool, naming what the model can do instead.</summary>
        public static string CompanyRefusal(string name)
        {
            return CompanyPack.ReadOnlyRefusal("The company tool '" + name + "'", "Save your own copy with obdedor_save_tool scope=user (or project) under the same name to use it instead of the company's, or under another name.");
        }

        /// <summary>The MCP tool name a saved tool of that scope exposes: the same name under project, office, company, or user scope gives distinct tools.</summary>
        public static string McpToolName(string scope, string name)
        {
            // Any scope string not matched here, null included, gets the user_ prefix. For
            // example, ("project", "beam_check") gives "project_beam_check" and ("office",
            // "beam_check") gives "office_beam_check".
            return (scope == ProjectScope ? "project_" : scope == OfficeScope ? "office_" : scope == CompanyScope ? "company_" : "user_") + name;
        }

        /// <summary>The project scope's locations under a projects root: every direct subfolder that already has its own tools folder, labelled by ModelFolderKey.Label. A root folder that does not exist yields nothing. Ordered by path, ignoring case, so the output is stable across runs.</summary>
        public static IEnumerable<SavedToolLocation> ProjectLocationsUnder(string projectsRoot)
        {
            if (!Directory.Exists(projectsRoot))
            {
                yield break;
            }
            foreach (string modelFolder in Directory.GetDirectories(projectsRoot).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.Exists(Path.Combine(modelFolder, ToolsFolderName)))
                {
                    // Label by the folder's own key, the same rule a normal listing of that folder uses.
                    yield return ProjectLocation(modelFolder, ModelFolderKey.Label(modelFolder));
                }
            }
        }

        /// <summary>Lists every definition in a scope's folder, in file-name order, each with its own read problem if any rather than skipped silently.</summary>
        public static List<SavedToolEntry> List(SavedToolLocation location)
        {
            List<SavedToolEntry> entries = new List<SavedToolEntry>();
            string folder = location.ListFolder;
            if (folder == null || !Directory.Exists(folder))
            {
                return entries;
            }
            foreach (string path in Directory.GetFiles(folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                // Housekeeping files that SharedWrite keeps in the folder, such as claim files,
                // also end in .json and must not be listed as tools.
                if (SharedWrite.IsHousekeeping(Path.GetFileName(path)))
                {
                    continue;
                }
                // A file that fails to read is still listed, with its problem, so a broken tool
                // shows up instead of vanishing.
                entries.Add(Read(location, path));
            }
            return entries;
        }

        /// <summary>Finds a definition by name across a scope chain (first scope that has it wins), with the scope that holds it. Null when no scope has it.</summary>
        public static SavedToolEntry Find(IEnumerable<SavedToolLocation> locations, string name)
        {
            foreach (SavedToolLocation location in locations)
            {
                // A location with no folder is skipped, so the chain can be searched past it. The
                // first scope holding the file wins, even when that file does not parse.
                if (location.ListFolder == null)
                {
                    continue;
                }
                string path = ReadPathOf(location, name);
                if (File.Exists(path))
                {
                    return Read(location, path);
                }
            }
            return null;
        }

        /// <summary>Where a definition's file lives for a save at that location: the claim/write anchor, not the (possibly different, for the office scope) folder reads come from.</summary>
        public static string PathOf(SavedToolLocation location, string name)
        {
            return Path.Combine(location.Folder, name + ".json");
        }

        /// <summary>Where reading finds a definition file: the read folder (the same root a listing shows), falling back to the write anchor.</summary>
        public static string ReadPathOf(SavedToolLocation location, string name)
        {
            // Reads prefer the list folder, so Find sees the same file List does. For an offline
            // office scope that is the mirror's copy.
            return Path.Combine(location.ListFolder ?? location.Folder, name + ".json");
        }

        /// <summary>Reads one definition file; the entry carries the problem instead of a definition when the file does not parse, names another tool, or is not valid.</summary>
        public static SavedToolEntry Read(SavedToolLocation location, string path)
        {
            try
            {
                // An empty or "null" JSON body deserializes to null and is reported as an empty
                // file rather than a null reference.
                SavedToolDefinition definition = JsonSerializer.Deserialize<SavedToolDefinition>(SharedWrite.ReadShared(path), Json) ?? throw new InvalidDataException("the file is empty.");
                string expectedName = Path.GetFileNameWithoutExtension(path);
                // Names are compared exactly, never by a locale-dependent comparison.
                if (!string.Equals(definition.Name, expectedName, StringComparison.Ordinal))
                {
                    return new SavedToolEntry(location, path, null, "the tool inside is named '" + definition.Name + "', the file '" + expectedName + ".json'.");
                }
                List<string> problems = SavedToolValidation.Validate(definition);
                if (problems.Count > 0)
                {
                    return new SavedToolEntry(location, path, null, "not a valid saved tool: " + string.Join(" ", problems));
                }
                return new SavedToolEntry(location, path, definition, null);
            }
            catch (Exception ex)
            {
                // Any read or parse error becomes the entry's problem, so one bad file never
                // aborts a listing.
                return new SavedToolEntry(location, path, null, ex.Message);
            }
        }

        /// <summary>The shared scopes are the office folder and any one project's `tools` folder: both can hold another person's tool, so both check ownership and revisions. The user scope and the company pack are not shared scopes.</summary>
        public static bool IsSharedScope(SavedToolLocation location)
        {
            return location.IsOffice || location.IsProject;
        }

        /// <summary>The owning account and display name of a definition: its own owner keys, or for a file that will not parse, the owner keys of its sidecar marker (SharedWrite.ReadOwner). A company tool is owned by the company pack. A missing owner on a user-scope tool defaults to this machine's own account; project and office tools keep a missing owner unattributed, since guessing this machine would treat another person's tool as this user's own.</summary>
        public static (string Account, string DisplayName) OwnerOf(SavedToolEntry entry)
        {
            SavedToolDefinition d = entry.Definition;
            // The sidecar marker is read only when the definition did not parse. A parsed
            // definition's own keys win even when they are empty.
            SharedNameMarker marker = d == null ? SharedWrite.ReadOwner(entry.Path) : null;
            string owner = d != null ? d.Owner : marker?.Owner;
            string ownerName = d != null ? d.OwnerName : marker?.OwnerName;
            // The raw owner is normalized before the scope rules below, so blank values count as
            // missing.
            owner = SharedOwnership.EffectiveOwner(owner, null);
            if (entry.Location.IsCompany)
            {
                return (null, CompanyPack.Current?.DisplayName ?? "the company pack");
            }
            // Only the user scope falls back to this machine. Company was already handled above,
            // and project and office stay unattributed.
            if (owner == null && !entry.Location.IsProject && !entry.Location.IsOffice)
            {
                SharingPerson account = SharingIdentity.Current;
                return (account.Account, account.DisplayName);
            }
            return (owner, ownerName);
        }

        /// <summary>The author of a definition: its own Author when carried, falling back to its Owner. A user-scope definition carrying neither falls back to this machine's own account, the same rule OwnerOf applies; project, office and company definitions do not.</summary>
        public static string AuthorOf(SavedToolEntry entry)
        {
            SavedToolDefinition d = entry.Definition;
            string author = !string.IsNullOrWhiteSpace(d?.Author) ? d.Author : (!string.IsNullOrWhiteSpace(d?.Owner) ? d.Owner : null);
            if (author == null && !entry.Location.IsProject && !entry.Location.IsOffice && !entry.Location.IsCompany)
            {
                return SharingIdentity.Current.Account;
            }
            return author;
        }

        /// <summary>Whether a definition is this login's own: never for a company tool, a mirror copy or a tool in a model folder; otherwise its author is this login and its file is in this login's user-data folder or was created by this login (AuthorCheck). The display mark only: the commands stay callable either way.</summary>
        public static bool IsOwn(SavedToolEntry entry)
        {
            SavedToolDefinition d = entry.Definition;
            // A company tool is the company's own, whatever author it carries.
            if (d == null || entry.Location.IsCompany || entry.FromCopy || AuthorCheck.InModelFolder(entry.Location.IsProject, entry.Path))
            {
                return false;
            }
            bool inOwnFile = AuthorCheck.InUserDataFolder(entry.Path);
            string author = !string.IsNullOrWhiteSpace(d.Author) ? d.Author : (!string.IsNullOrWhiteSpace(d.Owner) ? d.Owner : null);
            // No author at all: own only in this login's own folder, and for a shared scope only while sharing is switched off.
            if (author == null)
            {
                // With no author, a tool is own only when it sits in this login's folder. In a
                // shared scope that holds only while sharing is off, because with sharing on the
                // same folder can hold other people's tools.
                return inOwnFile && (!IsSharedScope(entry.Location) || !SharingSettings.Current.Enabled);
            }
            return SharingIdentity.IsMe(author) && (inOwnFile || AuthorCheck.AllCreatedByThisLogin(new[] { entry.Path }));
        }

        public static AuthorCheckResult CheckAuthor(SavedToolEntry entry)
        {
            SavedToolDefinition d = entry.Definition;
            // A mirror copy or a model-folder tool is not checked.
            string author = d != null && !entry.FromCopy && !AuthorCheck.InModelFolder(entry.Location.IsProject, entry.Path) ? AuthorOf(entry) : null;
            return author != null ? AuthorCheck.Verify(entry.Path, author) : AuthorCheckResult.Unknown;
        }

        /// <summary>Saves a definition to a scope: refused for the company scope and for an invalid definition; a shared scope must be reachable and the save runs under the file's claim.</summary>
        public static SavedToolEntry Save(SavedToolLocation location, SavedToolDefinition definition, bool replace, int? baseRevision = null)
        {
            // Refused up front: company tools are read-only.
            if (location.IsCompany)
            {
                throw new ArgumentException(CompanyRefusal(definition.Name));
            }
            List<string> problems = SavedToolValidation.Validate(definition);
            if (problems.Count > 0)
            {
                throw new ArgumentException("The tool is not valid: " + string.Join(" ", problems));
            }
            if (!IsSharedScope(location))
            {
                return SaveHere(location, definition, replace, baseRevision, false);
            }
            // Reachability is checked before the claim is taken, so an offline shared folder is
            // refused without writing any claim file.
            RequireReachable(location);
            string path = PathOf(location, definition.Name);
            // The claim covers the new-name check, the name claim and the write.
            SavedToolEntry saved = SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), "The " + location.Describe() + " tool '" + definition.Name + "'", delegate
            {
                bool claimedName = false;
                if (!File.Exists(path))
                {
                    // The length rule applies only to a name that does not exist yet. Existing
                    // longer names can still be replaced.
                    RequireNewName(definition.Name, location);
                    // A new tool name is taken with the same claim a shared entry's name is: two saves of one new name cannot both succeed (SharedWrite.ClaimName).
                    claimedName = SharedWrite.ClaimName(path, false, definition.Name) == NameClaimOutcome.Claimed;
                }
                try
                {
                    // claimedName counts as replace because the claim itself leaves a file at the
                    // path. Passing claimedName lets SaveHere treat that file as new, with no
                    // owner check and revision 1, instead of reading it as an existing tool.
                    return SaveHere(location, definition, replace || claimedName, baseRevision, claimedName);
                }
                catch (Exception)
                {
                    // Only a name this save claimed is removed on failure. A tool that was already
                    // there is never deleted here.
                    if (claimedName)
                    {
                        TryDelete(path);
                    }
                    throw;
                }
            });
            // Sync is requested only after the claim is released and the write has succeeded. If
            // the delegate throws, no sync is requested.
            SharedMirror.RequestSync();
            return saved;
        }

        /// <summary>Writes the definition: the user scope writes as-is; the shared scopes (office, one project) also check the owner and the revision.</summary>
        private static SavedToolEntry SaveHere(SavedToolLocation location, SavedToolDefinition definition, bool replace, int? baseRevision, bool claimedName)
        {
            string path = PathOf(location, definition.Name);
            DateTime now = DateTime.UtcNow;
            string entity = "The " + location.Describe() + " tool '" + definition.Name + "'";
            // The owner the write keeps (SharedOwnership.ForWrite).
            SharedOwner responsible = null;
            // A file left by this same save's name claim is not an earlier tool, so it skips the
            // existing-tool branch.
            if (File.Exists(path) && !claimedName)
            {
                SavedToolEntry existing = Read(location, path);
                SavedToolDefinition prior = existing.Definition;
                (string priorOwner, string priorOwnerName) = OwnerOf(existing);
                // Ownership is checked before replace, so a person who does not own a shared tool
                // is refused as a non-owner even when replace=true.
                if (IsSharedScope(location))
                {
                    SharedOwnership.RequireOwner(entity, priorOwner, priorOwnerName);
                }
                if (!replace)
                {
                    throw new ArgumentException("A " + location.Describe() + " tool named '" + definition.Name + "' already exists; give replace=true to overwrite it (it then needs approving again).");
                }
                if (IsSharedScope(location))
                {
                    // A stale save is refused.
                    SharedWrite.CheckRevision(entity, baseRevision, null, prior?.Revision ?? 0, null, prior?.Author, prior?.AuthorName, prior?.UpdatedUtc);
                    // In a shared scope the owner comes from OwnerOf, which can be a sidecar owner
                    // for a file that would not parse. It is passed to ForWrite, so replacing a
                    // tool keeps its owner.
                    responsible = new SharedOwner { Owner = priorOwner, OwnerName = priorOwnerName };
                }
                else
                {
                    responsible = prior != null ? new SharedOwner { Owner = prior.Owner, OwnerName = prior.OwnerName } : null;
                }
                // The revision counts up from the prior file: prior 3 gives 4. A prior that did
                // not parse counts as 0 and gives 1.
                definition.Revision = (prior?.Revision ?? 0) + 1;
                // CreatedUtc always comes from the prior file, or now when the prior has none.
                // CreatedBy and BasedOn keep the caller's value when given and fall back to the
                // prior's.
                definition.CreatedUtc = prior?.CreatedUtc ?? now;
                definition.CreatedBy = definition.CreatedBy ?? prior?.CreatedBy;
                definition.BasedOn = definition.BasedOn ?? prior?.BasedOn;
            }
            else
            {
                if (!claimedName)
                {
                    // This path covers the user scope and a file that vanished before the write. A
                    // shared new name was already checked under the claim.
                    RequireNewName(definition.Name, location);
                }
                // A new file has revision 0. A caller claiming any other base revision expected a
                // tool that no longer exists, so CheckRevision is asked to judge that against 0.
                if (baseRevision.HasValue && baseRevision.Value != 0)
                {
                    SharedWrite.CheckRevision(entity, baseRevision, null, 0, null, null, null, null);
                }
                definition.Revision = 1;
                definition.CreatedUtc = now;
            }
            // Owner, OwnerName and Author are always overwritten from ForWrite, so values the
            // caller supplies in the definition never reach the file.
            SharedOwner requester = SharedOwnership.ForWrite(responsible);
            definition.Owner = requester.Owner;
            definition.OwnerName = requester.OwnerName;
            definition.Author = requester.Author;
            definition.AuthorName = SharingIdentity.Current.DisplayName;
            definition.UpdatedUtc = now;
            // The file is written atomically, so a reader never sees half a definition.
            SharedWrite.WriteFileAtomic(path, JsonSerializer.Serialize(definition, Json));
            // The result is read back from disk, so the caller gets what a later List would show,
            // including any read problem.
            return Read(location, path);
        }

        /// <summary>Deletes a scope's definition. A shared-scope delete runs under the file's claim and is guarded by the owner check, so one person cannot remove another's tool.</summary>
        public static bool Delete(SavedToolLocation location, string name)
        {
            // Refused up front: nothing in the company scope is ever deleted.
            if (location.IsCompany)
            {
                throw new ArgumentException(CompanyRefusal(name));
            }
            string path = PathOf(location, name);
            if (!IsSharedScope(location))
            {
                // The user scope deletes with no claim or owner check. A missing file reports
                // false rather than throwing.
                if (!File.Exists(path))
                {
                    return false;
                }
                File.Delete(path);
                return true;
            }
            RequireReachable(location);
            // The same claim a save of that same tool takes.
            bool deleted = SharedWrite.WithClaim(SharedWrite.ClaimPathForFile(path), "The " + location.Describe() + " tool '" + name + "'", delegate
            {
                if (!File.Exists(path))
                {
                    return false;
                }
                (string currentOwner, string currentOwnerName) = OwnerOf(Read(location, path));
                SharedOwnership.RequireOwner("The " + location.Describe() + " tool '" + name + "'", currentOwner, currentOwnerName);
                File.Delete(path);
                return true;
            });
            SharedMirror.RequestSync();
            return deleted;
        }

        public static void RequireReachable(SavedToolLocation location)
        {
            if (location.Offline)
            {
                throw new SharedWriteRefusedException(SharedRefusal.Offline, "The shared folder is offline; save to your user scope and share it later.");
            }
            SharingSettings settingsNow = SharingSettings.Current;
            string model = settingsNow.Folder;
            // A location inside the sharing folder follows the sharing folder's own online state.
            if (model != null && SharedMirror.RelativeTo(model, location.Folder) != null)
            {
                SharedMirror.RequireOnline(settingsNow);
                return;
            }
            if (location.IsOffice && !SharedFolderProbe.IsReachable(location.Folder))
            {
                throw new SharedWriteRefusedException(SharedRefusal.Offline, "The shared folder is offline; save to your user scope and share it later.");
            }
        }

        /// <summary>Refuses a brand-new name longer than SavedToolValidation.MaxNewNameLength, so its MCP tool name stays within MaxMcpToolNameLength.</summary>
        public static void RequireNewName(string name, SavedToolLocation location)
        {
            // A null name counts as length 0 and is not refused here. Name rules are left to
            // validation.
            int len = (name ?? string.Empty).Length;
            if (len > SavedToolValidation.MaxNewNameLength)
            {
                // For example, a 32-character name under project would become a 40-character MCP
                // name, one over the 39 limit.
                throw new ArgumentException(string.Format("name '{0}' is {1} characters; a new saved tool name is at most {2}, so that its own MCP tool ", name, len, SavedToolValidation.MaxNewNameLength) + string.Format("name ({0} here; project_ and office_ add 8 and 7) stays within the {1}-character limit ", McpToolName(location.Scope, name), MaxMcpToolNameLength) + "some clients enforce. Choose a shorter name.");
            }
            // Whether a name collides with another scope's tool is not checked here.
        }

        /// <summary>Removes a claimed name's file after a failed write; a no-op when there is nothing to remove.</summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception)
            {
                // Cleanup-only: the caller's own failure is what gets surfaced.
            }
        }

        /// <summary>
        /// These options are used both for reading and for writing. Because of the camelCase naming
        /// policy and case-insensitive matching, hand-edited files with other casing still load.
        /// </summary>
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            WriteIndented = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            // Tolerate a dangling comma some editors save.
            AllowTrailingCommas = true,
        };
    }

    /// <summary>Validation for a saved-tool definition, and the hash of its content.</summary>
    public static partial class SavedToolValidation
    {
        /// <summary>Length limit for SavedToolDefinition.Script.</summary>
        public const int MaxScriptLength = 20000;
        /// <summary>How many run parameters a single saved tool can declare.</summary>
        public const int MaxParameters = 30;
        /// <summary>The longest name a new saved tool can get: its longest MCP name, the <c>project_</c> one, then stays within 39 characters (SavedToolStore.McpToolName, SavedToolStore.RequireNewName).</summary>
        public const int MaxNewNameLength = 31;

        /// <summary>The position of the first invisible or text-direction character in a text, or null when it has none.</summary>
        public static int? HiddenCharacter(string text)
        {
            if (text == null)
            {
                return null;
            }
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // The ranges are zero-width characters, bidirectional embeddings and isolates,
                // soft hyphen, Arabic letter mark, line and paragraph separators, and the
                // byte-order mark. All of them can make text read differently from what it does.
                if ((c >= '\u200B' && c <= '\u200F') || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069') || c == '\u00AD' || c == '\u061C' || c == '\u2028' || c == '\u2029' || c == '\uFEFF')
                {
                    return i;
                }
            }
            return null;
        }

        /// <summary>A stable hash of the definition's content. The version is part of the hash, so a schema change invalidates every old approval.</summary>
        public static string ContentHash(SavedToolDefinition d)
        {
            // Only content fields are hashed. Owner, author, revision and timestamps are left out,
            // so a save that changes only those keeps the same hash.
            string basis = JsonSerializer.Serialize(new
            {
                Version = 2,
                Script = d.Script ?? string.Empty,
                d.Writes,
                Title = d.Title ?? string.Empty,
                Description = d.Description ?? string.Empty,
                Category = d.Category ?? string.Empty,
                References = d.References ?? string.Empty,
                Parameters = (d.Parameters ?? new List<SavedToolParameter>()).Select(p => new
                {
                    p.Name, p.Type, p.Required,
                    Default = p.Default?.GetRawText(),
                    Minimum = p.Minimum?.ToString("R", CultureInfo.InvariantCulture),
                    Maximum = p.Maximum?.ToString("R", CultureInfo.InvariantCulture),
                    p.Enum,
                    Description = p.Description ?? string.Empty,
                    Unit = p.Unit ?? string.Empty,
                }),
            });
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 gives 32 bytes, which become 64 lowercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(basis))).Replace("-", string.Empty).ToLowerInvariant();
            }
        }

        /// <summary>The rule for a saved tool's name: a lowercase letter, then 2 to 39 lowercase letters, digits or underscores.</summary>
        public static readonly Regex NamePattern = new Regex("^[a-z][a-z0-9_]{2,39}$", RegexOptions.CultureInvariant);

        public static readonly string[] Categories = { "calculation", "report", "model", "drawing" };

        /// <summary>The accepted parameter types, including the two array types.</summary>
        public static readonly string[] ParameterTypes = { "number", "integer", "string", "boolean", "objects", "strings" };
    }
}
