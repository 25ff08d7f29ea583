using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One plane through a solid and what it cut through. Intersection points
    /// that lie on none of the reported loops are counted, so an incomplete
    /// section can be reported as such.
    /// </summary>
    internal sealed record SectionCut(
        List<SectionLoop> Loops,
        string Method,
        int Unaccounted,
        int IntersectionPoints)
    {
        /// <summary>The completeness question was asked.</summary>
        public bool Checked => IntersectionPoints >= 0;

        /// <summary>Loops account for every intersection point.</summary>
        public bool Complete => Checked && Unaccounted == 0;

        /// <summary>The caveat a tool appends when the loops cannot be trusted,
        /// naming how many points lie on no reported loop so the gap is not
        /// "no material cut". Empty when complete.</summary>
        public string Warning => Complete ? string.Empty
            : Checked
                ? $" INCOMPLETE: {Unaccounted} of {IntersectionPoints} intersection " +
                  "points lie on none of these loops, so part of the section may be missing."
                : " UNCHECKED: Solid.GetAllIntersectionPoints failed, so whether " +
                  "these loops are the whole section is unknown.";

        /// <summary>
        /// Roles are matched as exact lowercase strings; a loop with any other role counts as
        /// neither region nor hole.
        /// </summary>
        public int RegionCount => Loops.Count(l => l.Role == "outer");
        public int HoleCount => Loops.Count(l => l.Role == "hole");
    }
}
