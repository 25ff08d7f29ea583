using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Edits existing bolt groups in place: bolt properties and hole settings. Every change is tracked with its before and after
/// value so it can be read back and reverted.
/// </summary>
public static partial class BoltGroupEditOperations
{
    /// <summary>Edit the bolt groups behind <paramref name="guids"/>, run on the model's global plane.</summary>
    public static BoltGroupEditResultsDto Modify(
        Tekla.Structures.Model.Model model, List<string> guids,
        BoltGroupEditSpec spec, bool dryRun, bool commit, string? commitMessage,
        ILogger logger)
    {
        // All work runs inside GlobalPlane.Run so positions read and compared are in the model's
        // global coordinates.
        return GlobalPlane.Run(model, () => ModifyCore(model, guids, spec, dryRun, commit, commitMessage, logger));
    }

    /// <summary>Put a part back as it was after a failed Modify; report whether the restore verified.</summary>
    private static string Restore(Model model, BoltLayoutPlan layout, ILogger logger, string guid)
    {
        try
        {
            // A false from the layout restore is reported at once; the read-back is skipped
            // because the old layout was never applied.
            if (!BoltLayoutEditOperations.Restore(model, layout))
            {
                return "Putting the old layout back FAILED (Modify returned false): check the group in Tekla.";
            }
            var (ok, why) = BoltLayoutEditOperations.VerifyRestored(model, layout);
            return ok
                ? "The group was put back as it was (verified: its bolts are at their old positions)."
                : $"The group was put back, but the read-back says {why}: check it in Tekla.";
        }
        catch (Exception ex)
        {
            // An exception is logged and turned into a message so the caller can still report the
            // original failure.
            logger.LogWarning(ex, "restore bolt group guid={Guid} threw.", guid);
            return $"Putting the old layout back FAILED ({ex.Message}): check the group in Tekla.";
        }
    }

    /// <summary>What the spec would change. <paramref name="canonicalStandard"/> is used for the standard when given, else the spec's own value.</summary>
    private static List<Tracked> Plan(BoltGroup g, BoltGroupEditSpec spec, string? canonicalStandard)
    {
        var set = new List<Tracked>();
        void Track(string field, string before, string? after, Action<string> apply, Func<string> read)
        {
            // Ordinal and case-sensitive: a spec value differing only in case still counts as a
            // change. A null after means the spec left the field alone, so nothing is tracked.
            if (after != null && !string.Equals(before, after, StringComparison.Ordinal))
            {
                // Revert is a no-op when before is null, so a string field the model returned as
                // null stays at the new value after a revert.
                set.Add(new(field, before, after, () => apply(after), read, () =>
                {
                    if (before != null)
                    {
                        apply(before);
                    }
                }));
            }
        }
        void TrackNumber(string field, double before, double? after, Action<double> apply, Func<double> read)
        {
            // Numbers within 0.000001 of the current value count as unchanged, so a spec that
            // repeats the current size or length adds no entry.
            if (after.HasValue && Math.Abs(before - after.Value) > 0.000001)
            {
                // Before and After are stored formatted, so a read-back compares against the same
                // "0.###" text; 12.00049 and 12 both show as "12".
                set.Add(new(field, Fmt(before), Fmt(after.Value), () => apply(after.Value), () => Fmt(read()), () => apply(before)));
            }
        }
        void TrackBool(string field, bool before, bool? after, Action<bool> apply, Func<bool> read)
        {
            if (after.HasValue && before != after.Value)
            {
                set.Add(new(field, Bool(before), Bool(after.Value), () => apply(after.Value), () => Bool(read()), () => apply(before)));
            }
        }

        // The resolved catalog spelling wins over the raw spec text, so a spelling difference
        // alone is not reported as a change.
        Track("boltStandard",
            g.BoltStandard, canonicalStandard ?? spec.Standard,
            v => g.BoltStandard = v, () => g.BoltStandard);
        TrackNumber("boltSize", g.BoltSize, spec.Size, v => g.BoltSize = v, () => g.BoltSize);
        Track("boltType", TypeName(g.BoltType), spec.BoltType,
            v => g.BoltType = v == "workshop" ? BoltGroup.BoltTypeEnum.BOLT_TYPE_WORKSHOP : BoltGroup.BoltTypeEnum.BOLT_TYPE_SITE,
            () => TypeName(g.BoltType));
        TrackNumber("tolerance", g.Tolerance, spec.Tolerance, v => g.Tolerance = v, () => g.Tolerance);
        TrackNumber("cutLength", g.CutLength, spec.CutLength, v => g.CutLength = v, () => g.CutLength);
        TrackNumber("extraLength", g.ExtraLength, spec.ExtraLength, v => g.ExtraLength = v, () => g.ExtraLength);
        TrackBool("threadInMaterial", g.ThreadInMaterial == BoltGroup.BoltThreadInMaterialEnum.THREAD_IN_MATERIAL_YES,
            spec.ThreadInMaterial,
            v => g.ThreadInMaterial = v ? BoltGroup.BoltThreadInMaterialEnum.THREAD_IN_MATERIAL_YES : BoltGroup.BoltThreadInMaterialEnum.THREAD_IN_MATERIAL_NO,
            () => g.ThreadInMaterial == BoltGroup.BoltThreadInMaterialEnum.THREAD_IN_MATERIAL_YES);
        TrackBool("bolt", g.Bolt, spec.Bolt, v => g.Bolt = v, () => g.Bolt);
        TrackBool("washer1", g.Washer1, spec.Washer1, v => g.Washer1 = v, () => g.Washer1);
        TrackBool("washer2", g.Washer2, spec.Washer2, v => g.Washer2 = v, () => g.Washer2);
        TrackBool("washer3", g.Washer3, spec.Washer3, v => g.Washer3 = v, () => g.Washer3);
        TrackBool("nut1", g.Nut1, spec.Nut1, v => g.Nut1 = v, () => g.Nut1);
        TrackBool("nut2", g.Nut2, spec.Nut2, v => g.Nut2 = v, () => g.Nut2);
        // Hole fields are tracked only when the spec has a holes block; without one, hole settings
        // are never touched or read back.
        if (spec.Holes is { } h)
        {
            Track("holes.type", BoltHoleMapping.TypeName(g), h.Type, v => BoltHoleMapping.SetType(g, v), () => BoltHoleMapping.TypeName(g));
            TrackNumber("holes.slotX", g.SlottedHoleX, h.SlotX, v => g.SlottedHoleX = v, () => g.SlottedHoleX);
            TrackNumber("holes.slotY", g.SlottedHoleY, h.SlotY, v => g.SlottedHoleY = v, () => g.SlottedHoleY);
            Track("holes.rotateSlots", BoltHoleMapping.RotateName(g.RotateSlots), h.RotateSlots,
                v => g.RotateSlots = BoltHoleMapping.ToRotateEnum(v), () => BoltHoleMapping.RotateName(g.RotateSlots));
        }
        return set;
    }

    /// <summary>Honest notes about holes the edit changed.</summary>
    private static List<string> HoleNotes(BoltGroupEditSpec spec, List<Tracked> tracked)
    {
        var notes = new List<string>();
        // Only an explicit false adds this note; null (not given) and true add nothing.
        if (spec.Holes?.BoltsIncluded == false)
        {
            notes.Add("holes.boltsIncluded=false: holes only. bolt, nut1, nut2 and washer1-3 are switched off.");
        }
        // A rotateSlots change on its own adds no note; only a type or slot size change does.
        if (tracked.Any(t => t.Field is "holes.type" or "holes.slotX" or "holes.slotY"))
        {
            notes.Add("The hole type or slot size changed: which parts the holes pass through was NOT re-checked, and a slot can move a hole's edge distance. Check the holes in the model.");
        }
        return notes;
    }

    /// <summary>Re-open the edited bolt group and confirm each tracked field really is what the spec asked for.</summary>
    private static List<(string Field, string Expected, string Read)> ReadBack(BoltGroup fresh, BoltGroupEditSpec spec, string? canonicalStandard) =>
        Plan(fresh, spec, canonicalStandard).Select(t => (t.Field, t.After, t.Read())).ToList();

    private static string TypeName(BoltGroup.BoltTypeEnum type) =>
        type == BoltGroup.BoltTypeEnum.BOLT_TYPE_WORKSHOP ? "workshop" : "site";

    private static string Bool(bool value) => value ? "true" : "false";

    /// <summary>
    /// Invariant culture keeps "." as the decimal mark whatever the machine locale, so stored
    /// values match their read-back text.
    /// </summary>
    private static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

    private static bool HasSize(IReadOnlyList<double> sizes, double size) =>
        sizes.Any(s => Math.Abs(s - size) < 0.01);

    private static string SizeList(IReadOnlyList<double> sizes) =>
        sizes.Count == 0 ? "(none)" : string.Join(", ", sizes.OrderBy(s => s).Select(Fmt));

    private sealed record Tracked(string Field, string Before, string After, Action Apply, Func<string> Read, Action Revert);

    /// <summary>The group's bolt positions in the order the model returns them, or null on a read failure
    /// (callers treat that as "can't prove the move", never as an empty group).</summary>
    internal static List<Point>? Positions(BoltGroup group)
    {
        try
        {
            // A null BoltPositions also yields null, so "no positions" and "read failed" look the
            // same to callers.
            return group.BoltPositions?.OfType<Point>().ToList();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>True when the two layouts hold the same points in the same order (within 0.5 per coordinate).</summary>
    private static bool SamePositions(IReadOnlyList<Point> a, IReadOnlyList<Point> b)
    {
        if (a.Count != b.Count)
        {
            return false;
        }
        for (var i = 0; i < a.Count; i++)
        {
            // Compared by index, so the same points in another order count as a move. The 0.5
            // tolerance applies to each axis on its own: a shift of 0.4 in X and 0.4 in Y still
            // matches.
            if (Math.Abs(a[i].X - b[i].X) > 0.5 || Math.Abs(a[i].Y - b[i].Y) > 0.5 || Math.Abs(a[i].Z - b[i].Z) > 0.5)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The catalog's bolt table as the resolver wants it, or the reason the catalog can't be trusted.</summary>
    private static (Dictionary<string, (string Canonical, List<double> Sizes)>? Table, string? ReadError) ReadCatalog() =>
        BoltCatalogCheck.Read();
}
