/*
 * Declares plain data holders for a fin plate joint and contains no logic. An immutable record
 * carries the joint inputs, a second immutable record describes one cope and its cutter, and a
 * mutable plan class gathers bolt, plate, cope and message results.
 */
using System;
using System.Collections.Generic;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    internal sealed record FinPlateJoint(
        string Kind,
        string PrimaryProfile,
        string SecondaryProfile,
        double Hp, double Bp, double Tfp, double Twp, double Rp,
        double Hs, double Bs, double Tfs, double Tws, double Rs,
        double PrimaryTop,
        double Lateral,
        double EndOffset);

    /// <summary>
    /// Record equality compares CutterOutline by list reference, not by its points, so two copes
    /// with equal outlines in separate lists are unequal.
    /// </summary>
    internal sealed record FinPlateCopePlan(
        string Where,
        double Depth,
        double Length,
        double RequiredDepth,
        double RequiredLength,
        IReadOnlyList<Vec3> CutterOutline,
        double CutterThickness);

    /// <summary>
    /// This is a class rather than a record, so it compares by reference and its scalar properties
    /// can be set after construction.
    /// </summary>
    internal sealed class FinPlatePlan
    {
        public double SideSign { get; set; }
        public double PlateMidS { get; set; }
        public double InterfaceS { get; set; }
        public Vec3 BoltFirst { get; set; }
        public Vec3 BoltSecond { get; set; }
        public Vec3 BoltAxis { get; set; }

        /// <summary>
        /// Every list is created with the object and has only a getter, so it is never null and
        /// callers add to it rather than replace it.
        /// </summary>
        public System.Collections.Generic.List<Vec3> PlateOutline { get; } = new System.Collections.Generic.List<Vec3>();
        public System.Collections.Generic.List<PlannedBoltRowDto> Rows { get; } = new System.Collections.Generic.List<PlannedBoltRowDto>();

        public System.Collections.Generic.List<FinPlateBoltLineDto> Lines { get; } = new System.Collections.Generic.List<FinPlateBoltLineDto>();

        public System.Collections.Generic.List<ValueTuple<double, double>> ExpectedBolts { get; } = new System.Collections.Generic.List<ValueTuple<double, double>>();
        public System.Collections.Generic.List<double> SpacingX { get; } = new System.Collections.Generic.List<double>();
        public System.Collections.Generic.List<double> SpacingY { get; } = new System.Collections.Generic.List<double>();

        public System.Collections.Generic.List<FinPlateCopePlan> Copes { get; } = new System.Collections.Generic.List<FinPlateCopePlan>();
        public System.Collections.Generic.List<string> Checks { get; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Warnings { get; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> Problems { get; } = new System.Collections.Generic.List<string>();
    }
}
