using System;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Learn
{
    /// <summary>A member's own frame: from its start along its axis, up along its up vector (made
    /// square to the axis) and across to the side, with its section sizes.</summary>
    internal sealed class MemberAxes
    {
        public MemberAxes(ScanMember m)
        {
            Member = m;
            Origin = JointGeometry.V(m.Start);
            var run = JointGeometry.V(m.End) - Origin;
            Length = run.Length;
            Along = run.Normalized();
            var up = JointGeometry.V(m.Up ?? new double[] { 0, 0, 1 });
            up -= Along * up.Dot(Along);
            if (up.Length < 1e-9)
            {
                // An up vector along the axis (a column drawn with the default up) gives way to a global axis.
                var g = Math.Abs(Along.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
                up = g - Along * g.Dot(Along);
            }
            Up = up.Normalized();
            Side = Along.Cross(Up).Normalized();
        }

        public ScanMember Member { get; }
        public Vec3 Origin { get; }
        public Vec3 Along { get; }
        public Vec3 Up { get; }
        public Vec3 Side { get; }
        public double Length { get; }
        public double H => Member.Height;
        public double B => Member.Width;
        public double Tf => Member.FlangeThickness ?? 0;
        public double Tw => Member.WebThickness ?? 0;
        public bool IsI => string.Equals(Member.ProfileType, "I", StringComparison.OrdinalIgnoreCase);

        /// <summary>The end whose point lies lower; "start" on a level member.</summary>
        public string LowerEnd => EndPoint("end").Z < Origin.Z ? "end" : "start";

        public Vec3 EndPoint(string end) => end == "start" ? Origin : Origin + Along * Length;

        /// <summary>The distance of an end from the start along the axis.</summary>
        public double Station(string end) => end == "start" ? 0 : Length;

        /// <summary>A point in the member's frame: along, up, side.</summary>
        public (double, double, double) ToFrame(Vec3 p)
        {
            var d = p - Origin;
            return (d.Dot(Along), d.Dot(Up), d.Dot(Side));
        }

        /// <summary>A direction's cosines with the member's axis, up and side.</summary>
        public (double, double, double) Dir(Vec3 n)
        {
            n = n.Normalized();
            return (n.Dot(Along), n.Dot(Up), n.Dot(Side));
        }
    }
}
