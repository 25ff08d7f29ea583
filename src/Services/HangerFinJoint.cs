/*
 * Declares data for a hanger fin joint: an options record, a joint record of hanger and support
 * profile sizes and axis vectors, and a mutable plan class. The plan's properties and lists are
 * set after it is built, and its only logic is G, which maps a coordinate triple onto the plan's
 * origin and three axis vectors.
 */
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The three cap values are nullable, so a caller can leave any of them unset, and BothSides is
    /// true when omitted.
    /// </summary>
    public sealed record HangerFinOptions(double? CapSize, double? CapThickness, double? CapToBolt, bool BothSides = true);

    /// <summary>
    /// As a positional record, two joints compare equal when every one of their components compares
    /// equal.
    /// </summary>
    internal sealed record HangerFinJoint(
        string HangerProfile, string HangerShape, double HangerHeight, double HangerWidth, double HangerWall, Vec3 HangerStart, Vec3 HangerEnd, Vec3 HangerUp,
        string SupportProfile, double Hs, double Bs, double Tfs, double Tws, double Rs, Vec3 SupportStart, Vec3 SupportAlong, Vec3 SupportUp, double SupportLength);

    internal sealed class HangerFinPlan
    {
        public Vec3 Origin { get; set; }
        public Vec3 D { get; set; }
        public Vec3 Q { get; set; }
        public Vec3 N { get; set; }
        public double AngleDegrees { get; set; }
        public double? PlanAngleDegrees { get; set; }
        public double LandingAlong { get; set; }
        public double LandingAcross { get; set; }
        public double HangerEndNow { get; set; }
        public double TabEnd { get; set; }
        public double CapBottom { get; set; }
        public double CapTop { get; set; }
        public double FinTop { get; set; }
        public string HangerEnd { get; set; } = string.Empty;
        public double CapSize { get; set; }
        public double CapThickness { get; set; }
        public double CapToBolt { get; set; }
        public double FitDistance { get; set; }
        public double FinMidW { get; set; }
        public double SideSign { get; set; }
        public double TabClearance { get; set; }
        public double FootAcrossMin { get; set; }
        public double FootAcrossMax { get; set; }
        public double FinSideShort { get; set; }
        public double FinSideLong { get; set; }
        public Vec3 BoltFirst { get; set; }
        public Vec3 BoltSecond { get; set; }
        public Vec3 BoltAxis { get; set; }
        public Vec3 FitOrigin { get; set; }
        public Vec3 FitAxisX { get; set; }
        public Vec3 FitAxisY { get; set; }
        public double Hole { get; set; }
        public double MinEdge { get; set; }
        /// <summary>
        /// These lists are get-only and created with the plan, so they are never null; code fills
        /// them by adding items, not by replacing the list.
        /// </summary>
        public List<Vec3> TabOutline { get; } = new List<Vec3>();
        public List<Vec3> FinOutline { get; } = new List<Vec3>();
        public List<Vec3> CapOutline { get; } = new List<Vec3>();
        public List<double> BoltA { get; } = new List<double>();
        public List<Vec3> BoltCentres { get; } = new List<Vec3>();
        public List<double> BoltHeight { get; } = new List<double>();
        public List<double> SpacingX { get; } = new List<double>();
        public List<string> Checks { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Problems { get; } = new List<string>();
        /// <summary>
        /// Returns Origin + a·D + s·Q + w·N. For example, with Origin (0,0,0), D (1,0,0), Q (0,1,0)
        /// and N (0,0,1), G(100, 20, 5) gives (100, 20, 5). If D, Q or N is not unit length, the
        /// offset along it is scaled by that length.
        /// </summary>
        public Vec3 G(double a, double s, double w) { return Origin + D * a + Q * s + N * w; }
    }
}
