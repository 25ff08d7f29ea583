/*
 * Builds a DrawingProfile from the drawings read and the settings files found. Drawings are
 * grouped by type and name into families, except GA drawings, which are pooled into one family
 * placed first. Each family gets its leading sheets, scales and view sets, ranges, outliers,
 * examples and matching settings files; notes about the whole profile are added last. The same
 * profile can then be reduced to one line per family, compared with another model's profile, or
 * copied and cut down to fit a character budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Learn
{
  /// <summary>
  /// Turns the drawings read from a model and the drawing settings files saved under it into a
  /// DrawingProfile: what the model's drawings look like, family by family.
  ///
  /// A family is a drawing type together with a drawing name. Every GA drawing goes into one
  /// family of its own.
  /// </summary>
  public static class DrawingProfileBuilder
  {
    /// <summary>The share of a family's drawings its leading value needs before the others count as outliers.</summary>
    public const double PatternShare = 0.8;
    /// <summary>The share both models need before a shared leading value counts as the same.</summary>
    public const double SameShare = 0.6;
    /// <summary>The order of the main views in a view set and in looking for a drawing's scale.</summary>
    private static readonly string[] ViewOrder =
      new[] { "FrontView", "TopView", "BackView", "BottomView", "EndView", "ModelView", "3DView" };
    /// <summary>
    /// The cap applies to all outlier rows of a family together, across the sheet, scale and view
    /// checks.
    /// </summary>
    private const int MaxOutliers = 12;
    /// <summary>
    /// Caps the profile, mark-content and text lists of each family after they are sorted by count,
    /// so only the most frequent are kept.
    /// </summary>
    private const int TopListed = 8;
    private const int MaxExamples = 3;

    /// <summary>The profile of the drawings read, with the settings files found under the model
    /// and the drawings that were left out.</summary>
    public static DrawingProfile Build(
        string model, string learnedUtc, int drawingsInModel,
        IReadOnlyList<DrawingReadout> readouts,
        IReadOnlyList<DrawingSettingsFile> settings, IReadOnlyList<string> leftOut)
    {
      var profile = new DrawingProfile
      {
        Model = model,
        LearnedUtc = learnedUtc,
        DrawingsInModel = drawingsInModel,
        DrawingsRead = readouts.Count,
        DrawingsReadDeep = readouts.Count(r => r.ReadInFull),
        LeftOut = leftOut.ToList(),
        Settings = settings.ToList(),
      };
      // Families are ordered by type rank, then by size (largest first), then by name. A type
      // missing from the rank list ranks 0, like G, so such families sort ahead of assembly
      // families.
      foreach (var group in readouts
          .GroupBy(r => (r.Type, r.Name))
          .OrderBy(g => TypeRank(g.Key.Type))
          .ThenByDescending(g => g.Count())
          .ThenBy(g => g.Key.Name, StringComparer.Ordinal))
      {
        // GA groups are skipped here because every GA drawing goes into the single pooled family
        // added below.
        if (group.Key.Type == "G") continue;
        profile.Families.Add(Family(group.Key.Type, group.Key.Name, group.ToList(), settings));
      }
      // the GA practice, across every GA sheet
      var gas = readouts.Where(r => r.Type == "G").OrderBy(r => NaturalKey(r.Mark), StringComparer.Ordinal).ToList();
      // The GA drawings were ordered by natural mark order (B9 before B12), which sets the order
      // of GaSheets and of the GA family's examples.
      if (gas.Count > 0)
      {
        // Inserting at index 0 puts the GA family first, whatever the sort above gave.
        profile.Families.Insert(0, Family("G", "(every GA)", gas, settings));
        profile.GaSheets = gas.Select(GaSheet).ToList();
        // Each printed GA view with a scale is counted as kind plus scale, such as "plan 1:100",
        // across all GA sheets.
        profile.GaScales = Counted(gas.SelectMany(PrintedViews)
          .Where(v => v.Scale.HasValue).Select(v => GaViewKind(v) + " " + ScaleText(v.Scale.Value)));
      }
      // Notes run last because they read the finished families' SettingsFiles.
      profile.Notes = ProfileNotes(profile, readouts, settings);
      return profile;
    }

    #region one family
    /// <summary>The views of a drawing that are printed on its sheet.</summary>
    public static IEnumerable<DrawingViewReadout> PrintedViews(DrawingReadout readout)
    {
      // OnSheet is nullable: only an explicit false leaves a view out, so a view with an unknown
      // placement counts as printed.
      return readout.Views.Where(v => v.OnSheet != false);
    }

    /// <summary>The view set of a drawing: its printed main views in the usual order, sections
    /// and details left out.</summary>
    public static string ViewSet(DrawingReadout readout)
    {
      // Views without a type count as "?". Types are deduplicated, and types not in ViewOrder sort
      // after the known ones, by name. For example, FrontView, SectionView, TopView and FrontView
      // give "Front+Top".
      var set = PrintedViews(readout).Select(v => v.ViewType ?? "?")
        .Where(t => t != "SectionView" && t != "DetailView").Distinct(StringComparer.Ordinal)
        .OrderBy(t => { var i = Array.IndexOf(ViewOrder, t); return i < 0 ? int.MaxValue : i; })
        .ThenBy(t => t, StringComparer.Ordinal).ToList();
      // The "View" suffix comes off only when something is left, so "3DView" becomes "3D" and a
      // bare "View" stays as it is.
      var name = string.Join("+", set.Select(t => t.EndsWith("View", StringComparison.Ordinal) && t.Length > 4
        ? t.Substring(0, t.Length - 4) : t));
      return name.Length > 0 ? name : "(no main view)";
    }

    /// <summary>A scale as text: 1:20 or 1:27.47.</summary>
    public static string ScaleText(double scale)
    {
      // "0.##" rounds to two decimals and drops trailing zeros, so 20 gives 1:20 and 27.4666 gives
      // 1:27.47; the invariant culture keeps a dot as the decimal mark.
      return "1:" + scale.ToString("0.##", CultureInfo.InvariantCulture);
    }

    private static int TypeRank(string type)
    {
      return Math.Max(0, Array.IndexOf(new[] { "G", "A", "C", "M", "W" }, type));
    }

    private static DrawingFamily Family(
        string type, string name, List<DrawingReadout> drawings, IReadOnlyList<DrawingSettingsFile> settings)
    {
      // Sections and details are counted per drawing, and Range turns those counts into min,
      // median and max. In LengthBySheet, sheets are listed from most to fewest drawings, and the
      // median is the upper middle of the sorted lengths.
      var family = new DrawingFamily
      {
        Type = type,
        Name = name,
        Count = drawings.Count,
        DeepRead = drawings.Count(d => d.ReadInFull),
        Issued = drawings.Count(d => d.Issued),
        EditedAfterCreate = drawings.Count(d => d.EditedAfterCreate),
        Sheets = Counted(drawings.Select(d => d.Sheet)),
        Scales = Counted(drawings.Select(MainScale).Where(s => s.HasValue)
          .Select(s => ScaleText(s.Value))),
        ViewSets = Counted(drawings.Select(ViewSet)),
        Sections = Range(drawings.Select(d => (double)PrintedViews(d).Count(v => v.ViewType == "SectionView"))),
        Details = Range(drawings.Select(d => (double)PrintedViews(d).Count(v => v.ViewType == "DetailView"))),
        Roles = Counted(drawings.Select(d => d.Main?.Role).Where(r => !string.IsNullOrEmpty(r)).Select(r => r)),
        Profiles = Counted(drawings.Select(d => d.Main?.Profile).Where(p => !string.IsNullOrEmpty(p)).Select(p => p))
          .Take(TopListed).ToList(),
        ViewSettingsSeen = Counted(drawings.SelectMany(d => d.ViewSettingsSeen ?? new List<string>())),
        ViewsOffSheet = drawings.Sum(d => d.Views.Count(v => v.OnSheet == false)),
      };
      // the main part's length per sheet size; drawings without one are left out
      family.LengthBySheet = drawings
        .Where(d => d.Main?.LengthMm is > 0)
        .GroupBy(d => d.Sheet)
        .Select(g => new { Sheet = g.Key, Lengths = g.Select(d => d.Main!.LengthMm!.Value).OrderBy(v => v).ToList() })
        .OrderByDescending(g => g.Lengths.Count)
        .Select(g => new DrawingSheetLength { Sheet = g.Sheet, Count = g.Lengths.Count,
          MinMm = g.Lengths[0], MedianMm = g.Lengths[g.Lengths.Count / 2], MaxMm = g.Lengths[g.Lengths.Count - 1] })
        .ToList();
      // Marks, dimensions, mark contents and texts are only taken from drawings read in full. With
      // none, these fields are not set here, which is why Summary checks Marks for null.
      var deep = drawings.Where(d => d.ReadInFull).ToList();
      if (deep.Count > 0)
      {
        // A drawing's real marks are summed over the contents of its printed views, and the
        // per-drawing totals become a range.
        family.Marks = Range(deep.Select(d => (double)PrintedContents(d).Sum(c => c.MarksReal)));
        family.DimensionSets = Range(deep.Select(d => (double)PrintedContents(d).Sum(c => c.Dimensions?.Sets ?? 0)));
        // Marks are keyed by content, plus " on X" when On is set, so the same content on
        // different targets counts apart; counts are summed, not entries.
        family.MarkContents = deep.SelectMany(PrintedContents).SelectMany(c => c.Marks ?? new List<DrawingMarkKind>())
          .GroupBy(m => m.Content + (m.On == null ? string.Empty : " on " + m.On))
          .Select(g => new DrawingNamedCount { Name = g.Key, Count = g.Sum(m => m.Count) })
          .OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal).Take(TopListed).ToList();
        family.Texts = Counted(deep.SelectMany(d => d.Texts ?? new List<string>())).Take(TopListed).ToList();
      }
      // A settings file belongs to the family when it has no problem, is not a view file, has the
      // kind matching the type letter, and its trimmed description equals the family name,
      // ignoring case.
      family.SettingsFiles = settings
        .Where(s => s.Problem == null && s.Kind != "view" && s.Kind == KindOf(type)
          && string.Equals((s.Description ?? string.Empty).Trim(), name, StringComparison.OrdinalIgnoreCase))
        .Select(s => s.File).ToList();
      // Outliers and examples read the leading Sheets, Scales and ViewSets, so those must be
      // filled first.
      family.Outliers = Outliers(family, drawings);
      family.Examples = Examples(family, drawings);
      return family;
    }

    private static IEnumerable<DrawingViewContent> PrintedContents(DrawingReadout readout)
    {
      return PrintedViews(readout).Where(v => v.Content != null).Select(v => v.Content!);
    }

    /// <summary>
    /// Maps a drawing type letter to the Kind used by settings files; an unknown letter gives "?".
    /// </summary>
    private static string KindOf(string type)
    {
      switch (type)
      {
        case "A": return "assembly";
        case "W": return "part";
        case "G": return "GA";
        case "C": return "castUnit";
        case "M": return "multi";
        default: return "?";
      }
    }

    /// <summary>The scale of a drawing: that of the first printed view in the usual view order
    /// that has one, else that of any printed view with a scale.</summary>
    public static double? MainScale(DrawingReadout readout)
    {
      // Only printed views with a scale are considered. For example, an unscaled front view, a top
      // view at 20 and a section at 10 give 20 from the top view. If only the section has a scale,
      // its scale is used; with no scaled view the result is null.
      var views = PrintedViews(readout).Where(v => v.Scale.HasValue).ToList();
      foreach (var type in ViewOrder)
      {
        var view = views.FirstOrDefault(v => v.ViewType == type);
        if (view != null) return view.Scale;
      }
      return views.FirstOrDefault()?.Scale;
    }
    #endregion

    #region the pattern and its gaps
    /// <summary>Up to MaxExamples marks spread over the drawings that follow the family's leading
    /// sheet, scale and view set (every drawing for the GA family), deep-read ones first.</summary>
    private static List<string> Examples(DrawingFamily family, List<DrawingReadout> drawings)
    {
      // The leading values are the first entries of the counted lists; a family with an empty list
      // gives null, and then no drawing's value matches it.
      var sheet = family.Sheets.FirstOrDefault()?.Name;
      var scale = family.Scales.FirstOrDefault()?.Name;
      var views = family.ViewSets.FirstOrDefault()?.Name;
      // A GA family takes all its drawings. Otherwise a drawing must match the leading sheet,
      // scale text and view set. Drawings are ordered by Deep descending, then natural mark order.
      var following = (family.Type == "G"
          ? drawings
          : drawings.Where(d => d.Sheet == sheet && (MainScale(d) is double s ? ScaleText(s) : null) == scale && ViewSet(d) == views)
        ).OrderByDescending(d => d.Deep).ThenBy(d => NaturalKey(d.Mark), StringComparer.Ordinal).ToList();
      var take = Math.Min(MaxExamples, following.Count);
      // Picks evenly spaced positions: with 10 following and 3 taken, indices 0, 3 and 6. With
      // none following, take is 0 and the list is empty.
      return Enumerable.Range(0, take).Select(i => following[i * following.Count / take].Mark).ToList();
    }

    /// <summary>The drawings that differ from a clear pattern (a leading value held by at least
    /// PatternShare of the family) in sheet, scale or view set, up to MaxOutliers lines.</summary>
    private static List<string> Outliers(DrawingFamily family, List<DrawingReadout> drawings)
    {
      var rows = new List<string>();
      void vet(List<DrawingNamedCount> counts, Func<DrawingReadout, string?> value, string what)
      {
        // A check needs at least two distinct values and a leader held by at least 80% of the
        // family. For example, with 8 of 10 drawings on A3, 8 ≥ 8, so the two others are listed.
        if (counts.Count < 2 || counts[0].Count < family.Count * PatternShare) return;
        foreach (var d in drawings)
        {
          var actual = value(d);
          // Drawings with no value for the check, such as no scale, are never outliers. Once 12
          // rows exist, later drawings and later checks add nothing.
          if (actual != null && actual != counts[0].Name && rows.Count < MaxOutliers)
            rows.Add(d.Mark + ": " + what + " " + actual + ", the rest " + counts[0].Name);
        }
      }
      // Checks run in the order sheet, scale, views, so sheet outliers fill the shared cap first.
      vet(family.Sheets, d => d.Sheet, "sheet");
      vet(family.Scales, d => { var s = MainScale(d); return s.HasValue ? ScaleText(s.Value) : null; }, "scale");
      vet(family.ViewSets, ViewSet, "views");
      return rows;
    }

    /// <summary>A GA sheet as read: its mark, name and sheet size, its printed views ordered by
    /// kind and label, how many views are off the sheet, and its texts.</summary>
    private static DrawingGaSheet GaSheet(DrawingReadout readout)
    {
      // Printed views are sorted by designer kind (plan first, 3D last), then by label.
      // ViewsOffSheet counts only views explicitly off the sheet.
      return new DrawingGaSheet
      {
        Mark = readout.Mark,
        Name = readout.Name,
        Sheet = readout.Sheet,
        ViewsOffSheet = readout.Views.Count(v => v.OnSheet == false),
        Views = PrintedViews(readout).OrderBy(v => GaKindRank(v)).ThenBy(v => v.Label, StringComparer.Ordinal).ToList(),
        Texts = readout.Texts,
      };
    }

    /// <summary>What a GA view is, named the way a designer names it.</summary>
    public static string GaViewKind(DrawingViewReadout view)
    {
      // The view type decides first, so a section that faces a plan is still a section; otherwise
      // Facing gives plan or elevation, and anything else is "view".
      switch (view.ViewType)
      {
        case "SectionView": return "section";
        case "DetailView": return "detail";
        case "3DView": return "3D";
      }
      switch (view.Facing)
      {
        case "plan": return "plan";
        case "elevation": return "elevation";
        default: return "view";
      }
    }

    private static int GaKindRank(DrawingViewReadout view)
    {
      // Every value GaViewKind returns is in this list, so the rank is never -1.
      return Array.IndexOf(new[] { "plan", "elevation", "view", "section", "detail", "3D" }, GaViewKind(view));
    }

    private static List<string> ProfileNotes(
        DrawingProfile profile, IReadOnlyList<DrawingReadout> readouts, IReadOnlyList<DrawingSettingsFile> settings)
    {
      var notes = new List<string>();
      // This note appears only when some drawings were read without their full contents.
      if (profile.DrawingsReadDeep < profile.DrawingsRead)
        notes.Add(string.Format(
          "Marks, dimensions and texts were read on {0} of {1} drawings " +
          "(every GA, a spread over the marks of each other family); sheets, scales and views on all.",
          profile.DrawingsReadDeep, profile.DrawingsRead));
      // With no GA drawing read, the GA-settings note is not given, since there is nothing to
      // compare it with.
      if (!readouts.Any(r => r.Type == "G"))
        notes.Add("This scope holds no GA drawing, so there is no GA practice to learn from it.");
      else if (!settings.Any(s => s.Kind == "GA"))
        notes.Add("The model has no saved GA settings file: its GA practice is only in the sheets (gaSheets).");
      // Every non-GA family that no settings file matched gets a note.
      foreach (var family in profile.Families.Where(f => f.Type != "G" && f.SettingsFiles.Count == 0))
        notes.Add(string.Format(
          "No saved settings file describes itself as {0} ({1} {2} drawing(s)): these drawings " +
          "cannot be made again from a file of this model alone.", family.Name, family.Count, TypeWord(family.Type)));
      // Settings files that have a problem are reported here, not matched to any family.
      notes.AddRange(settings.Where(s => s.Problem != null).Select(s => s.File + ": " + s.Problem + "."));
      // This caution is always added, as the last note.
      notes.Add("What was done, not whether it is right: approve the pattern with the people who drew it before following it.");
      return notes;
    }

    /// <summary>
    /// Unlike KindOf, this wording is for people, and an unknown type shows its own letter.
    /// </summary>
    private static string TypeWord(string type)
    {
      switch (type)
      {
        case "A": return "assembly";
        case "W": return "single-part";
        case "G": return "GA";
        case "C": return "cast unit";
        case "M": return "multi";
        default: return type;
      }
    }
    #endregion

    #region helpers
    private static List<DrawingNamedCount> Counted(IEnumerable<string> values)
    {
      // The comparison is exact and case-sensitive. Sorting by count, then name, makes the first
      // entry the leading value, with ties settled by name. For example, A3, A2, A3 gives A3 2,
      // then A2 1.
      return values.GroupBy(v => v).Select(g => new DrawingNamedCount { Name = g.Key, Count = g.Count() })
        .OrderByDescending(c => c.Count).ThenBy(c => c.Name, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Returns null for no values. The median is the upper middle, so 1, 2, 3, 4 gives 3.
    /// </summary>
    private static DrawingRange? Range(IEnumerable<double> values)
    {
      var sorted = values.OrderBy(v => v).ToList();
      return sorted.Count > 0
        ? new DrawingRange { Min = sorted[0], Median = sorted[sorted.Count / 2], Max = sorted[sorted.Count - 1] }
        : null;
    }

    private static string NaturalKey(string mark)
    {
      // Each run of digits is padded to eight places, so B9 becomes B00000009 and sorts ordinally
      // before B00000012. Longer runs are left as they are.
      return Regex.Replace(mark, @"\d+", m => m.Value.PadLeft(8, '0'), RegexOptions.CultureInvariant);
    }
    #endregion

    #region summary
    /// <summary>The profile as one line per family, for a prompt that has no room for JSON.</summary>
    public static List<string> Summary(DrawingProfile profile)
    {
      var lines = new List<string>();
      foreach (var family in profile.Families)
      {
        var line = new StringBuilder();
        line.Append(family.Type).Append(' ').Append(family.Name).Append(": ")
          .Append(family.Count.ToString(CultureInfo.InvariantCulture)).Append(" drawing(s), ");
        // Each part shows up to the three leading values with their share of the family's count.
        line.Append(Top(family.Sheets, family.Count)).Append("; ").Append(Top(family.Scales, family.Count))
          .Append("; views ").Append(Top(family.ViewSets, family.Count));
        // Sections are shown only when some drawing has at least one.
        if (family.Sections is { Max: > 0 })
          line.Append(FormattableString.Invariant($"; sections {family.Sections.Min:0}-{family.Sections.Max:0}"));
        // The medians come from the drawings read in full only, and the text says how many those
        // were.
        if (family.Marks != null)
          line.Append(FormattableString.Invariant(
            $"; real marks about {family.Marks.Median:0}, dimension sets about {(family.DimensionSets?.Median ?? 0):0} (on {family.DeepRead} read in full)"));
        if (family.Issued > 0)
          line.Append("; ").Append(family.Issued.ToString(CultureInfo.InvariantCulture)).Append(" issued");
        lines.Add(line.Append('.').ToString());
      }
      return lines;
    }

    private static string Top(List<DrawingNamedCount> counts, int total)
    {
      // With a total of 7 of 10 on A3, this gives "A3 70%"; more than three values add ", ...". A
      // total of 0 shows names without percentages.
      if (counts.Count == 0) return "(none)";
      var shown = counts.Take(3)
        .Select(c => total > 0 ? string.Format("{0} {1}%", c.Name, Percent(c.Count, total)) : c.Name);
      return string.Join(", ", shown) + (counts.Count > 3 ? ", ..." : string.Empty);
    }

    private static int Percent(int part, int whole)
    {
      // Math.Round uses banker's rounding by default, so 1 of 8 (12.5) gives 12.
      return (int)Math.Round(100.0 * part / whole);
    }
    #endregion

    #region comparison
    /// <summary>What the two models' drawing families share and where they differ, in words.</summary>
    public static (List<string> Same, List<string> Different) Compare(DrawingProfile a, DrawingProfile b)
    {
      var same = new List<string>();
      var different = new List<string>();
      foreach (var family in a.Families)
      {
        // Families are matched on type and on name ignoring case; the first match in b is used.
        var other = b.Families.FirstOrDefault(f => f.Type == family.Type &&
          string.Equals(f.Name, family.Name, StringComparison.OrdinalIgnoreCase));
        if (other == null)
        {
          different.Add(string.Format("{0} {1}: only in {2} ({3}).", family.Type, family.Name, a.Model, family.Count));
          continue;
        }
        void vet(string what, List<DrawingNamedCount> x, List<DrawingNamedCount> y)
        {
          // Only the leading value of each side is compared; if either list is empty, nothing is
          // said for that aspect.
          var lead = x.FirstOrDefault()?.Name;
          var other2 = y.FirstOrDefault()?.Name;
          if (lead == null || other2 == null) return;
          // The same means the same leading value, held by at least 60% on each side. For example,
          // 7 of 10 and 3 of 5 give 7 ≥ 6 and 3 ≥ 3, reported as 70% and 60%.
          if (lead == other2 && x[0].Count >= family.Count * SameShare && y[0].Count >= other.Count * SameShare)
            same.Add(string.Format("{0} {1}: {2} {3} ({4}% and {5}%).",
              family.Type, family.Name, what, lead, Percent(x[0].Count, family.Count), Percent(y[0].Count, other.Count)));
          else if (lead == other2)
            different.Add(string.Format(
              "{0} {1}: {2} {3} leads in both but is no clear pattern ({4}% and {5}%).",
              family.Type, family.Name, what, lead, Percent(x[0].Count, family.Count), Percent(y[0].Count, other.Count)));
          else
            different.Add(string.Format(
              "{0} {1}: {2} {3} in {4} ({5}%), {6} in {7} ({8}%).",
              family.Type, family.Name, what, lead, a.Model, Percent(x[0].Count, family.Count),
              other2, b.Model, Percent(y[0].Count, other.Count)));
        }
        vet("sheet", family.Sheets, other.Sheets);
        vet("scale", family.Scales, other.Scales);
        vet("views", family.ViewSets, other.ViewSets);
      }
      // Families of b with no match in a are reported after all of a's families.
      different.AddRange(b.Families
        .Where(f => !a.Families.Any(x => x.Type == f.Type && string.Equals(x.Name, f.Name, StringComparison.OrdinalIgnoreCase)))
        .Select(f => string.Format("{0} {1}: only in {2} ({3}).", f.Type, f.Name, b.Model, f.Count)));
      return (same, different);
    }
    #endregion

    #region fitting
    /// <summary>A copy of the profile, narrowed to one family if one is asked for, cut until its JSON
    /// fits in maxChars: the parts that say least come off first, and every cut is listed.</summary>
    public static (DrawingProfile Profile, List<string> Left) Fit(DrawingProfile profile, string? family, int maxChars)
    {
      // Serializing and reading back gives a separate copy, so the cuts below leave the caller's
      // profile as it was.
      var copy = JsonSerializer.Deserialize<DrawingProfile>(DrawingProfileStore.Serialize(profile), DrawingProfileStore.Options)!;
      var cuts = new List<string>();
      if (!string.IsNullOrWhiteSpace(family))
      {
        var wanted = family!.Trim();
        // "GA" selects the pooled G family; any other value selects families by name, ignoring
        // case.
        var isGa = string.Equals(wanted, "GA", StringComparison.OrdinalIgnoreCase);
        copy.Families = copy.Families.Where(f =>
          (isGa && f.Type == "G") || string.Equals(f.Name, wanted, StringComparison.OrdinalIgnoreCase)).ToList();
        if (!isGa) copy.GaSheets = new List<DrawingGaSheet>();
        // Only the settings files the remaining families name are kept, matched on file name
        // ignoring case.
        var names = new HashSet<string>(copy.Families.SelectMany(f => f.SettingsFiles), StringComparer.OrdinalIgnoreCase);
        copy.Settings = copy.Settings.Where(s => names.Contains(s.File)).ToList();
      }
      // The size is measured on the serialized JSON again each time it is checked, so each cut is
      // judged after the ones before it.
      bool tooBig() => DrawingProfileStore.Serialize(copy).Length > maxChars;
      // A cut runs and is recorded only while the copy is still too big, so the order below
      // decides what goes first.
      void cut(string what, Action action) { if (tooBig()) { action(); cuts.Add(what); } }
      cut("the settings files (ask with family)", () => copy.Settings = new List<DrawingSettingsFile>());
      cut("each GA view's mark and member lists", () => { foreach (var view in copy.GaSheets.SelectMany(s => s.Views).Where(v => v.Content != null)) { view.Content!.Marks = null; view.Content.MarkedMembers = null; } });
      cut("the GA sheets' views (ask with family=GA and a larger maxChars)", () => { foreach (var sheet in copy.GaSheets) { sheet.Views = new List<DrawingViewReadout>(); sheet.Texts = null; } });
      cut("each family's outliers and profiles", () => { foreach (var f in copy.Families) { f.Outliers = new List<string>(); f.Examples = new List<string>(); f.Profiles = new List<DrawingNamedCount>(); } });
      cut("each family's marks, texts, lengths and roles (ask with family)", () => { foreach (var f in copy.Families) { f.MarkContents = new List<DrawingNamedCount>(); f.Texts = new List<DrawingNamedCount>(); f.LengthBySheet = new List<DrawingSheetLength>(); f.Roles = new List<DrawingNamedCount>(); f.ViewSettingsSeen = new List<DrawingNamedCount>(); f.SettingsFiles = new List<string>(); } });
      cut("the GA sheet list and the notes", () => { copy.GaSheets = new List<DrawingGaSheet>(); copy.GaScales = new List<DrawingNamedCount>(); copy.LeftOut = new List<string>(); copy.Notes = new List<string>(); });
      // Families are then dropped from the end, the least-ranked ones first, but one always stays,
      // so the result can still exceed maxChars.
      var originalFamilies = copy.Families.Count;
      while (copy.Families.Count > 1 && tooBig()) copy.Families.RemoveAt(copy.Families.Count - 1);
      if (copy.Families.Count < originalFamilies)
        cuts.Add(string.Format("{0} of {1} families (ask for them with family)", originalFamilies - copy.Families.Count, originalFamilies));
      return (copy, cuts);
    }
    #endregion
    }
}
