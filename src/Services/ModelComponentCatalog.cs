using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Custom components and plug-ins are not part of the Tekla installation. They are stored
    /// IN THE MODEL, so insert-by-number cannot see them, and they must be found by name in the
    /// open model's component catalog (read by ModelComponentCatalogReader). The index is read
    /// on demand and cached per model and component change count. A lookup with no exact name
    /// match is re-read once the cached copy is a few seconds old.
    /// </summary>
    internal static class ModelComponentCatalog
    {
        /// <summary>The index is rebuilt at most this often while it looks complete.</summary>
        internal static readonly TimeSpan CatalogCacheTime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// Wired plug-ins leave no change signal the cache can see, so a catalog without an
        /// EXACT name match is re-read once this much time has passed since its read. The
        /// read is read-only, so this never creates anything.
        /// </summary>
        internal static readonly TimeSpan MinRereadAge = TimeSpan.FromSeconds(5);

        /// <summary>How long a failed read stays cached, so a missing database is not re-hunted per call.</summary>
        private static readonly TimeSpan FailureCooldown = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Query words that mark a reinforcement query. Each one is expanded with
        /// <see cref="RebarSynonyms"/> unless the query also holds a steel word.
        /// </summary>
        private static readonly HashSet<string> RebarTriggers = new HashSet<string>(StringComparer.Ordinal)
        {
            "rebar", "rebars", "reinforcement", "reinforcing", "reinforce", "reinforced", "reinf",
            "stirrup", "stirrups", "links", "hoop", "hoops"
        };

        /// <summary>
        /// The spellings a rebar trigger word is expanded to when it is matched against name words.
        /// </summary>
        private static readonly string[] RebarSynonyms =
        {
            "rebar", "rebars", "reinforcement", "reinforcing", "reinforce", "reinf",
            "stirrup", "stirrups", "bar", "bars", "mesh", "tie", "ties", "hoop", "hoops"
        };

        /// <summary>
        /// Steel-domain words. A query that holds any of these gets no rebar synonym expansion.
        /// </summary>
        private static readonly HashSet<string> SteelWords = new HashSet<string>(StringComparer.Ordinal)
        {
            "plate", "plates", "bolt", "bolts", "bolted", "weld", "welded", "stiffener",
            "stiffeners", "grating", "cleat", "haunch", "gusset", "splice", "flange", "web",
            "purlin", "angle", "flat", "rod", "rods", "brace", "bracing", "fin", "endplate"
        };

        /// <summary>Words too generic, or too reused by unrelated components, to rank a match on.</summary>
        private static readonly HashSet<string> StopWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "a", "an", "the", "of", "to", "for", "in", "on", "at", "and", "or", "with", "by",
            "is", "are", "my", "me", "all", "any", "component", "components", "plugin", "plug",
            "ins", "find", "insert", "place", "add", "create", "put", "make", "model", "apply",
            "use", "need", "want", "some", "new", "this", "that"
        };

        /// <summary>
        /// Gate guards every cached field below. The slow catalog read itself runs outside it, so
        /// concurrent lookups are never blocked by Tekla.
        /// </summary>
        private static readonly object Gate = new object();
        private static IReadOnlyList<ModelCatalogEntry> _cached;
        private static string _cachedModel;
        private static DateTime _cachedAtUtc;
        private static DateTime _failedAtUtc;
        private static string _failureReason;
        /// <summary>
        /// Invalidate() increments this, and GetCatalog uses it to tell whether a read straddled an
        /// Invalidate().
        /// </summary>
        private static long _generation;

        /// <summary>
        /// The component change count (<see cref="ModelChangeWatcher.ComponentChanges"/>) taken
        /// when <see cref="_cached"/> was built. A cached catalog is served only while the count
        /// is unchanged.
        /// </summary>
        private static long _cachedStamp;

        /// <summary>The number custom components carry in the model's catalog.</summary>
        public const int CustomComponentNumber = -1;

        /// <summary>The number plug-ins carry in the model's catalog.</summary>
        public const int PluginNumber = -100000;

        /// <summary>
        /// The open model's catalog entries whose name - or, failing that, UIName - matches
        /// <paramref name="query"/>, best match first. Name fragments and word matches are
        /// searched among custom components and plug-ins only. Other components are reported
        /// only on an exact name match.
        /// <paramref name="query"/> is either one name fragment (CatCom names are scheme-coded,
        /// "PG_RE_BST", "U_ChQ_01", "G_001_BoltReinf") or a whole task sentence. In a sentence,
        /// every word is matched against the NAME WORDS, so "bars arranged round the bolts"
        /// finds G_001_BoltReinf. "*" lists every custom component and plug-in.
        /// </summary>
        public static (IReadOnlyList<ModelCatalogMatchDto> Matches, string Note) Find(
            string query, int limit, string kind, Func<string> modelKey,
            Func<IReadOnlyList<ModelCatalogEntry>> read, DateTime? now = null)
        {
            string note;
            TimeSpan? age;
            // age is set only when the cached copy is served. A fresh read leaves it null, so that
            // result never triggers the re-read below.
            var catalog = GetCatalog(modelKey, read, now ?? DateTime.UtcNow, out note, out age);
            if (catalog == null) return (Array.Empty<ModelCatalogMatchDto>(), note);

            var matches = Match(catalog, query, limit, kind);
            // A result with no EXACT name match is re-read when the cached catalog is old
            // enough and the query reads as a NAME. A wired plug-in leaves no change signal
            // the cache can see. Exact-name matches stay bounded by the cache window, so
            // repeated successful calls pay no re-read cost.
            if (age.HasValue && age.Value >= MinRereadAge
                && LooksLikeName(query) && !HasExactName(catalog, query))
            {
                Invalidate();
                // age is discarded here, so one call reads the database at most twice.
                catalog = GetCatalog(modelKey, read, now ?? DateTime.UtcNow, out note, out _);
                if (catalog == null) return (Array.Empty<ModelCatalogMatchDto>(), note);
                matches = Match(catalog, query, limit, kind);
            }

            // The note is null whenever something matched. The item count tells the caller whether
            // the catalog was empty or just had no hit.
            return (matches,
                matches.Count == 0
                    ? $"The open model's component catalog ({catalog.Count} items) has no custom component or plug-in matching '{query}'."
                    : null);
        }

        /// <summary>
        /// Drops the cached catalog and the failure cooldown, so the next lookup re-reads the
        /// component database. Called after the plugin wires something itself: that wiring
        /// changes the model without moving the count the cache keys on.
        /// </summary>
        public static void Invalidate()
        {
            lock (Gate)
            {
                _cached = null;
                _cachedModel = null;
                _cachedAtUtc = default(DateTime);
                _failedAtUtc = default(DateTime);
                // The bump makes any read already in flight skip storing its result.
                _generation++;
            }
        }

        /// <summary>True when <paramref name="query"/> can be an object NAME rather than a
        /// sentence describing the operation requested. Re-reads fire only on this shape, so
        /// "all plates" keeps its word-matched plug-ins and its one-call path without a second
        /// model-database read.</summary>
        internal static bool LooksLikeName(string query)
        {
            var q = query.Trim();
            // Examples: "PG_RE_BST" has no whitespace and counts as a name. "bolt reinf plate"
            // does not. "my G-001 part" does, because of the hyphen.
            if (q.Length == 0 || q == "*") return false;
            return q.Any(char.IsWhiteSpace) == false || q.IndexOf('_') >= 0 || q.IndexOf('-') >= 0;
        }

        /// <summary>True when the catalog holds an entry whose Name or UIName equals the query
        /// case-insensitively. Word-ranked matches (a whole task sentence) do not count: those
        /// keep the one-call behaviour.</summary>
        internal static bool HasExactName(IReadOnlyList<ModelCatalogEntry> catalog, string query)
        {
            var q = query.Trim();
            // "*" and an empty query count as exact, so they never cause a re-read.
            return q == "*" || q.Length == 0 || catalog.Any(e =>
                string.Equals(e.Name.Trim(), q, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(e.UiName.Trim(), q, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The catalog, read at most once per model and component change count. A failed read is
        /// cached for <see cref="FailureCooldown"/>, and its message is returned as the note.
        /// </summary>
        private static IReadOnlyList<ModelCatalogEntry> GetCatalog(
            Func<string> modelKey, Func<IReadOnlyList<ModelCatalogEntry>> read, DateTime now,
            out string note, out TimeSpan? age)
        {
            age = null;
            // The generation is captured under the gate and checked again after the slow read:
            // a catalog read that straddled an Invalidate() is not cached, so the next lookup
            // reads again.
            long stampBefore, stampRead = ModelChangeWatcher.ComponentChanges;
            lock (Gate)
            {
                // The cooldown is checked before the model key, so one failure blocks lookups for
                // 60 seconds whichever model is open.
                if (_failedAtUtc != default(DateTime) && now - _failedAtUtc < FailureCooldown)
                {
                    note = _failureReason;
                    return null;
                }
                stampBefore = _generation;
            }

            try
            {
                // A null model key is folded to an empty string, so it still compares equal to a
                // cached empty key.
                var model = modelKey() ?? string.Empty;
                lock (Gate)
                {
                    if (_cached != null && now - _cachedAtUtc < CatalogCacheTime &&
                        string.Equals(_cachedModel, model, StringComparison.OrdinalIgnoreCase) &&
                        _cachedStamp == stampRead)
                    {
                        note = null;
                        age = now - _cachedAtUtc;
                        return _cached;
                    }
                }

                // Two callers missing the cache together may both read, and the later store wins.
                var fresh = read();
                lock (Gate)
                {
                    if (stampBefore == _generation)
                    {
                        _cached = fresh;
                        _cachedModel = model;
                        _cachedAtUtc = now;
                        _cachedStamp = stampRead;
                        _failedAtUtc = default(DateTime);
                    }
                }
                note = null;
                // A read discarded by the generation check is still returned to this caller. It
                // just is not cached.
                return fresh;
            }
            catch (Exception ex)
            {
                lock (Gate)
                {
                    _cached = null;
                    _failedAtUtc = now;
                    _failureReason = "The open model's component catalog could not be read (" + FirstLine(ex.Message) +
                        "), so custom components and plug-ins saved with the model were not searched. The installation's components are unaffected; the model is retried after about a minute.";
                    note = _failureReason;
                }
                return null;
            }
        }

        /// <summary>Pure matching - no catalog reading, so it can be tested without Tekla.</summary>
        internal static List<ModelCatalogMatchDto> Match(
            IReadOnlyList<ModelCatalogEntry> catalog, string query, int limit, string kind)
        {
            var q = query.Trim();
            var all = q == "*";
            // With "*" there are no terms, since every custom component and plug-in is listed.
            var queryTerms = all ? new List<string[]>() : QueryTerms(q);

            var ranked = new List<(int Rank, ModelCatalogEntry Entry)>();
            foreach (var e in catalog)
            {
                bool plugin = IsCustomOrPlugin(e);
                int rank;
                // Rank order: 0 exact Name/UIName, 1 name fragment, 2 list-all, 3 word match.
                // Lower ranks sort first.
                if (all) { if (!plugin) continue; rank = 2; } // plugins only: the models, not every component
                else if (string.Equals(e.Name.Trim(), q, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(e.UiName.Trim(), q, StringComparison.OrdinalIgnoreCase)) rank = 0;
                else if (plugin && (Contains(e.Name, q) || Contains(e.UiName, q))) rank = 1;
                // A whole task sentence has no common substring with the name "G_001_BoltReinf"
                // (only the bare words "bolt" and "reinforcement") - match query words against
                // the name's words instead. Components are excluded: DynamicBoltsReinf and the
                // Reinforcing.Utilities family would drown the model's wanted objects.
                else if (plugin && queryTerms.Count > 0 && WordMatch(e, queryTerms)) rank = 3;
                else continue;

                string entryKind = KindOf(e);
                // Entries of an unknown Tekla type have no kind and pass any kind filter.
                if (!string.IsNullOrEmpty(kind) && entryKind != null && entryKind != kind) continue;
                ranked.Add((rank, e));
            }

            // limit is applied after sorting, so the best ranks survive. A limit of 0 or less
            // returns nothing.
            return ranked
                .OrderBy(r => r.Rank).ThenBy(r => r.Entry.Name, StringComparer.OrdinalIgnoreCase)
                .Take(limit)
                .Select(r => ToDto(r.Entry, r.Rank == 0))
                .ToList();
        }

        /// <summary>Word tokens of an entry name or query: "PG_RE_BST" → [pg, re, bst]; "G_001_BoltReinf" → [g, 001, bolt, reinf].</summary>
        internal static List<string> Words(string text)
        {
            var words = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (!char.IsLetterOrDigit(c)) { Flush(); continue; }
                // The only split is lower to upper case. "HEAPlate" stays one word "heaplate", and
                // "G001" stays "g001".
                if (sb.Length > 0 && char.IsUpper(c) && char.IsLower(text[i - 1])) Flush(); // BoltReinf → bolt | reinf
                sb.Append(c);
            }
            Flush();
            return words;

            void Flush()
            {
                if (sb.Length == 0) return;
                words.Add(sb.ToString().ToLowerInvariant());
                sb.Clear();
            }
        }

        /// <summary>
        /// Query words matchable against one entry. Stop-words, one-letter words and repeats are
        /// left out. A rebar trigger word expands to every <see cref="RebarSynonyms"/> spelling,
        /// unless the query also holds a steel word.
        /// </summary>
        internal static List<string[]> QueryTerms(string query)
        {
            List<string> words = new List<string>();
            foreach (var w in Words(query))
                if (w.Length >= 2 && !StopWords.Contains(w) && !words.Contains(w)) words.Add(w);

            // A query holding a steel-domain word gets no rebar synonyms.
            bool rebar = words.Any(RebarTriggers.Contains) && !words.Any(SteelWords.Contains);
            return words
                .Select(w => rebar && RebarTriggers.Contains(w)
                    ? new[] { w }.Concat(RebarSynonyms.Where(x => x != w)).ToArray()
                    : new[] { w })
                .ToList();
        }

        /// <summary>All words of the query, synonyms included.</summary>
        internal static List<string> ExpandWords(string query)
            => QueryTerms(query).SelectMany(t => t).Distinct().ToList();

        internal static bool WordMatch(ModelCatalogEntry e, IReadOnlyList<string[]> queryTerms)
        {
            var nameWords = Words(e.Name);
            nameWords.AddRange(Words(e.UiName ?? string.Empty));
            // Every query term must find its own name word. A word of four or more letters hits
            // as a prefix either way; a shorter one only as a whole word, so "bar" does not ride
            // in on "barn" or "abar".
            return queryTerms.All(term => term.Any(q => nameWords.Any(n => WordHit(q, n))));
        }

        /// <summary>
        /// "reinforcement" hits name word "reinf" because the name word is four letters and a
        /// prefix of it. "bar" does not hit "bars", because short words must match exactly.
        /// </summary>
        private static bool WordHit(string q, string n)
            => q.Length >= 4 ? n.StartsWith(q, StringComparison.Ordinal) ||
                               (n.Length >= 4 && q.StartsWith(n, StringComparison.Ordinal))
                             : n == q;

        private static bool IsCustomOrPlugin(ModelCatalogEntry e)
            => e.Number == PluginNumber || e.Number == CustomComponentNumber;

        private static bool Contains(string haystack, string needle)
            => haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

        private static string KindOf(ModelCatalogEntry e)
        {
            switch (e.TeklaType)
            {
                case "CONNECTION": return "connection";
                case "DETAIL": return "detail";
                case "COMPONENT": return "component";
                // A null kind means the entry is never excluded by the kind filter.
                default: return null; // unknown names get no kind guess
            }
        }

        private static ModelCatalogMatchDto ToDto(ModelCatalogEntry e, bool exact)
        {
            string kind = e.Number == PluginNumber ? "plug-in"
                        : e.Number == CustomComponentNumber ? "custom component"
                        : "system component";
            // The hint carries the catalog number (-1 custom, -100000 plug-in), which tells the
            // insert call to look the name up in the model.
            string hint = "obdedor_insert_component(number " + e.Number.ToString(CultureInfo.InvariantCulture) + ", name '" + e.Name + "')";
            return new ModelCatalogMatchDto(e.Name,
                string.IsNullOrEmpty(e.UiName) ? null : e.UiName,
                e.Number, kind, KindOf(e), e.TeklaType, exact, hint);
        }

        /// <summary>Error/log safe: the first line, bounded - never a token-bearing XML blob.</summary>
        private static string FirstLine(string message)
        {
            // Only the text before the first line break is kept, cut to 200 characters.
            var i = message.IndexOfAny(new[] { '\r', '\n' });
            var line = i < 0 ? message : message.Substring(0, i);
            return line.Length > 200 ? line.Substring(0, 200) : line;
        }
    }
}
