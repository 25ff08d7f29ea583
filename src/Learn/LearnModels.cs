using System.Collections.Generic;

namespace TeklaMcpServer.Learn
{
    /// <summary>What a sketch was taken of — the model's own part ids.</summary>
    public sealed record PicturePlan(
        string Kind, string File, string Title, string Caption,
        int? Joints, string Signature,
        IReadOnlyList<string> Ids, string JointType, IReadOnlyList<int> DetailIds,
        int? PrimaryId, int? SecondaryId)
    {
        /// <summary>Ids the "what surrounds this" scopes keep — the steelwork
        /// around a connection, or the connections living in an assembly.
        /// Present in every drawing, so on their own they say nothing about
        /// which parts to judge.</summary>
        public IReadOnlyList<int> StayIds { get; init; } = System.Array.Empty<int>();
        /// <summary>
        /// Centre of the box the sketch was taken within. When BoxCentre is null there is no box,
        /// and BoxHalf should be null as well.
        /// </summary>
        public double[] BoxCentre { get; init; }
        public double? BoxHalf { get; init; }
    }

    /// <summary>
    /// One plan and the sketch read from it. Carries the plan forward rather
    /// than recomputing it at the other end.
    /// </summary>
    public sealed record PictureRead(PicturePlan Plan,
        Services.Sketch.SketchScene Scene, Services.Sketch.SketchView View, string Error);

    /// <summary>
    /// The job one submitted picture pass works through.
    /// </summary>
    public sealed class LearnPictureJob
    {
        /// <summary>
        /// Reads and Notes start empty and are filled as the pass runs. Max is only stored here,
        /// and nothing in this class keeps Reads within it.
        /// </summary>
        public LearnPictureJob(int max) { Max = max; Reads = new List<PictureRead>(); Notes = new List<string>(); }
        public int Max { get; }
        /// <summary>
        /// Read-only property, but the list itself is shared and mutable, so callers append in
        /// place rather than replace it.
        /// </summary>
        public List<PictureRead> Reads { get; }
        public List<string> Notes { get; }
    }

    /// <summary>One plan together with the picture drawn from it.</summary>
    public sealed record DrawnPicture(PicturePlan Plan, byte[] Png, int WidthPx, int HeightPx);
}
