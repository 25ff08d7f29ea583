/*
 * Tracks how often the same connection build repeats in a project folder and decides when to offer
 * saving it as a family. Counts picks which tool calls qualify, and Signature reduces a build to a
 * 16-hex-digit key. The key is built from the tool, both normalised profiles and the portable
 * arguments written in a canonical text form. Note, NoteAsked and NoteSaved read, change and
 * rewrite a JSON file in the folder under a mutex named after its path. Decide turns the stored
 * count and ask marker into an action, and SuggestName and ArgumentLines build the text for the
 * question.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TeklaMcpServer.Services;

/// <summary>
/// Connection builds that repeat. When the same connection has been built a few times, the next
/// build asks whether to save it as a family, with a pre-filled name, instead of letting the person
/// re-key the same values by hand every time.
/// </summary>
internal static class ConnectionRepeats
{
    /// <summary>
    /// One such file sits in each project folder passed to Note, Load and the other methods, so
    /// counts are kept per folder.
    /// </summary>
    public const string FileName = "connection-repeats.json";
    /// <summary>
    /// Update keeps only this many records, those with the latest LastUtc, and drops the rest on
    /// every write.
    /// </summary>
    public const int MaxRecords = 500;

    /// <summary>Whether this tool creates joints at all: any tool with a library rule, bar the plan
    /// runner.</summary>
    public static bool IsConnectionTool(string tool) => tool is not null and not "obdedor_run_plan" &&
        ConnectionLibrary.Rules.Any(r => r.Tool == tool);

    /// <summary>
    /// Returns true only for connection tools whose arguments carry neither "braces" nor
    /// "crossing". Component insertion additionally needs a "kind" argument, so null arguments
    /// reject it while other tools still pass.
    /// </summary>
    public static bool Counts(string tool, IReadOnlyDictionary<string, JsonElement>? arguments)
    {
        if (!IsConnectionTool(tool))
        {
            return false;
        }

        // Calls with braces or crossing arguments are never counted, whatever the tool.
        if (arguments is not null && (arguments.ContainsKey("braces") || arguments.ContainsKey("crossing")))
        {
            return false;
        }
        // Other tools count as they are. Component insertion counts only when kind is the string
        // "connection" in any case, so "CONNECTION" counts but a missing or numeric kind does not.
        return tool != "obdedor_insert_component" ||
            (arguments is not null && arguments.TryGetValue("kind", out var kind) &&
             kind.ValueKind == JsonValueKind.String && string.Equals(kind.GetString(), "connection", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Where a build lands in the model, not a property of the joint itself, and therefore
    /// not part of what repeating the build means.</summary>
    private static readonly HashSet<string> PlaceKeys = new(StringComparer.Ordinal) { "plateTopLevel" };

    /// <summary>What tool it is plus what it was built with: the tool, both profiles normalised, and
    /// the portable arguments in canonical form, hashed with SHA-256 and cut to 16 hex digits.</summary>
    public static string Signature(string tool, IReadOnlyDictionary<string, JsonElement> arguments, string? primaryProfile, string? secondaryProfile)
    {
        // Each part ends with a newline so neighbouring values cannot run together; an empty
        // primary and a filled secondary differ from the reverse.
        var text = new StringBuilder();
        // The tool name is hashed as ConnectionLibrary.CurrentTool returns it, not as it was
        // passed in.
        text.Append(ConnectionLibrary.CurrentTool(tool)).Append('\n');

        // Both profiles, normalised so case and spacing do not split one joint into two.
        text.Append(NormalizeProfile(primaryProfile)).Append('\n').Append(NormalizeProfile(secondaryProfile)).Append('\n');
        // Sorting keys ordinally makes the same arguments in any order give the same text and
        // hash.
        foreach (var pair in PortableArguments(tool, arguments).OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            text.Append(pair.Key).Append('=');
            Canonical(pair.Value, text);
            text.Append('\n');
        }

        using var hash = SHA256.Create();
        // Only 8 of the 32 hash bytes are kept, each written as two lowercase hex digits, giving
        // 16 characters.
        return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(text.ToString())).Take(8).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Returns null for entries whose tool is not a connection tool or whose component kind is
    /// anything but "connection". Otherwise it computes the key from the stored tool, arguments and
    /// profiles, comparable with the key Signature gives for a live build.
    /// </summary>
    public static string? SignatureOf(ConnectionLibraryEntry entry) =>
        IsConnectionTool(entry.Tool) && (entry.Component is null || entry.Component.Kind == "connection")
            ? Signature(entry.Tool, entry.Arguments, entry.PrimaryProfile, entry.SecondaryProfile)
            : null;

    /// <summary>
    /// Example: " hea 200 " becomes "HEA 200", and null becomes empty; inner spaces are kept.
    /// </summary>
    public static string NormalizeProfile(string? profile) => (profile ?? string.Empty).Trim().ToUpperInvariant();

    /// <summary>
    /// Blank or null profiles are dropped: ["IPE300", null, "HEA200"] gives "IPE300+HEA200", and no
    /// non-blank profile gives null.
    /// </summary>
    public static string? JoinProfiles(IEnumerable<string?> profiles)
    {
        var kept = profiles.Where(p => !string.IsNullOrWhiteSpace(p)).ToList();
        return kept.Count > 0 ? string.Join("+", kept) : null;
    }

    /// <summary>The arguments that describe the joint itself: member keys, run keys, fixed arguments,
    /// placement and the target model are left out.</summary>
    public static Dictionary<string, JsonElement> PortableArguments(string tool, IReadOnlyDictionary<string, JsonElement> arguments)
    {
        var rule = ConnectionLibrary.RuleFor(tool);
        var keep = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var pair in arguments)
        {
            // A key is dropped if it is a member key of the rule, a run key, one of the rule's
            // fixed arguments, a placement key or "teklaModel"; comparison is ordinal, so case
            // matters.
            if (rule.MemberKeys.Contains(pair.Key, StringComparer.Ordinal) ||
                ConnectionLibrary.RunKeys.Contains(pair.Key, StringComparer.Ordinal) ||
                rule.FixedArguments.ContainsKey(pair.Key) || PlaceKeys.Contains(pair.Key) ||
                pair.Key == "teklaModel")
            {
                continue;
            }
            keep[pair.Key] = pair.Value;
        }
        return keep;
    }

    /// <summary>
    /// Writes a JSON value so that equal content gives equal text: object properties sorted
    /// ordinally, numbers rounded to 6 decimals and strings trimmed.
    /// </summary>
    private static void Canonical(JsonElement value, StringBuilder text)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                text.Append('{');
                // Sorting makes {"a":1,"b":2} and {"b":2,"a":1} give the same text, while array
                // items keep their order.
                foreach (var p in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
                {
                    text.Append(p.Name).Append(':');
                    Canonical(p.Value, text);
                    text.Append(',');
                }
                text.Append('}');
                break;
            case JsonValueKind.Array:
                text.Append('[');
                foreach (var item in value.EnumerateArray())
                {
                    Canonical(item, text);
                    text.Append(',');
                }
                text.Append(']');
                break;
            case JsonValueKind.Number:
                // Rounding makes 12.0000001 and 12 both write as "12"; a number that does not fit
                // a double keeps its raw text.
                text.Append(value.TryGetDouble(out var number)
                    ? Math.Round(number, 6).ToString("R", System.Globalization.CultureInfo.InvariantCulture)
                    : value.GetRawText());
                break;
            case JsonValueKind.String:
                // Strings are trimmed but keep their case, so " M20 " matches "M20" but not "m20".
                text.Append('"').Append(value.GetString()?.Trim()).Append('"');
                break;
            default:
                // true, false and null are written as their raw JSON text.
                text.Append(value.GetRawText());
                break;
        }
    }

    /// <summary>Quiet until the builds-before-asking threshold, then asks, and asks again only after
    /// as many more builds. Off stays silent; Auto saves without asking.</summary>
    public static RepeatAction Decide(string mode, int after, int count, int askedAtCount, bool alreadySaved, bool declined)
    {
        // Example with after = 3: counts 1 to 3 return None, and count 4 is the first that can
        // act.
        if (mode == "off" || alreadySaved || declined || count <= after)
        {
            return RepeatAction.None;
        }
        if (mode == "auto")
        {
            return RepeatAction.AutoSave;
        }
        // With after = 3 and a first ask at count 4, counts 5 to 7 stay quiet and count 8 asks
        // again, since 8 > 4 + 3. An askedAtCount of zero or less means never asked; any mode
        // other than "off" or "auto" lands here.
        return askedAtCount <= 0 || count > askedAtCount + after ? RepeatAction.Ask : RepeatAction.None;
    }

    /// <summary>
    /// Adds built to the stored count for this signature, creating the record if it is absent, and
    /// returns it. If the mutex is not obtained within 3 seconds or the update fails, it returns an
    /// unsaved record whose Count is just built.
    /// </summary>
    public static ConnectionRepeatRecord Note(string projectFolder, string signature, string tool, string? primaryProfile, string? secondaryProfile, int built, DateTime? now = null)
    {
        var at = now ?? DateTime.UtcNow;
        // create runs only when no record matches; the change delegate then adds built to the
        // record in either case.
        return Update(projectFolder, signature,
            () => new ConnectionRepeatRecord { Signature = signature, Tool = tool, PrimaryProfile = primaryProfile, SecondaryProfile = secondaryProfile, FirstUtc = at },
            record =>
            {
                record.Count += built;
                record.LastUtc = at;
            }) ?? ApplyTo(new ConnectionRepeatRecord { Signature = signature, Tool = tool, PrimaryProfile = primaryProfile, SecondaryProfile = secondaryProfile, FirstUtc = at }, built, at);
    }

    /// <summary>
    /// Used only for the fallback record, so its count is this build alone rather than a running
    /// total.
    /// </summary>
    private static ConnectionRepeatRecord ApplyTo(ConnectionRepeatRecord record, int built, DateTime at)
    {
        record.Count = built;
        record.LastUtc = at;
        return record;
    }

    /// <summary>
    /// With create null, a signature with no record is left unchanged; the stored count is the one
    /// Decide later compares against.
    /// </summary>
    public static void NoteAsked(string projectFolder, string signature, int count) =>
        Update(projectFolder, signature, null, record => record.AskedAtCount = count);

    /// <summary>
    /// Likewise, only an existing record can be marked as saved.
    /// </summary>
    public static void NoteSaved(string projectFolder, string signature, string name) =>
        Update(projectFolder, signature, null, record => record.SavedAs = name);

    /// <summary>Most recent repeats first.</summary>
    public static List<ConnectionRepeatRecord> Load(string projectFolder)
    {
        try
        {
            // Newest LastUtc first. A missing file or invalid JSON gives an empty list through
            // Read, and any other failure, such as a bad folder path, also gives an empty list.
            return Read(Path.Combine(projectFolder, FileName)).Repeats.OrderByDescending(r => r.LastUtc).ToList();
        }
        catch (Exception)
        {
            return [];
        }
    }

    /// <summary>
    /// Reads, changes and rewrites the whole file while holding the mutex. Returns the changed
    /// record, or null when the wait times out, when create is null and nothing matches, or on any
    /// exception.
    /// </summary>
    private static ConnectionRepeatRecord? Update(string projectFolder, string signature, Func<ConnectionRepeatRecord>? create, Action<ConnectionRepeatRecord> change)
    {
        try
        {
            Directory.CreateDirectory(projectFolder);
            var path = Path.Combine(projectFolder, FileName);
            // The name comes from the hashed path, so every caller in the same session that uses
            // the same file waits on one mutex.
            using var mutex = new Mutex(initiallyOwned: false, $"Local\\ObdedorConnectionRepeats_{HashOf(path)}");
            var held = false;
            try
            {
                try { held = mutex.WaitOne(TimeSpan.FromSeconds(3)); }
                catch (AbandonedMutexException) { held = true; }
                if (!held)
                {
                    return null;
                }
                var file = Read(path);
                var record = file.Repeats.FirstOrDefault(r => r.Signature == signature);
                if (record is null)
                {
                    if (create is null)
                    {
                        return null;
                    }
                    record = create();
                    file.Repeats.Add(record);
                }
                change(record);
                // Sorting by LastUtc, newest first, and keeping MaxRecords drops the least
                // recently built records once the file passes that count.
                file.Repeats = file.Repeats.OrderByDescending(r => r.LastUtc).Take(MaxRecords).ToList();
                TeklaMcpServer.Services.Sharing.SharedWrite.WriteFileAtomic(path, JsonSerializer.Serialize(file, Json));
                return record;
            }
            finally
            {
                // Released only when held, because releasing a mutex this thread does not own
                // throws.
                if (held)
                {
                    mutex.ReleaseMutex();
                }
            }
        }
        catch (Exception)
        {
            // Any error, including a failed write, is swallowed, so callers see failure only as a
            // null result.
            return null;
        }
    }

    /// <summary>
    /// A missing file or one with invalid JSON reads as an empty file; other I/O errors propagate
    /// to the caller's catch.
    /// </summary>
    private static ConnectionRepeatFile Read(string path)
    {
        if (!File.Exists(path))
        {
            return new ConnectionRepeatFile();
        }
        try
        {
            // A file holding JSON null deserialises to null and is also replaced with an empty
            // file.
            return JsonSerializer.Deserialize<ConnectionRepeatFile>(File.ReadAllText(path), Json) ?? new ConnectionRepeatFile();
        }
        catch (JsonException)
        {
            return new ConnectionRepeatFile();
        }
    }

    /// <summary>The first 16 hex digits of SHA-256 of the upper-cased path: enough to give each
    /// repeats file its own mutex name.</summary>
    private static string HashOf(string text)
    {
        using var hash = SHA256.Create();
        // Upper-casing first makes paths that differ only in case share one mutex.
        return string.Concat(hash.ComputeHash(Encoding.UTF8.GetBytes(text.ToUpperInvariant())).Take(8).Select(b => b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Reading accepts property names in any case; writing uses indented camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>What the choices in this family are called, for the question at the end.</summary>
    public static string KindWords(string tool, LibraryComponentInfo? component = null) => tool switch
    {
        "obdedor_build_end_plate_connection" => "End plate",
        "obdedor_build_beam_to_beam_connection" => "Beam to beam",
        "obdedor_build_fin_plate_connection" => "Fin plate",
        "obdedor_build_plate_connection" => "Plates and bolts",
        "obdedor_build_splice_connection" => "Splice",
        "obdedor_build_gusset_connection" => "Gusset",
        "obdedor_build_base_plate_connection" => "Base plate",
        "obdedor_build_cap_plate_connection" => "Cap plate",
        "obdedor_insert_component" => component?.Kind switch { "detail" => "Tekla detail", "component" => "Tekla component", _ => "Tekla connection" },
        "obdedor_run_plan" => "Hand-made joint",
        _ => tool
    };

    /// <summary>A name that reads like what it does and will not step on one that is already saved.</summary>
    public static string SuggestName(string tool, string? primaryProfile, string? secondaryProfile, IEnumerable<string> taken)
    {
        // Any other tool, including component insertion and the plan runner, gets the prefix
        // "CONN".
        var prefix = tool switch
        {
            "obdedor_build_end_plate_connection" => "EP",
            "obdedor_build_beam_to_beam_connection" => "BB",
            "obdedor_build_fin_plate_connection" => "FIN",
            "obdedor_build_plate_connection" => "PL",
            "obdedor_build_splice_connection" => "SPL",
            "obdedor_build_gusset_connection" => "GUS",
            "obdedor_build_base_plate_connection" => "BASE",
            "obdedor_build_cap_plate_connection" => "CAP",
            _ => "CONN"
        };
        // Empty words are left out, so an end plate with primary "IPE 300" and no secondary gives
        // "EP-IPEx300".
        var parts = new[] { prefix, SafeWord(primaryProfile), SafeWord(secondaryProfile) }.Where(w => w.Length > 0);
        var baseName = string.Join("-", parts);
        // The cut to 75 characters happens before any numeric suffix, so a suffixed name can be
        // longer than 75.
        if (baseName.Length > 75)
        {
            baseName = baseName[..75];
        }
        // Taken names compare ignoring case, so "EP-HEA200" also blocks "ep-hea200". The loop then
        // tries "-2", "-3" and so on until a name is free.
        var used = new HashSet<string>(taken, StringComparer.OrdinalIgnoreCase);
        if (!used.Contains(baseName))
        {
            return baseName;
        }
        for (var n = 2; ; n++)
        {
            var candidate = baseName + "-" + n.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!used.Contains(candidate))
            {
                return candidate;
            }
        }
    }

    /// <summary>
    /// Letters, digits, '.', '_' and '+' are kept, and every other character, spaces included,
    /// becomes 'x': "PL10*200" gives "PL10x200".
    /// </summary>
    private static string SafeWord(string? profile)
    {
        var text = new StringBuilder();
        foreach (var character in (profile ?? string.Empty).Trim())
        {
            text.Append(char.IsLetterOrDigit(character) || character == '.' || character == '_' ? character : character == '+' ? '+' : 'x');
        }
        return text.ToString();
    }

    /// <summary>The builder's arguments as readable lines for the preview, capped so one nested input
    /// cannot make the message enormous.</summary>
    public static List<string> ArgumentLines(IReadOnlyDictionary<string, JsonElement> arguments, int max = 200)
    {
        var lines = new List<string>();
        foreach (var pair in arguments.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            AddLines(pair.Key, pair.Value, lines, max);
        }
        return lines;
    }

    /// <summary>
    /// Flattens nested values into "path = value" lines. The limit is checked at the start of each
    /// call, so the list never grows past max.
    /// </summary>
    private static void AddLines(string path, JsonElement value, List<string> lines, int max)
    {
        if (lines.Count >= max)
        {
            return;
        }
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var pair in value.EnumerateObject())
                {
                    // Nested keys are joined with dots, as in "bolts.size = 20".
                    AddLines($"{path}.{pair.Name}", pair.Value, lines, max);
                }
                break;
            // An array holding only scalars becomes one comma-joined line, as in "spacing = 70,
            // 70".
            case JsonValueKind.Array when value.EnumerateArray().All(v => v.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array)):
                lines.Add($"{path} = {string.Join(", ", value.EnumerateArray().Select(Scalar))}");
                break;
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in value.EnumerateArray())
                {
                    // An array holding any object or array is expanded per item with its index, as
                    // in "plates[0].thickness = 10".
                    AddLines($"{path}[{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}]", item, lines, max);
                    index++;
                }
                break;
            default:
                lines.Add($"{path} = {Scalar(value)}");
                break;
        }
    }

    /// <summary>
    /// Strings appear without quotes and a null string as empty; other scalars use raw JSON, so
    /// true and 12.5 appear as written.
    /// </summary>
    private static string Scalar(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.GetRawText();
}
