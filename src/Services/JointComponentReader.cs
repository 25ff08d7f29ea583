using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

// Part -> components placement for the detail surfaces: one walk, one definition of
// which components join which members.

/// <summary>
/// What a member is welded and bolted to, with its bolt-group counts.
/// </summary>
internal sealed record DetailLinks(
    IReadOnlyCollection<int> WeldedTo,
    IReadOnlyCollection<int> BoltedTo,
    int BoltGroups,
    int HolesOnlyGroups = 0)
{
    public static readonly DetailLinks None = new(Array.Empty<int>(), Array.Empty<int>(), 0, 0);
}

internal static class JointComponentReader
{
    /// <summary>
    /// Everything placed ON the member, with the joint each component is on. Null when
    /// the walk failed or found more than <paramref name="max"/> components -- the
    /// caller must not describe that as "no components".
    /// </summary>
    public static List<Placed>? OnMember(Part part, int max)
    {
        var result = new List<Placed>();
        try
        {
            ModelObjectEnumerator? components = part.GetComponents();
            while (components != null && components.MoveNext())
            {
                ModelObject? joint;
                ArrayList? members;
                if (components.Current is Connection connection)
                {
                    joint = connection.GetPrimaryObject();
                    members = connection.GetSecondaryObjects();
                }
                else if (components.Current is Seam seam)
                {
                    joint = seam.GetPrimaryObject();
                    members = seam.GetSecondaryObjects();
                }
                else
                {
                    // Only Connection and Seam carry a primary and secondaries; other component
                    // kinds are skipped and do not count toward max.
                    continue;
                }
                // More entries than we report must return null, exactly like the
                // failure path -- not a silent truncation.
                if (result.Count >= max)
                {
                    return null;
                }
                var detail = (BaseComponent)components.Current;
                Guid guid = detail.Identifier.GUID;
                result.Add(new Placed(
                    new JointComponentRefDto(
                        guid == Guid.Empty ? null : guid.ToString(),
                        detail.Identifier.ID,
                        detail.GetType().Name,
                        detail.Name,
                        detail.Number),
                    joint?.Identifier.ID,
                    new HashSet<int>(members?.OfType<ModelObject>().Select(o => o.Identifier.ID) ?? Array.Empty<int>())));
            }
            return result;
        }
        catch
        {
            // The walk failed (locked part, transient API error) -- the caller must
            // not describe this as "no components".
            return null;
        }
    }

    /// <summary>
    /// The components two members both appear in, one as primary and the other as
    /// secondary, either way round.
    /// </summary>
    public static List<JointComponentRefDto> Joining(IEnumerable<Placed> placed, int a, int b)
    {
        // Direction does not matter: a component matches with a as primary and b secondary or the
        // reverse.
        return placed.Where(c =>
                (c.PrimaryId == a && c.SecondaryIds.Contains(b)) ||
                (c.PrimaryId == b && c.SecondaryIds.Contains(a)))
            .GroupBy(c => c.Ref.Id) // one entry per component
            .Select(g => g.First().Ref)
            .ToList();
    }

    /// <summary>Which joint each component is on, with the member sets.</summary>
    internal sealed record Placed(JointComponentRefDto Ref, int? PrimaryId, HashSet<int> SecondaryIds);
}
