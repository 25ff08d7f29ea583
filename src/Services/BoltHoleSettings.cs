using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// One bolt group's hole settings, validated - the single place the incoming keys, names and
/// shapes become a description instead of a dozen "does this dictionary have the key" checks.
/// Every way in converts to this first.
///
/// Five of the six parameters - boltsIncluded, type, slotX, slotY, rotateSlots - are the group's
/// own, settable straight from the Open API. oversize is not: the Open API has no separate oversize
/// field (the bolt hole is the bolt plus the group's tolerance, and "oversized" is a hole type), so
/// it is rejected with that redirect.
///
/// Stateless and free of Tekla types, so it can be unit tested without a running Tekla.
/// </summary>
public sealed record BoltHoleSettings(
    bool? BoltsIncluded, string? Type, double? SlotX, double? SlotY, string? RotateSlots)
{
    /// <summary>The type names: the same five hole types Tekla offers.</summary>
    public static readonly string[] Types = { "standard", "oversized", "slotted", "none", "tapped" };

    /// <summary>The slot rotations.</summary>
    public static readonly string[] Rotations = { "odd", "even", "parallel" };

    /// <summary>The keys validated here, named once wherever a key list is written out.</summary>
    public const string AllowedKeys = "boltsIncluded, type, slotX, slotY, rotateSlots, oversize";

    /// <summary>Shown wherever a hole edit changed the hole type or a slot size.</summary>
    public const string TypeChangeNote = "The hole type or slot size changed: which parts the holes pass through was NOT re-checked, and a slot can move a hole's edge distance. Check the holes in the model.";

    /// <summary>Whether any slot value or slot rotation was given.</summary>
    public bool HasSlotValues => SlotX.HasValue || SlotY.HasValue || RotateSlots != null;

    /// <summary>Validate an incoming dto into settings: every key known, every scalar sane, every string an allowed name.</summary>
    public static BoltHoleSettings? Validate(BoltHolesDto? dto, bool typeKnown, string label = "holes")
    {
        // No dto means no hole edit, which is not a validation error.
        if (dto == null) return null;
        var problems = new List<string>();

        // Every problem is collected before anything is thrown, so the caller gets the full list
        // in one message.
        if (dto.UnknownKeys is { Count: > 0 } unknown)
            problems.Add(label + ": unknown key(s) " + string.Join(", ", unknown.Keys.Select(k => "'" + k + "'"))
                + ". Allowed keys: " + AllowedKeys + ".");

        // Any oversize value is rejected, even zero, because no field can take it.
        if (dto.Oversize is not null)
            problems.Add(label + ".oversize is not supported: the Open API has no separate oversize field. Tekla's round hole is the bolt plus the group's tolerance, so change the tolerance parameter (mm) instead, with type=\"oversized\" for Tekla's oversized hole type.");

        string? type = null;
        if (dto.Type is { } rawType)
        {
            // Names are matched after trimming and lowercasing, so " Slotted " is accepted and
            // stored as "slotted".
            type = rawType.Trim().ToLowerInvariant();
            if (!Types.Contains(type))
            {
                problems.Add(label + ".type '" + rawType + "' is not valid. Use: " + string.Join(", ", Types) + ", or omit it.");
                // An invalid type is cleared so the slot rules below do not add a second,
                // misleading problem about it.
                type = null;
            }
        }

        string? rotate = null;
        if (dto.RotateSlots is { } rawRotate)
        {
            rotate = rawRotate.Trim().ToLowerInvariant();
            if (!Rotations.Contains(rotate))
            {
                problems.Add(label + ".rotateSlots '" + rawRotate + "' is not valid. Use: " + string.Join(", ", Rotations) + ", or omit it.");
                rotate = null;
            }
        }

        CheckSlot(dto.SlotX, "slotX", label, problems);
        CheckSlot(dto.SlotY, "slotY", label, problems);

        // This uses the raw rotateSlots, so an invalid rotation still counts as a slot setting for
        // the type check.
        bool hasSlot = dto.SlotX != null || dto.SlotY != null || dto.RotateSlots != null;
        // Slot values with a non-slotted type are rejected, since "standard" would zero them on
        // apply.
        if (type != null && type != "slotted" && hasSlot)
            problems.Add(label + ": slotX, slotY and rotateSlots only apply to type=\"slotted\" (type is \"" + type + "\").");
        else if (dto.Type == null && typeKnown && hasSlot)
            problems.Add(label + ": slotX, slotY and rotateSlots need type=\"slotted\" (an omitted type means a standard hole).");

        if (type == "slotted")
        {
            // Slotted needs at least one positive slot, e.g. slotX 0 and slotY 0 would read back
            // as "standard".
            bool anySlot = (dto.SlotX ?? 0.0) > 0 || (dto.SlotY ?? 0.0) > 0;
            if (!anySlot)
                problems.Add(label + ": a slotted hole needs slotX and/or slotY greater than 0 (the slot's extra length along the group's X / Y axis, mm).");
        }

        if (problems.Count > 0)
            throw new ModelEditValidationException(string.Join(" | ", problems));
        // The normalized type and rotation are stored, not the raw strings.
        return new BoltHoleSettings(dto.BoltsIncluded, type, dto.SlotX, dto.SlotY, rotate);
    }

    /// <summary>
    /// Slot values need the group to end up slotted: "slotted" may come with the values, or a
    /// group already slotted may just get new values. An omitted type on a group that is not
    /// slotted is NOT read as "keep the hole and ignore the slot".
    /// </summary>
    public string? SlotTypeProblem(string currentType)
    {
        // An explicit type was already checked in Validate, so only the omitted-type case is
        // decided here.
        if (Type != null || !HasSlotValues || currentType == "slotted") return null;
        return "slotX/slotY/rotateSlots were given without a type, but this group's hole type is '"
            + currentType + "', not slotted. Give type=\"slotted\" too.";
    }

    /// <summary>A short summary for the result line, so the caller sees what the hole settings did.</summary>
    public string Describe()
    {
        var parts = new List<string>();
        // False means the group keeps its holes without the bolt assembly.
        if (BoltsIncluded is { } b) parts.Add(b ? "bolts included" : "holes only (no bolt, washers or nuts)");
        if (Type != null) parts.Add("type " + Type);
        if (SlotX is { } sx) parts.Add("slotX " + sx.ToString("0.###", CultureInfo.InvariantCulture) + " mm");
        if (SlotY is { } sy) parts.Add("slotY " + sy.ToString("0.###", CultureInfo.InvariantCulture) + " mm");
        if (RotateSlots != null) parts.Add("rotateSlots " + RotateSlots);
        // Settings with nothing given report "unchanged" rather than an empty list.
        return "Hole settings: " + (parts.Count == 0 ? "unchanged" : string.Join(", ", parts)) + ".";
    }

    private static void CheckSlot(double? value, string name, string label, List<string> problems)
    {
        // An omitted slot is not checked; zero passes here and is only rejected for a slotted type
        // with no other positive slot.
        if (value is not { } n) return;
        if (double.IsNaN(n) || double.IsInfinity(n))
            problems.Add(label + "." + name + " must be a finite number.");
        else if (n < 0)
            problems.Add(label + "." + name + " must not be negative (got " + n.ToString(CultureInfo.InvariantCulture) + ").");
    }
}
