/*
 * Holds one bolt group as plain values: its id, a bolt axis with two cross axes, and each bolt's
 * position.
 */
namespace TeklaMcpServer.Learn;

using System.Collections.Generic;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Structure;

public sealed class ScanBolt
{
    public int Id { get; set; }
    /// <summary>
    /// The defaults give the unit frame, with the bolt axis along Z.
    /// </summary>
    public double[] Axis { get; set; } = { 0, 0, 1 };
    public double[] XAxis { get; set; } = { 1, 0, 0 };
    public double[] YAxis { get; set; } = { 0, 1, 0 };
    public List<double[]> Positions { get; set; } = new();
}
