using System;
using System.Collections.Generic;
using System.Globalization;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Pure helpers behind the bolt-hole set and read-back features, kept separate from
/// TeklaModelService so they can be unit tested without a running Tekla.
///
/// The bolt group's hole settings are real parameters from the Open API - type, slot sizes and
/// slot rotation - so there is nothing to hard code and nothing to remember; what this file holds
/// is the mapping between the schema's plain words and Tekla's enums, the one place both
/// directions live.
/// </summary>
public static class BoltHoleMapping
{
    /// <summary>The tool's type names that map to Tekla's hole type enum.</summary>
    public static BoltGroup.BoltHoleTypeEnum ToEnum(string type) => type switch
    {
        "oversized" => BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_OVERSIZED,
        "none" => BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_NO_HOLE,
        "tapped" => BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_TAPPED,
        _ => BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_SLOTTED, // "standard" (slotted falls out from the zero slot below)
    };

    /// <summary>
    /// The type name a bolt group's settings store read back as - the identity BoltHolesInfoDto
    /// uses: a standard hole with either slot set is the tool's "slotted".
    /// </summary>
    public static string TypeName(BoltGroup g) => TypeName(g.HoleType, g.SlottedHoleX, g.SlottedHoleY);

    /// <summary>Same identity from components, so a candidate group's effective hole type can be asked too.</summary>
    public static string TypeName(BoltGroup.BoltHoleTypeEnum type, double slotX, double slotY) => type switch
    {
        BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_SLOTTED => Math.Abs(slotX) < 1e-6 && Math.Abs(slotY) < 1e-6 ? "standard" : "slotted",
        BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_OVERSIZED => "oversized",
        BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_TAPPED => "tapped",
        BoltGroup.BoltHoleTypeEnum.HOLE_TYPE_NO_HOLE => "none",
        _ => type.ToString(),
    };

    /// <summary>Set the type on the group, clearing the slot back to 0 for the standard hole this is turning the hole into.</summary>
    public static void SetType(BoltGroup g, string type)
    {
        // A standard hole is stored as the slotted enum with zero slots, so the slots must be
        // cleared here or the old slot values would read back as "slotted".
        g.HoleType = ToEnum(type);
        // Only "standard" clears the slots; a "slotted" type keeps whatever slot values the group
        // already had or the caller sets next.
        if (type == "standard") { g.SlottedHoleX = 0; g.SlottedHoleY = 0; }
    }

    /// <summary>The tool's rotation names that map to Tekla's slot rotation enum.</summary>
    public static BoltGroup.BoltRotateSlotsEnum ToRotateEnum(string rotate) => rotate switch
    {
        "even" => BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_EVEN,
        "parallel" => BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_PARALLEL,
        _ => BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_ODD, // "odd"
    };

    /// <summary>
    /// The rotation name the Open API reports back for a value set. Everything that is not
    /// "even" or "parallel" - including the enum's own "odd" - comes back as the tool's "odd".
    /// </summary>
    public static string RotateName(BoltGroup.BoltRotateSlotsEnum rotate) => rotate switch
    {
        BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_EVEN => "even",
        BoltGroup.BoltRotateSlotsEnum.ROTATE_SLOTS_PARALLEL => "parallel",
        _ => "odd",
    };

    /// <summary>Set the hole settings the Properties dialog exposes onto one group, leaving the rest alone.</summary>
    public static void Apply(BoltGroup group, BoltHoleSettings holes)
    {
        // The type goes first because SetType zeroes the slots for "standard"; slot values written
        // after it are not overwritten by that reset.
        if (holes.Type is { } type) SetType(group, type);
        if (holes.SlotX is { } slotX) group.SlottedHoleX = slotX;
        if (holes.SlotY is { } slotY) group.SlottedHoleY = slotY;
        // Each setting is written only when given, so an omitted one keeps the group's current
        // value.
        if (holes.RotateSlots is { } rotate) group.RotateSlots = ToRotateEnum(rotate);
    }

    /// <summary>
    /// The notes worth surfacing for a set of hole settings that were written to a group: a type
    /// Tekla stored as something else, a slot value stored differently, or a rotation Tekla
    /// reported back differently. Comparisons are by value, to a thousandth of a millimetre - the
    /// report rounds to 0.001 anyway, and raw doubles mean a value set as 1.0 and read back as
    /// 0.99999999999999978 would otherwise raise a warning that says nothing happened.
    /// </summary>
    public static List<string> Compare(BoltGroup stored, BoltHoleSettings holes)
    {
        // An empty list means everything read back matched what was asked.
        var notes = new List<string>();
        const double tolerance = 0.001;

        // slotX/slotY and the odd/even rotation are one combination: swapping odd and even
        // swaps the X/Y roles of the two slot values, so the pair is stored with the values
        // mirrored. A differing reading of that kind is the same holes, not a lost value.
        bool swappedReadback =
            holes.RotateSlots is "even" or "odd"
            && RotateName(stored.RotateSlots) is "even" or "odd"
            && RotateName(stored.RotateSlots) != holes.RotateSlots
            && Math.Abs(stored.SlottedHoleX - (holes.SlotY ?? 0.0)) <= tolerance
            && Math.Abs(stored.SlottedHoleY - (holes.SlotX ?? 0.0)) <= tolerance;
        // A mirrored read-back returns a single note and skips the per-field checks, which would
        // otherwise warn about both slots and the rotation for unchanged holes.
        if (swappedReadback)
        {
            // Omitted slot values print as 0, matching the 0.0 the swap test compared them
            // against.
            notes.Add(FormattableString.Invariant($"Note: Tekla stored rotateSlots {RotateName(stored.RotateSlots)} with slotX {stored.SlottedHoleX:0.###} / slotY {stored.SlottedHoleY:0.###}, the same holes as the {holes.RotateSlots} with slotX {holes.SlotX ?? 0.0:0.###} / slotY {holes.SlotY ?? 0.0:0.###} asked for."));
            return notes;
        }

        // The type is compared through TypeName, so "standard" matches the slotted enum with zero
        // slots; with a slot set it reads back as "slotted".
        if (holes.Type is { } type && TypeName(stored) != type)
            notes.Add($"WARNING: holes.type was set to {type} but Tekla stored {TypeName(stored)} ({stored.HoleType}).");
        // Both slot checks use the 0.001 mm tolerance, e.g. 1.0 set and 0.9995 stored gives no
        // warning, while 1.0 and 1.002 does.
        if (holes.SlotX is { } slotX && Math.Abs(stored.SlottedHoleX - slotX) > tolerance)
            notes.Add(FormattableString.Invariant($"WARNING: holes.slotX was set to {slotX:0.###} but Tekla stored {stored.SlottedHoleX:0.###}."));
        if (holes.SlotY is { } slotY && Math.Abs(stored.SlottedHoleY - slotY) > tolerance)
            notes.Add(FormattableString.Invariant($"WARNING: holes.slotY was set to {slotY:0.###} but Tekla stored {stored.SlottedHoleY:0.###}."));
        // RotateName folds every non-even, non-parallel value to "odd", so an "odd" request never
        // warns on an unexpected enum value.
        if (holes.RotateSlots is { } rotate && RotateName(stored.RotateSlots) != rotate)
            notes.Add($"WARNING: holes.rotateSlots was set to {rotate} but Tekla stored {RotateName(stored.RotateSlots)}.");
        return notes;
    }

    /// <summary>
    /// The bolts_Info "hole_settings" block for one bolt group: whether bolts are included,
    /// "type" as the group's parameters say (standard / oversized / slotted / tapped / none,
    /// "slotted" from a non-zero slot), "hole_type" the Tekla enum's own name, the slot sizes,
    /// the rotation and the holes that are switched on.
    /// </summary>
    public static BoltHolesInfoDto Read(BoltGroup g)
    {
        // Holes are listed by number in order 1 to 5, and only those switched on, so an empty list
        // means none is on.
        var bolts = new List<int>();
        if (g.Hole1) bolts.Add(1);
        if (g.Hole2) bolts.Add(2);
        if (g.Hole3) bolts.Add(3);
        if (g.Hole4) bolts.Add(4);
        if (g.Hole5) bolts.Add(5);
        // Slots are rounded to 3 places to match the 0.001 mm precision used in Compare and Fmt.
        return new BoltHolesInfoDto(g.Bolt, TypeName(g), g.HoleType.ToString(),
            Math.Round(g.SlottedHoleX, 3), Math.Round(g.SlottedHoleY, 3),
            RotateName(g.RotateSlots), bolts);
    }

    /// <summary>Format a length the way the model service does: up to 3 decimal places, invariant culture.</summary>
    public static string Fmt(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
