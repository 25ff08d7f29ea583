using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Learn;
using TS    = Tekla.Structures;
using TSM   = Tekla.Structures.Model;
using TSMUI = Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One member's geometry in the frame where it lies flat: X along, Y up, Z out of the web. Carries enough to
    /// read a section off the solid without interpreting it twice.
    /// </summary>
    internal sealed partial record MemberFrame(
        TSM.Part Part, string Guid, int Id, string PartType, string Profile, string Material, string Class,
        // Along is the member's axis from the node at one end toward the node at the other;
        // Up is the flange-to-flange normal; Side is the web normal. All are unit vectors.
        Vec3 StartFace, Vec3 Along, Vec3 Up, Vec3 Side, double Length,
        double MeasuredHeight,        // the two outermost extents of the solid along Up and Side
        double MeasuredWidth,
        double? Height,               // the catalogue outline in millimetres
        double? Width,
        double? FlangeThickness, double? WebThickness, double? RootRadius,
        string ProfileType,           // the main part's Tekla PROFILE_TYPE: "I", "U", "L", "HSS"…
        string Sources)
    {
        // A member in several pieces is one run between two nodes, and the run is a PolyBeam.
        public string PolyEnd { get; init; }
        public int PolyPieces { get; init; }
        public int PolyPiece { get; init; }
        public Vec3? PolyOtherEndFace { get; init; }

        public bool IsPolyBeam => Part is TSM.PolyBeam;
        /// <summary>Which way this member's web turns, as measured from its own solid: +1 or −1. Null when the solid could not be queried.</summary>
        public int? ToeSide { get; init; }
        /// <summary>A channel by its Tekla profile type 'U', or, when no profile type is known, by the shape parsed from its profile name.</summary>
        public bool IsChannelType => string.Equals(ProfileType?.Trim(), "U", StringComparison.OrdinalIgnoreCase) || (string.IsNullOrWhiteSpace(ProfileType) && SectionShape.Parse(Profile).Shape == "channel");
        /// <summary>A channel whose sizes and web side are all read (<see cref="MissingForChannel"/> is empty).</summary>
        public bool IsChannel => IsChannelType && MissingForChannel().Length == 0;

        /// <summary>
        /// The same section with its web turned relative to <paramref name="e3"/>. Requires the height, width,
        /// thicknesses and <see cref="ToeSide"/> to be known.
        /// </summary>
        public ChannelSection ChannelIn(Vec3 e3) => new ChannelSection(Profile, Height!.Value, Width!.Value, WebThickness!.Value, FlangeThickness!.Value, RootRadius ?? 0, ToeSide!.Value * (Side.Dot(e3) >= 0 ? 1 : -1));

        /// <summary>
        /// For a channel, the web line sits half the flange width less half the web thickness from
        /// the centre, on the side opposite ToeSide. Example: width 90, web 6 gives 45 − 3 = 42, so
        /// ToeSide +1 gives −42. Any other section gives 0.
        /// </summary>
        public double WebLineOffset => IsChannel ? -ToeSide!.Value * (Width!.Value / 2 - WebThickness!.Value / 2) : 0;

        public string MissingForChannel()
        {
            var miss = new List<string>();
            foreach (var (v, name) in new[] { (Height, "height"), (Width, "width"), (FlangeThickness, "flange thickness"), (WebThickness, "web thickness") })
                if (v is not > 0) miss.Add(name + " could not be read");
            // ToeSide is kept separate from the sizes because ChannelIn and WebLineOffset read it
            // with "!" and need it even when every dimension is present.
            if (ToeSide is not { }) miss.Add("the side of its web could not be measured from the solid");
            // An empty string means nothing is missing for a channel.
            return string.Join(", ", miss);
        }

        public Vec3 FaceAt(string end) => end == "start" ? StartFace : EndFace;
        /// <summary>
        /// The end face is derived, not stored: StartFace moved Length along the unit axis.
        /// </summary>
        public Vec3 EndFace => StartFace + Along * Length;

        /// <summary>(along, up, side) offsets from the start face.</summary>
        public Vec3 At(double along, double up, double side) => StartFace + Along * along + Up * up + Side * side;
        /// <summary>(along, up, side) offsets from the end face, <paramref name="along"/> measured back into the member.</summary>
        public Vec3 FromEnd(double along, double up, double side) => EndFace - Along * along + Up * up + Side * side;

        /// <summary>Where a world point sits in this member's own frame: (from the start, to the end, up, side).</summary>
        public (double fromStart, double fromEnd, double up, double side) ToFrame(Vec3 point)
        {
            Vec3 d = point - StartFace;
            double a = d.Dot(Along);
            // Along is a unit vector, so the dot product is a distance in millimetres along the
            // axis. fromEnd is Length less it, so a point beyond either end gives a negative
            // value.
            return (a, Length - a, d.Dot(Up), d.Dot(Side));
        }

        /// <summary>
        /// This needs both the "I" profile type and every outline dimension above zero, so a member
        /// with type "I" and an unread flange still reports false.
        /// </summary>
        public bool IsISection =>
            string.Equals(ProfileType, "I", StringComparison.OrdinalIgnoreCase)
            && Height is > 0 && Width is > 0 && FlangeThickness is > 0 && WebThickness is > 0;

        public string MissingForISection()
        {
            var miss = new List<string>();
            // A null or any non-"I" type is listed first, ahead of the missing dimensions.
            if (!string.Equals(ProfileType, "I", StringComparison.OrdinalIgnoreCase))
                miss.Add($"profile type is '{ProfileType ?? "unknown"}', not I");
            foreach (var (v, name) in new[] {(Height, "height"), (Width, "width"),
                                              (FlangeThickness, "flange thickness"), (WebThickness, "web thickness")})
                if (v is not > 0) miss.Add($"{name} could not be read");
            // As with channels, an empty result means the member meets every condition of
            // IsISection.
            return string.Join(", ", miss);
        }
    }
}
