/*
 * Holds one member as plain values in model coordinates: its id, role, profile, section height and
 * width, material, both end points and an up vector.
 */
namespace TeklaMcpServer.Learn;

using System.Text.Json;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Structure;

// One member in model coordinates — both ends and the up vector.
public sealed class ScanMember
{
    public int Id { get; set; }
    public string Role { get; set; } = "beam";
    public string Profile { get; set; } = "";
    public string ProfileType { get; set; }
    /// <summary>
    /// JointScan.OtherSideOf treats half of Height and Width, plus 1 mm, as the section's reach
    /// around the member axis.
    /// </summary>
    public double Height { get; set; }
    public double Width { get; set; }
    public string Material { get; set; } = "";
    public double[] Start { get; set; } = new double[3];
    public double[] End { get; set; } = new double[3];
    /// <summary>
    /// The default is global Z.
    /// </summary>
    public double[] Up { get; set; } = new double[] { 0, 0, 1 };
    public double? FlangeThickness { get; set; }
    public double? WebThickness { get; set; }
}
