/*
 * Immutable records describe a stiffener layout: section sizes, a local frame that turns
 * along/up/side offsets into model points, stations along the member, and planned plates with weld
 * edges.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    internal sealed record StiffenerSection(
        double Height,
        double Width,
        double FlangeThickness,
        double WebThickness,
        double? RootRadius)
    {
        /// <summary>
        /// Half the flange width beyond the web, e.g. width 200 and web 10 give 95.
        /// </summary>
        public double Outstand => (Width - WebThickness) / 2.0;
        /// <summary>
        /// Height less both flanges, e.g. 300 with 12 flanges gives 276.
        /// </summary>
        public double ClearDepth => Height - (2.0 * FlangeThickness);
    }

    internal sealed record StiffenerFrame(
        Vec3 StartFace,
        Vec3 Along,
        Vec3 Up,
        Vec3 Side,
        double Length)
    {
        /// <summary>
        /// Offsets scale with axis vector lengths, so unit axes give model-unit distances.
        /// </summary>
        public Vec3 At(double along, double up, double side) =>
            StartFace + (Along * along) + (Up * up) + (Side * side);
    }

    internal sealed record StiffenerStation(int Index, double Along, string Source);

    internal sealed record PlannedStiffenerWeld(string Edge, Vec3 From, Vec3 To);

    internal sealed record PlannedStiffenerPlate(
        int Station,
        double Along,
        string Side,
        double SideSign,
        IReadOnlyList<(double Up, double Out)> Local,
        IReadOnlyList<Vec3> Points,
        IReadOnlyList<PlannedStiffenerWeld> Welds)
    {
        public string? Guid { get; set; }
        public int? Id { get; set; }
    }

}
