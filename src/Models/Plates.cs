/*
 * Records that carry plate-corner chamfer edits in and report their results out as JSON.
 * PlateCornerEditDto is an incoming edit that can name a corner by Index, Near location or All,
 * with an optional chamfer Type, X and Y. CornerChamferDto is one chamfer's values, which
 * PlateCornerDto pairs with a corner index and point. PlateCornerChangeDto reports one edit on one
 * corner: how the corner was selected, the outcome, and the chamfer before, as requested and as
 * read back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using Ts = Tekla.Structures;
using Tsc = Tekla.Structures.Catalogs;
using TsdA = Tekla.Structures.Datatype;
using TsdrA = Tekla.Structures.Drawing;
using TsdrICL = Tekla.Structures.Drawing.ICollection;
using TsG = Tekla.Structures.Geometry3d;
using TsM = Tekla.Structures.Model;
using TsMO = Tekla.Structures.Model.Operations;
using TsMUI = Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Models
{
	// ---- plate-corner-chamfer write result DTOs ---------------
	public sealed record PlateCornerEditDto(
		int?                  Index  = null,
		LocationDto?          Near   = null,
		bool?                 All    = null,
		string?               Type   = null,
		double?               X      = null,
		double?               Y      = null)
	{
		/// <summary>
		/// Any JSON properties that match no constructor parameter land here instead of being
		/// dropped, so they can still be inspected after deserialization.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, JsonElement>? UnknownKeys { get; init; }
	}

	public sealed record CornerChamferDto(
		string Type,
		double X,
		double Y,
		double Dz1,
		double Dz2);

	public sealed record PlateCornerDto(
		int            Index,
		PointDto       Point,
		CornerChamferDto Chamfer);

	/// <summary>
	/// Edit and Index are separate numbers, so one edit that matches several corners yields one
	/// change record per corner. The trailing optional members default to null, so callers may
	/// leave them out.
	/// </summary>
	public sealed record PlateCornerChangeDto(
		int              Edit,
		int              Index,
		PointDto         Point,
		string           SelectedBy,
		string           Outcome,
		string?          Message,
		CornerChamferDto Before,
		CornerChamferDto Requested,
		double           EdgeBefore,
		double           EdgeAfter,
		double           CornerAngle,
		// Omitted from JSON when null.
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		CornerChamferDto? ReadBack = null,
		// Optional area-drop measurement; when null this key is omitted.
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		double?          ExpectedAreaDrop = null,
		// Distances measured along each adjacent edge. Omitted when null.
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		double?          MeasuredAlongPrevious = null,
		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		double?          MeasuredAlongNext = null);
}
