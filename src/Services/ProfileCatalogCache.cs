using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model;
namespace TeklaMcpServer.Services;

/// <summary>
/// The process-wide cache of the Tekla profile catalog, shared by every call and every caller.
/// Reading the catalog through the API is slow, so it is done once and then only when a slice
/// of the catalog changed.
/// </summary>
public static class ProfileCatalogCache
{
    /// <summary>
    /// Budget bounds one read of unknown names. RetryAfter spaces out re-reads after a failed
    /// listing, and RefreshEvery spaces out listing comparisons.
    /// </summary>
    public static readonly TimeSpan Budget = TestBudget() ?? TimeSpan.FromSeconds(40),
        RetryAfter = TimeSpan.FromMinutes(5), RefreshEvery = TimeSpan.FromSeconds(2);

    // A test seam only: lets a test shorten the read budget.
    private static TimeSpan? TestBudget()
    {
        // Only values from 0.1 s up to, but excluding, 40 s are honoured, parsed with the
        // invariant culture. Anything else keeps the 40 s default.
        return double.TryParse(EnvVars.Get("OBDEDOR_TEST_PROFILE_READ_SECONDS"), NumberStyles.Float,
                   CultureInfo.InvariantCulture, out double seconds) &&
               seconds is >= 0.1 and < 40
                   ? TimeSpan.FromSeconds(seconds)
                   : null;
    }

    /// <summary>
    /// Every Get runs under this lock, so reads and refreshes never overlap. PeekFor and
    /// MarkChanged do not take it.
    /// </summary>
    private static readonly object Gate = new();
    private static Held? _held;           // the last snapshot, published for every caller
    private static ReadState? _state;            // the folder it was read for and its memory
    private static int _changed;                    // 1 when the model changed since the last look

    private sealed record Held(ProfileCatalogSnapshot Snapshot, string? ModelFolder);

    // The published snapshot is immutable and one reference, so any thread reads it whole and
    // without a lock.
    private static ProfileCatalogSnapshot? Current => Volatile.Read(ref _held)?.Snapshot;

    /// <summary>
    /// The snapshot and its folder are published as one object, so PeekFor never pairs one model's
    /// folder with another's snapshot.
    /// </summary>
    private static void Publish(ProfileCatalogSnapshot snapshot, string? modelFolder) =>
        Volatile.Write(ref _held, new Held(snapshot, modelFolder));

    /// <summary>
    /// Marks that the model has been changed, so the next call re-reads the catalog. Cheap and
    /// safe to call from Tekla's model hooks on their own threads.
    /// </summary>
    public static void MarkChanged()
    {
        // The flag is set before names are invalidated, so a Get that sees the invalidation also
        // sees the flag.
        Interlocked.Exchange(ref _changed, 1);
        TeklaCatalog.ProfileNamesChanged();
    }

    /// <summary>True when the model changed and the catalog has not been looked at since.</summary>
    internal static bool ChangeMarked => Volatile.Read(ref _changed) == 1;

    /// <summary>
    /// The catalog for this model. A call whose folder does not match forfeits whatever was being
    /// read, so only one model's catalog is ever read at a time through this cache.
    /// </summary>
    public static ProfileCatalogSnapshot Get(string? modelFolder)
    {
        lock (Gate)
        {
            DateTime now = DateTime.UtcNow;
            ProfileCatalogSnapshot? current = Current;
            // A cache hit needs a snapshot, a read state, and the same folder. The first call, or
            // a call for another folder, falls through to a full read.
            if (current != null && _state != null && SameFolder(_state.ModelFolder, modelFolder))
            {
                // The copy keeps the held lists but reports zero added and removed. Those counts
                // describe the read that produced the snapshot, not this call.
                ProfileCatalogSnapshot hit = current with { FromCache = true, Added = 0, Removed = 0 };
                if (_state.ListFailed)
                {
                    // The listing failed, so the comparison could not be made. Re-read at most
                    // every RetryAfter rather than on every call.
                    if (now - _state.ReadAtUtc < RetryAfter)
                        return hit;
                }
                else
                {
                    // The flag is cleared here, before the listing runs, so a change marked while
                    // Refresh is still running stays set and forces another look on the next call.
                    // When no change is marked, the listing is still compared at most once every
                    // RefreshEvery (2 s).
                    if (Interlocked.Exchange(ref _changed, 0) == 0 && now - _state.CheckedAtUtc < RefreshEvery)
                        return hit;
                    _state.CheckedAtUtc = now;
                    (ProfileCatalogSnapshot Snapshot, ReadState State)? result = Refresh(_state);
                    if (result is not { } refreshed)
                        return hit;
                    _state = refreshed.State;
                    Publish(refreshed.Snapshot, _state.ModelFolder);
                    TeklaCatalog.ProfileNamesChanged();
                    return refreshed.Snapshot;
                }
            }
            // A different model's catalog is never carried across: its names describe another
            // catalog, so a change log against them is misleading rather than useful.
            bool forgetPrevious = _state != null && !SameFolder(_state.ModelFolder, modelFolder);
            // A full read covers any change marked so far, so the flag is cleared before the read
            // starts rather than after it.
            Interlocked.Exchange(ref _changed, 0);
            (ProfileCatalogSnapshot snapshot, ReadState read) = Read(modelFolder);
            _state = read;
            Publish(snapshot, modelFolder);
            // Cached profile names from another model's catalog are invalidated only when the
            // folder actually switched.
            if (forgetPrevious) TeklaCatalog.ProfileNamesChanged();
            return snapshot;
        }
    }

    /// <summary>
    /// The snapshot kept for this model, or null when none is held. Used where the caller must
    /// work from whatever the catalog holds rather than wait for a read.
    /// </summary>
    public static ProfileCatalogSnapshot? PeekFor(string? modelFolder)
    {
        // A single read of the published pair, so the folder check and the returned snapshot come
        // from the same publication.
        Held? held = Volatile.Read(ref _held);
        return held is not null && SameFolder(held.ModelFolder, modelFolder) ? held.Snapshot : null;
    }

    public static string? ModelFolder(Model model)
    {
        try { return model.GetInfo()?.ModelPath; }
        catch (Exception) { return null; }
    }

    // The library catalog, enumerated with SelectInstances off, one entry per distinct name.
    internal static List<string> ListLibraryNames() =>
        ListLibrary().Select(l => l.Item.ProfileName).ToList();

    /// <summary>
    /// Surrounding whitespace and trailing slashes are ignored, and case is ignored. Null counts as
    /// empty, so "C:\M\" matches "c:\m", and null matches "".
    /// </summary>
    internal static bool SameFolder(string? a, string? b) =>
        string.Equals((a ?? string.Empty).Trim().TrimEnd('\\', '/'),
            (b ?? string.Empty).Trim().TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);

    private static List<(LibraryProfileItem Item, string ListedType)> ListLibrary()
    {
        List<(LibraryProfileItem, string)> result = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        ProfileItemEnumerator items = new CatalogHandler().GetLibraryProfileItems();
        // Instances are not selected during the listing. The costly per-name Select happens only
        // in Build.
        items.SelectInstances = false;
        while (items.MoveNext())
        {
            // Blank names and repeated names are dropped. The first item listed for a name is the
            // one kept.
            if (items.Current is LibraryProfileItem item && !string.IsNullOrWhiteSpace(item.ProfileName) &&
                seen.Add(item.ProfileName))
            {
                // The type from the listing is stored beside each name. A later difference in it
                // marks the stored entry stale.
                result.Add((item, TypeOf(item).Type));
            }
        }
        return result;
    }

    private static List<(ParametricProfileItem Item, string Prefix, string ListedType)> ListParametric()
    {
        List<(ParametricProfileItem, string, string)> result = [];
        HashSet<string> seen = new(StringComparer.Ordinal);
        ProfileItemEnumerator items = new CatalogHandler().GetParametricProfileItems();
        items.SelectInstances = false;
        while (items.MoveNext())
        {
            if (items.Current is not ParametricProfileItem item) continue;
            string? prefix = Prefix(item);
            // A prefix that cannot be read comes back null and is skipped. Each prefix appears
            // once.
            if (prefix != null && seen.Add(prefix)) result.Add((item, prefix, TypeOf(item).Type));
        }
        return result;
    }

    /// <summary>
    /// The next step for a catalog already read: compare what is listed with what is held rather
    /// than reading every profile again. Selecting a profile by name is what costs, so it is done
    /// only for a name that has not been seen.
    ///
    /// Returns null when the listing fails or when nothing listed differs from what is held; the
    /// previous snapshot then stands.
    /// </summary>
    private static (ProfileCatalogSnapshot Snapshot, ReadState State)? Refresh(ReadState state)
    {
        List<(LibraryProfileItem Item, string ListedType)> library;
        List<(ParametricProfileItem Item, string Prefix, string ListedType)> parametric;
        // When either listing throws, the held snapshot stands. CheckedAtUtc has already moved, so
        // the next attempt waits another RefreshEvery.
        try { library = ListLibrary(); parametric = ListParametric(); }
        catch (Exception) { return null; }
        // Compared against what was prepared rather than what was listed, so a name that is
        // still pending a read always leads to another read.
        if (state.Pending.Count == 0 && state.PendingParametric.Count == 0 &&
            library.Count == state.Library.Count && parametric.Count == state.Parametric.Count &&
            library.All(l => state.Library.TryGetValue(l.Item.ProfileName, out StoredLibraryProfile? k) &&
                k!.ListedType == l.ListedType) &&
            parametric.All(p => state.Parametric.TryGetValue(p.Prefix, out StoredParametricPrefix? k) &&
                k!.ListedType == p.ListedType))
        {
            return null;   // nothing listed differs: the previous snapshot stands
        }
        Stopwatch watch = Stopwatch.StartNew();
        (List<PreparedProfileEntry> names, List<ParametricPrefixInfo> parametricEntries, ReadState read,
            string? interrupted, int carried, int read_) =
            Build(library, parametric, state.Library, state.Parametric, state.Prepared, watch, quiet: true);
        (int added, int removed) = Changes(library.Select(l => l.Item.ProfileName),
                parametric.Select(p => p.Prefix), state);
        // Only a catalog where something was read or something was removed is written back, so a
        // later process starts from the whole of it.
        if (read_ > 0 || removed > 0)
        {
            (string key, List<CatalogFileStamp> files) = CatalogFiles(state.ModelFolder);
            // Format version 1, keyed and stamped like the full read, so the next process loads
            // this refreshed copy.
            ProfileCatalogStore.Save(new StoredProfileCatalog(1, key, files,
                DateTime.UtcNow, read.Library.Values.ToList(), read.Parametric.Values.ToList()));
        }
        ReadState refreshed = new()
        {
            ModelFolder = state.ModelFolder,
            ReadAtUtc = DateTime.UtcNow,
            CheckedAtUtc = DateTime.UtcNow,
            Library = read.Library,
            Parametric = read.Parametric,
            Prepared = read.Prepared,
            Pending = read.Pending,
            PendingParametric = read.PendingParametric
        };
        // Complete only when nothing is pending. FromCache is false because this snapshot was just
        // built.
        return (new ProfileCatalogSnapshot(names, parametricEntries, interrupted == null,
                Math.Round(watch.Elapsed.TotalSeconds, 1), false, interrupted, carried, added, removed), refreshed);
    }

    private static (int Added, int Removed) Changes(IEnumerable<string> listedNames,
        IEnumerable<string> listedPrefixes, ReadState state)
    {
        HashSet<string> names = new(listedNames, StringComparer.Ordinal);
        HashSet<string> prefixes = new(listedPrefixes, StringComparer.Ordinal);
        // A name counts as added only when it is neither held nor pending. This keeps a pending
        // name that is read later from being counted twice.
        int added = names.Count(n => !state.Library.ContainsKey(n) && !state.Pending.Contains(n)) +
            prefixes.Count(n => !state.Parametric.ContainsKey(n) && !state.PendingParametric.Contains(n));
        // Removals are counted against what is held, pending reads included.
        int removed = state.Library.Keys.Concat(state.Pending).Count(n => !names.Contains(n)) +
            state.Parametric.Keys.Concat(state.PendingParametric).Count(n => !prefixes.Contains(n));
        return (added, removed);
    }

    /// <summary>
    /// One bounded check of the catalog. The work is incremental against the disk copy: a name
    /// already known to this machine from a previous process is rebuilt from the disk copy
    /// without Tekla being asked for it again, and anything unknown is read only while the
    /// budget holds — the rest is reported as pending.
    /// </summary>
    private static (ProfileCatalogSnapshot Snapshot, ReadState State) Read(string? modelFolder)
    {
        Stopwatch watch = Stopwatch.StartNew();
        ToolProgress.Percent(5, "Reading the profile catalog (once per catalog)");
        (string key, List<CatalogFileStamp> files) = CatalogFiles(modelFolder);
        StoredProfileCatalog? stored = ProfileCatalogStore.Load(key, files);

        Dictionary<string, StoredLibraryProfile> knownLibrary = new(StringComparer.Ordinal);
        foreach (StoredLibraryProfile profile in stored?.Library ?? [])
            knownLibrary[profile.Name] = profile;
        Dictionary<string, StoredParametricPrefix> knownParametric = new(StringComparer.Ordinal);
        foreach (StoredParametricPrefix prefix in stored?.Parametric ?? [])
            knownParametric[prefix.Prefix] = prefix;

        List<(LibraryProfileItem Item, string ListedType)> library = [];
        List<(ParametricProfileItem Item, string Prefix, string ListedType)> parametric = [];
        string? listFailure = null;
        try { library = ListLibrary(); }
        catch (Exception ex) { listFailure = "The library profiles could not be listed (" + ex.GetType().Name + ": " + ex.Message + ")."; }
        try { parametric = ListParametric(); }
        catch (Exception ex) { listFailure ??= "The parametric profiles could not be listed (" + ex.GetType().Name + ": " + ex.Message + ")."; }

        (List<PreparedProfileEntry> names, List<ParametricPrefixInfo> parametricEntries, ReadState read,
            string? interrupted, int carried, int read_) =
            Build(library, parametric, knownLibrary, knownParametric, null, watch, quiet: false);
        // A listing failure is reported in place of any budget or read note.
        string? note = listFailure ?? interrupted;
        // Nothing is written back when the listing failed, nor when nothing was learned beyond
        // what the disk copy already held.
        if (listFailure == null)
        {
            // Write back when there is no disk copy, when something was read, or when fewer
            // entries were carried than the copy holds. For example, 1200 stored entries with 1190
            // carried means 10 names left the catalog.
            if (stored == null || read_ > 0 || carried != stored.Library.Count + stored.Parametric.Count)
                ProfileCatalogStore.Save(new StoredProfileCatalog(1, key,
                    files, DateTime.UtcNow, read.Library.Values.ToList(), read.Parametric.Values.ToList()));
        }

        ToolProgress.Percent(90, $"Read {names.Count} library profiles and {parametricEntries.Count} parametric prefixes");
        DateTime now = DateTime.UtcNow;
        ReadState state = new()
        {
            ModelFolder = modelFolder,
            ReadAtUtc = now,
            CheckedAtUtc = now,
            Library = read.Library,
            Parametric = read.Parametric,
            Prepared = read.Prepared,
            Pending = read.Pending,
            PendingParametric = read.PendingParametric,
            ListFailed = listFailure != null
        };
        // The snapshot counts as complete only when there is no note. Added and removed stay zero
        // because there is no earlier state to compare against.
        return (new ProfileCatalogSnapshot(names, parametricEntries, note == null,
                Math.Round(watch.Elapsed.TotalSeconds, 1), false, note, carried, 0, 0), state);
    }

    private static (List<PreparedProfileEntry> Names, List<ParametricPrefixInfo> Parametric, ReadState State,
        string? Interrupted, int Carried, int Read) Build(
        List<(LibraryProfileItem Item, string ListedType)> listedLibrary,
        List<(ParametricProfileItem Item, string Prefix, string ListedType)> listedParametric,
        IReadOnlyDictionary<string, StoredLibraryProfile> knownLibrary,
        IReadOnlyDictionary<string, StoredParametricPrefix> knownParametric,
        IReadOnlyDictionary<string, PreparedProfileEntry>? prepared, Stopwatch watch, bool quiet)
    {
        List<PreparedProfileEntry> names = new(listedLibrary.Count);
        List<ParametricPrefixInfo> parametric = new(listedParametric.Count);
        ReadState state = new();
        string? interrupted = null;
        int carried = 0, read = 0;
        foreach ((LibraryProfileItem item, string listedType) in listedLibrary)
        {
            string name = item.ProfileName;
            StoredLibraryProfile? stored = null;
            if (knownLibrary.TryGetValue(name, out StoredLibraryProfile? known) && known.ListedType == listedType)
            {
                stored = known; carried++;
            }
            else if (interrupted == null && watch.Elapsed <= Budget)
            {
                try
                {
                    string? type, subType;
                    // When Select finds nothing for the name, the listed type is kept and no
                    // subtype is recorded.
                    if (!item.Select(name)) { type = listedType; subType = null; }
                    else (type, subType) = TypeOf(item);
                    stored = new StoredLibraryProfile(name, listedType, type, subType);
                    read++;
                    // Progress is reported every 250 reads. For example, 500 of 1000 names done
                    // gives 5 + 500*75/1000 = 42 percent, and the value is capped at 80.
                    if (!quiet && read % 250 == 0)
                        ToolProgress.Percent(Math.Min(80, 5 + names.Count * 75 / Math.Max(1, listedLibrary.Count)),
                            $"Read {names.Count} library profiles");
                }
                catch (Exception ex) { interrupted = ex.GetType().Name + ": " + ex.Message; }
            }
            // A name without a stored record still appears in the results, so a lookup can match
            // it by name and listed type.
            if (stored == null)
            {
                // A name not yet read is listed with nothing known about it, so it is accepted
                // and reported as pending.
                names.Add(ProfileSearch.Prepare(new CatalogProfileEntry(name, listedType, null)));
                // Pending names are not put in Library, which is why Refresh rebuilds while any
                // name stays pending.
                state.Pending.Add(name);
            }
            else
            {
                // A prepared entry is reused only when the stored record is the very object
                // carried over from the known set. A profile that was read again gets a new stored
                // record, so it is prepared afresh, and an entry prepared from its old type is
                // never served.
                PreparedProfileEntry entry = prepared != null && prepared.TryGetValue(name, out PreparedProfileEntry? cached) && ReferenceEquals(stored, known)
                    ? cached : ProfileSearch.Prepare(new CatalogProfileEntry(name, stored.TeklaType, stored.SubType));
                names.Add(entry);
                state.Library[name] = stored;
                state.Prepared[name] = entry;
            }
        }

        string? parametricNote = null;
        foreach ((ParametricProfileItem item, string prefix, string listedType) in listedParametric)
        {
            if (knownParametric.TryGetValue(prefix, out StoredParametricPrefix? known) && known.ListedType == listedType)
            {
                parametric.Add(new ParametricPrefixInfo(known.Prefix, known.TeklaType, known.SubType,
                    known.Symbols ?? [], known.ParameterString));
                state.Parametric[prefix] = known;
                carried++;
                continue;
            }
            // Parametric prefixes get 10 s beyond Budget. With the 40 s default they may still
            // start reading up to 50 s after the watch started, even when the library loop has
            // already stopped at 40 s.
            if (parametricNote == null && watch.Elapsed <= Budget + TimeSpan.FromSeconds(10))
            {
                // A parametric prefix is one item of its own, read with its type, symbols and
                // parameter string.
                try
                {
                    item.Select();
                    (string? type, string? subType) = TypeOf(item);
                    ParametricPrefixInfo entry = new(prefix, type, subType, Symbols(item), ParameterString(item));
                    parametric.Add(entry);
                    state.Parametric[prefix] = new StoredParametricPrefix(prefix, listedType, type, subType,
                        entry.Symbols, entry.ParameterString);
                    read++;
                    continue;
                }
                catch (Exception ex) { parametricNote = ex.GetType().Name + ": " + ex.Message; }
            }
            // Reached when the budget ran out or an earlier prefix failed. The prefix is left for
            // the next call.
            state.PendingParametric.Add(prefix);
        }

        string? note = null;
        if (state.Pending.Count > 0 || state.PendingParametric.Count > 0)
        {
            string? failure = interrupted ?? parametricNote;
            // A failure takes precedence over the budget in the message. The message is built only
            // when something is still pending.
            string stopped = failure is null
                ? $"the read stopped at its {Budget.TotalSeconds:0.#} s budget"
                : "a catalog read failed (" + failure + ")";
            note = stopped + $" with {state.Pending.Count} library profiles and {state.PendingParametric.Count} " +
                   "parametric prefixes still to read; those profiles are listed by name and type, and the next " +
                   "calls continue the read";
        }
        return (names, parametric, state, note, carried, read);
    }

    // The key and file stamps under which this machine's copy of the catalog is stored.
    private static (string Key, List<CatalogFileStamp> Files) CatalogFiles(string? modelFolder)
    {
        List<string> profDb = [];
        try
        {
            // XS_PROFDB paths are read only when the advanced options are usable. A failure marks
            // them unavailable and leaves the key built from the model folder alone.
            if (TeklaAdvancedOptions.CanUse())
            {
                Tekla.Structures.TeklaStructuresSettings.GetAdvancedOptionPaths(
                    "XS_PROFDB", out List<string> found, null);
                TeklaAdvancedOptions.MarkOpened();
                profDb.AddRange(found ?? []);
            }
        }
        catch (Exception reason)
        {
            TeklaAdvancedOptions.MarkUnavailable(reason);
        }
        // The stamp covers the model folder and every XS_PROFDB path. A change in any of them
        // makes the stored copy not match.
        return (ProfileCatalogStore.Key(modelFolder, profDb),
                ProfileCatalogStore.Stamp([modelFolder, .. profDb]));
    }

    private static string? Prefix(ParametricProfileItem item)
    {
        try { return item.ProfilePrefix?.Trim(); }
        catch { return null; }
    }

    private static (string? Type, string? SubType) TypeOf(ProfileItem item)
    {
        try
        {
            string type = ProfileOperations.StripPrefix(item.ProfileItemType.ToString(), "PROFILE_");
            string subType = ProfileOperations.StripPrefix(item.ProfileItemSubType.ToString(), "PROFILE_");
            // Types reported as unknown are stored as null rather than as the text.
            return (type == "UNKNOWN" ? null : type, subType == "UNKNOWN_SUBTYPE" ? null : subType);
        }
        catch { return (null, null); }
    }

    private static IReadOnlyList<string> Symbols(ProfileItem item)
    {
        try
        {
            // Each parameter becomes "symbol (property)", the property alone, or the symbol alone.
            // For example, symbol "h" with property "Height" gives "h (Height)", and empty results
            // are dropped.
            return (item.aProfileItemParameters?.OfType<ProfileItemParameter>() ??
                Array.Empty<ProfileItemParameter>())
                .Select(p => string.IsNullOrWhiteSpace(p.Symbol)
                    ? (p.Property ?? string.Empty).Trim()
                    : p.Symbol.Trim() + (string.IsNullOrWhiteSpace(p.Property) ? string.Empty : " (" + p.Property.Trim() + ")"))
                .Where(s => s.Length > 0).ToList();
        }
        catch { return []; }
    }

    private static string? ParameterString(ProfileItem item)
    {
        try { return string.IsNullOrWhiteSpace(item.ParameterString) ? null : item.ParameterString.Trim(); }
        catch { return null; }
    }

    private sealed class ReadState
    {
        public string? ModelFolder { get; init; }
        public DateTime ReadAtUtc { get; init; }
        /// <summary>
        /// This is the only member that changes after creation. Get updates it under Gate.
        /// </summary>
        public DateTime CheckedAtUtc { get; set; }
        public bool ListFailed { get; init; }
        public Dictionary<string, StoredLibraryProfile> Library { get; init; } =
            new(StringComparer.Ordinal);
        public Dictionary<string, StoredParametricPrefix> Parametric { get; init; } =
            new(StringComparer.Ordinal);
        public Dictionary<string, PreparedProfileEntry> Prepared { get; init; } =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Library names listed but not yet read. They stay out of Library and Prepared.
        /// </summary>
        public HashSet<string> Pending { get; init; } = new(StringComparer.Ordinal);
        public HashSet<string> PendingParametric { get; init; } = new(StringComparer.Ordinal);
    }
}
