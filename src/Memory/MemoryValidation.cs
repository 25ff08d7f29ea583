using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TeklaMcpServer.SavedTools;

namespace TeklaMcpServer.Memory;

/// <summary>Checks a memory entry before it is saved. The model writes these entries itself,
/// so every rule here is a guard against something an AI produces carelessly.</summary>
public static class MemoryValidation
{
    /// <summary>
    /// Ids are exactly eight characters from 0-9 and a-f; uppercase hex fails the match.
    /// </summary>
    private static readonly Regex IdPattern = new Regex("^[0-9a-f]{8}$", RegexOptions.CultureInvariant);

    // How many notes each scope may hold.
    public const int MaxUserEntries = 500;
    public const int MaxProjectEntries = 1000;

    /// <summary>Which scope cap applies. A project note competes only with its own model's
    /// other notes, so it gets the wider allowance.</summary>
    public static int CapFor(string scope) => scope == "project" ? MaxProjectEntries : MaxUserEntries;

    // How long a note can be, by what it is. The session-end handoff gets a longer allowance
    // than the other kinds.
    public const int MaxTextChars = 600;
    public const int MaxHandoffChars = 1200;
    public const int MaxTags = 8;
    public const int MaxTagChars = 40;
    public const int MaxCallIds = 20;
    public const int MaxObjects = 50;
    public const int MaxRefs = 10;
    public const int MaxRefChars = 200;
    public const int MaxItemChars = 64;
    public const int MaxModelChars = 200;
    public const int MaxClientChars = 120;

    /// <summary>The ceiling on the text for a given kind.</summary>
    public static int MaxTextFor(string? kind) => kind == "handoff" ? MaxHandoffChars : MaxTextChars;

    /// <summary>A note id is eight lowercase hex characters.</summary>
    public static bool IsWellFormedId(string? id) => id != null && IdPattern.IsMatch(id);

    /// <summary>Every problem with <paramref name="entry"/>. An empty list means it is saveable.
    /// Problems are reported all at once so a bad note is fixed in one edit, not five.</summary>
    public static List<string> Validate(MemoryEntry entry)
    {
        List<string> problems = new List<string>();
        // Without a usable id, messages say "note" rather than "note " followed by nothing.
        string label = string.IsNullOrEmpty(entry.Id) ? "note" : "note " + entry.Id;

        if (!IsWellFormedId(entry.Id))
            problems.Add(label + ": id must be 8 lowercase hex characters.");
        if (!MemoryScopes.All.Contains(entry.Scope))
            problems.Add(label + ": scope must be " + string.Join(" or ", MemoryScopes.All) + ".");
        if (!MemoryKinds.All.Contains(entry.Kind))
            problems.Add(label + ": kind must be one of " + string.Join(", ", MemoryKinds.All) + ".");
        if (!MemorySources.All.Contains(entry.Source))
            problems.Add(label + ": source must be one of " + string.Join(", ", MemorySources.All) + ".");
        if (!MemoryStatuses.All.Contains(entry.Status))
            problems.Add(label + ": status must be active or archived.");
        // This is checked separately from CheckText below, because the model field is optional for
        // user notes.
        if (entry.Scope == "project" && string.IsNullOrWhiteSpace(entry.Model))
            problems.Add(label + ": a project note needs its model's name.");

        CheckText(problems, label, "text", entry.Text, MaxTextFor(entry.Kind), required: true, multiline: true);
        CheckText(problems, label, "model", entry.Model, MaxModelChars, required: false, multiline: false);
        CheckText(problems, label, "client", entry.Client, MaxClientChars, required: false, multiline: false);

        // A null tag list counts as no tags, not as an error.
        var tags = entry.Tags ?? new List<string>();
        if (tags.Count > MaxTags)
            problems.Add(string.Format("{0}: at most {1} tags ({2} given).", label, MaxTags, tags.Count));
        // Every tag is still checked even when there are too many, so all bad tags are reported in
        // one pass.
        foreach (string tag in tags)
            CheckText(problems, label, "tag '" + Short(tag) + "'", tag, MaxTagChars, required: true, multiline: false);

        var evidence = entry.Evidence;
        // Evidence is optional; each of its lists is skipped when null.
        if (evidence != null)
        {
            CheckList(problems, label, "evidence.callIds", evidence.CallIds, MaxCallIds, MaxItemChars);
            CheckList(problems, label, "evidence.objects", evidence.Objects, MaxObjects, MaxItemChars);
            CheckList(problems, label, "evidence.refs", evidence.Refs, MaxRefs, MaxRefChars);
        }
        if (entry.Uses < 0)
            problems.Add(label + ": uses cannot be negative.");
        return problems;
    }

    public static void CheckText(List<string> problems, string label, string field, string? value, int max, bool required, bool multiline)
    {
        // A blank or whitespace-only value is treated as missing. It returns before the length and
        // character checks, so an optional blank field raises nothing.
        if (value == null || value.Trim().Length == 0)
        {
            if (required) problems.Add(label + ": " + field + " is empty.");
            return;
        }
        // Length is measured in UTF-16 code units, so a character outside the BMP counts as two.
        if (value.Length > max)
            problems.Add(string.Format("{0}: {1} is {2} characters; at most {3}.", label, field, value.Length, max));
        // Characters that do not show on screen are rejected; see SavedToolValidation.
        var bad = SavedToolValidation.HiddenCharacter(value);
        if (bad != null)
            problems.Add(string.Format("{0}: {1} holds an invisible or text-direction character (U+{2:X4} at position {3}); remove it.",
                label, field, (int)value[bad.Value], bad.Value));
        // Tab, CR and LF pass only when multiline is set; everywhere else they count as control
        // characters.
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (!char.IsControl(c)) continue;
            // Newlines are permitted inside the note text and nowhere else.
            if (multiline && (c == '\n' || c == '\r' || c == '\t')) continue;
            problems.Add(string.Format("{0}: {1} holds a control character (U+{2:X4} at position {3}).", label, field, (int)c, i));
            // Only the first control character is reported, keeping one message per field.
            return;
        }
    }

    private static void CheckList(List<string> problems, string label, string field, List<string>? items, int maxItems, int maxChars)
    {
        if (items == null) return;
        if (items.Count > maxItems)
            problems.Add(string.Format("{0}: {1} has {2} items; at most {3}.", label, field, items.Count, maxItems));
        foreach (string item in items)
            CheckText(problems, label, field + " item '" + Short(item) + "'", item, maxChars, required: true, multiline: false);
    }

    /// <summary>
    /// Cuts a value to 20 characters plus "..." for use in a message label. For example, a
    /// 30-character tag shows as its first 20 characters and "...".
    /// </summary>
    private static string Short(string? text) => text == null ? string.Empty
        : text.Length <= MaxCallIds ? text
        : text.Substring(0, MaxCallIds) + "...";

    /// <summary>Collapses internal whitespace and case so that two notes worded the same way
    /// compare equal, for the duplicate check on save.</summary>
    public static string Normalize(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        // For example, "  Use  HEA\t200. " becomes "use hea 200.".
        string collapsed = Regex.Replace(text.Trim().ToLowerInvariant(), @"\s+", " ");
        // Trailing punctuation is ignored too, so "Use HEA 200." and "use hea 200" count as
        // duplicates.
        return collapsed.TrimEnd('.', '!', ' ', ';');
    }

    /// <summary>Trims, drops blanks, and removes case-insensitive duplicates from a tag list.</summary>
    public static List<string> CleanTags(IEnumerable<string>? tags)
    {
        var result = new List<string>();
        foreach (string? tag in tags ?? Array.Empty<string>())
        {
            string? clean = tag?.Trim();
            // The first spelling seen is kept, so ["Beam", "beam "] gives ["Beam"].
            if (!string.IsNullOrEmpty(clean) && !result.Contains(clean, StringComparer.OrdinalIgnoreCase))
                result.Add(clean);
        }
        return result;
    }
}
