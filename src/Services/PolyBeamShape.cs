using System;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TPoint = Tekla.Structures.Geometry3d.Point;

namespace TeklaMcpServer.Services
{
    // One straight piece of a completed beam: where it starts, the direction
    // it runs, the two section axes, its own length and the cross-section's
    // measured extents along those axes.
    internal sealed record PolyBeamPiece(
        int Index,            // straight piece index along the beam
        Vec3 Start,           // section start along the beam
        Vec3 Along,           // unit vector along the piece
        Vec3 Up,              // unit along the section's first axis
        Vec3 Side,            // unit along the section's second axis
        double Length,        // `Along`'s own length: the straight-piece measure
        double MeasuredHeight, // cross-section extent along `Up`
        double MeasuredWidth, // cross-section extent along `Side`
        bool Curved,
        string AxesFrom)      // which of the section's axes supplied Up/Side
    {
        // The piece's end along the beam.
        public Vec3 End => Start + Along * Length;
    }

    // A completed beam described as its straight pieces, its end faces and
    // any problem met at either end.
    internal sealed class PolyBeamShape
    {
        public string StartProblem { get; set; }
        public string EndProblem { get; set; }

        /// <summary>
        /// Counts only pieces flagged Curved; zero when Pieces is empty.
        /// </summary>
        public int CurvedPieces => Pieces.Count(p => p.Curved);

        /// <summary>
        /// Null rather than an exception when no pieces were found, so callers must check before
        /// reading a piece.
        /// </summary>
        public PolyBeamPiece First => Pieces.Count != 0 ? Pieces[0] : null;
        public PolyBeamPiece Last => Pieces.Count != 0 ? Pieces[Pieces.Count - 1] : null;

        /// <summary>
        /// Any value other than "start", null included, selects the end side, so a misspelled end
        /// name silently reads EndProblem.
        /// </summary>
        public string ProblemAt(string end) => end == "start" ? StartProblem : EndProblem;

        /// <summary>
        /// Uses the same rule as ProblemAt: only "start" picks the first piece, anything else picks
        /// the last, and either is null while Pieces is empty.
        /// </summary>
        public PolyBeamPiece PieceAt(string end) => end == "start" ? First : Last;

        public List<PolyBeamPiece> Pieces { get; } = new List<PolyBeamPiece>();

        // The beam's net start/end face vertices.
        public List<Vec3> StartFaceVertices { get; } = new List<Vec3>();
        /// <summary>
        /// Filled independently of StartFaceVertices, so the two lists may differ in count.
        /// </summary>
        public List<Vec3> EndFaceVertices { get; } = new List<Vec3>();

        public List<string> Notes { get; } = new List<string>();
    }
}
