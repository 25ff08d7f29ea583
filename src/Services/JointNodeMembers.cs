namespace TeklaMcpServer.Services
{
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Pick filters before grouping, so a duplicate Id survives whenever any of its copies passes the
/// filters. Reach is inclusive. A negative max yields an empty list, as does empty input. Equal
/// distances are ordered by Id so the result is repeatable. For example, Ids 7 and 4 both at 2.5
/// with reach 2.5 give [4, 7], and Id 9 at 3.0 is dropped.
/// </summary>
internal static class JointNodeMembers
{
    // Cap per joint node: a joint-point bolt grid drilled onto a base plate or
    // portal frame can witness 100+ parts at one point, and one spatial belt query
    // sweeps them all back. Sixty keeps any real connection whole while bounding
    // each node's block within the agent's viewer budget.
    public const int MaxCandidates = 60;

    // One member of a joint node's radius belt after the model-side reads have been
    // taken. DetailLike marks a part a joint point witnessed although it is not one
    // of the node's joining members: a plate, bolt, or member drilled onto the point.
    // Distance is the part's distance to the node, null when unmeasurable.
    public readonly record struct Candidate(int Id, bool DetailLike, double? Distance);

    // Decides which belt parts reach the joint-node SVG, nearest first. Candidates
    // sharing an Identifier.ID (a parts query can return the same part once per 3D
    // solid) collapse to one; parts the joint already renders as the joining
    // members themselves are left to those blocks; DetailLike parts, parts without
    // a distance and parts beyond reach are dropped. Distance 0 is the node sitting
    // on a member's reference line (a top cord running continuously through the
    // node), not a detail.
    public static List<int> Pick(IEnumerable<Candidate> candidates, ISet<int> skip, double reach, int max) =>
        candidates
            .Where(c => !skip.Contains(c.Id) && !c.DetailLike && c.Distance is double d && d <= reach)
            .GroupBy(c => c.Id).Select(g => g.First())
            .OrderBy(c => c.Distance).ThenBy(c => c.Id)
            .Take(System.Math.Max(0, max)).Select(c => c.Id).ToList();
}
}
