/*
 * Holds, as one immutable value, the inputs for an end-plate connection between a column and a
 * list of beams: plate, bolt, haunch, stiffener and weld sizes, plus option flags.
 */
using System.Collections.Generic;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services {
	/// <summary>
	/// Callers may omit the trailing parameters, which default to false flags, null sub-specs and a
	/// MaxSlope of 1.0.
	/// </summary>
	public sealed record EndPlateConnectionSpec(string Column, IReadOnlyList<string> Beams, double PlateThickness,
		double PlateWidth, double ExtensionAbove, double ExtensionBelow, double? PlateHeight,
		string PlateMaterial, string BoltStandard, double BoltSize, double BoltGauge, IReadOnlyList<double> BoltRows,
		string BoltType, double HaunchDepth, double HaunchLength, double BeamStiffenerThickness,
		double ColumnStiffenerThickness, double? ColumnStiffenerLength, double? ColumnStiffenerWidth,
		double? Snip, double EndPlateWeldSize, double HaunchWeldSize, double StiffenerWeldSize,
		bool AllowExisting = false, bool Preview = false, BoltOptionsDto BoltOptions = null,
		bool Sketch = false, double? WebPlateWidth = null, EndPlateSidePlateSpec SidePlate = null,
		SeatStiffenerSpec SeatStiffener = null, double MaxSlope = 1.0);
}
