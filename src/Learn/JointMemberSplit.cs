/*
 * Carries one split of a joint's parts: the learned member parts, a set of detail candidate IDs
 * without duplicates, and an ordered list of kept secondary IDs. Each collection is created once
 * and has no setter.
 */
using System.Collections.Generic;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using Tm = Tekla.Structures.Model;
using Tp = Tekla.Structures.Geometry3d;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    public sealed class JointMemberSplit
    {
        public List<LearnPart> Members { get; } = new List<LearnPart>();
        public HashSet<int> DetailCandidates { get; } = new HashSet<int>();
        public List<int> KeptSecondaries { get; } = new List<int>();
    }
}
