namespace TeklaMcpServer.Learn;

using System;
using System.Collections.Generic;
using System.Linq;


// ---------------------------------------------------------------------
// Assemblies — members headed to the same assembly, read as a unit.
public sealed class AssemblyPattern
{
    /// <summary>
    /// The role of the assembly's main piece, as a role string like those on ScanMember.
    /// </summary>
    public string MainRole { get; set; } = "";

    // The commonest profile of that main piece, e.g. "HEA 600".
    public string MainProfile { get; set; } = "";

    public int Count { get; set; }

    // The commonest full picture, e.g. "HEA 600 + HEA 240 + 2× web stiffener".
    public string TypicalComposition { get; set; } = "";

    /// <summary>
    /// One entry per piece role seen across the assemblies of this pattern, with counts and plate
    /// thickness.
    /// </summary>
    public List<AssemblyRoleCount> Roles { get; set; } = new List<AssemblyRoleCount>();

    public List<ValueCount> Variants { get; set; } = new List<ValueCount>();

    public List<int> ExampleIds { get; set; } = new List<int>();

    /// <summary>
    /// Null when no assembly supplied a value; a median, so it need not be a whole number.
    /// </summary>
    public double? ShopWeldsMedian { get; set; }

    public double? SiteBoltGroupsMedian { get; set; }

    /// <summary>
    /// Lengths in millimetres and weights in kilograms, each null when nothing was measured.
    /// </summary>
    public double? LengthMedianMm { get; set; }
    public double? LengthMaxMm { get; set; }
    public double? WeightMedianKg { get; set; }
    public double? WeightMaxKg { get; set; }

    public string PerLevel { get; set; }

    /// <summary>
    /// Deep copy: Roles are rebuilt entry by entry and both lists are copied, so editing the copy
    /// leaves the source untouched. ValueCount items are shared, not cloned.
    /// </summary>
    internal static AssemblyPattern Copy(AssemblyPattern p) => new AssemblyPattern
    {
        MainRole = p.MainRole,
        MainProfile = p.MainProfile,
        Count = p.Count,
        TypicalComposition = p.TypicalComposition,
        Roles = p.Roles.Select(r => new AssemblyRoleCount
        {
            Role = r.Role,
            Thickness = r.Thickness,
            Typical = r.Typical,
            Present = r.Present,
            Min = r.Min,
            Max = r.Max,
        }).ToList(),
        Variants = p.Variants.ToList(),
        ShopWeldsMedian = p.ShopWeldsMedian,
        SiteBoltGroupsMedian = p.SiteBoltGroupsMedian,
        LengthMedianMm = p.LengthMedianMm,
        LengthMaxMm = p.LengthMaxMm,
        WeightMedianKg = p.WeightMedianKg,
        WeightMaxKg = p.WeightMaxKg,
        ExampleIds = p.ExampleIds.ToList(),
        PerLevel = p.PerLevel,
    };
}

// One piece kind in an assembly — "the column", "an end plate" — with the
// thickness the plates of that role run at, when there is one.
//
//   Typical — the commonest count in an assembly that carries it
//   Present — how many assemblies carry it at all
public sealed class AssemblyRoleCount
{
    public string Role { get; set; } = "";
    public double? Thickness { get; set; }
    public int Typical { get; set; }
    public int Present { get; set; }
    public int Min { get; set; }
    public int Max { get; set; }
}
