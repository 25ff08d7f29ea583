/*
 * Data holders: a settable secondary description, a record tying an extra's ids and profile to its
 * frame input, and a fit result judged by its own fields.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
    public sealed class PlanSecondaryInfo
    {
        public string Profile { get; set; }
        public List<double> Into { get; set; }
        public List<double> Up { get; set; }
        public List<double> EndPoint { get; set; }
        public List<double> DrawnEnd { get; set; }
        public string Symmetry { get; set; }
        public int? ReferenceId { get; set; }
        public string End { get; set; } = "end";
    }

    internal sealed record PlanExtra(string Id, int NumericId, string Profile, JointFrameInput Input);
    internal sealed record ExtrasFit(
        JointVariant Variant, IReadOnlyList<PlanExtra> Assigned, string Problem, bool Ambiguous = false)
    {
        /// <summary>
        /// Success needs a non-null Assigned list and a null Problem; Ambiguous plays no part.
        /// </summary>
        public bool Fits => Assigned != null && Problem == null;
    }
}
