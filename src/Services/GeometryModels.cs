using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// A validated request for a part section: at most one of station, midPlane, plane or
/// through, the solid form and the outline cap. With none of them given, the default
/// planes are used.
/// </summary>
public sealed record PartSectionRequest(
	string Guid,
	SectionStationDto? Station,
	bool MidPlane,
	SectionPlaneInputDto? Plane,
	IReadOnlyList<LocationDto>? Through,
	string Solid,
	int MaxPoints,
	bool DefaultPlane = false);

/// <summary>
/// A validated request for the part geometry. <c>maxFaces</c>/<c>faceVertices</c>
/// only refine the faces block, so faceVertices without faces: true is refused rather
/// than silently ignored.
/// </summary>
public sealed record PartGeometryRequest(
	string Guid,
	bool Faces,
	int MaxFaces,
	bool FaceVertices,
	string Solid);

/// <summary>
/// The pure, Tekla-free validation and clamping of the geometry reader surface: input ->
/// a normalized request or a clear error, with no model touch.
/// </summary>
public static partial class GeometryValidation {
	/// <summary>Default outline resolution for a section.</summary>
	public const int DefaultSectionPoints = 300;

	/// <summary>Largest outline asked for.</summary>
	public const int MaxSectionPoints = 2000;

	/// <summary>Default cap on the faces block.</summary>
	public const int DefaultMaxFaces = 12;

	/// <summary>Largest faces block asked for.</summary>
	public const int MaxFaces = 60;

	/// <summary>The accepted solid forms.</summary>
	public static readonly string[] SolidValues = { "as_built", "before_cuts", "raw" };

	/// <summary>The solid form of a request, defaulted to as_built: the faithful shape of the part (cuts and fittings applied). Unknown values are refused with the allowed list.</summary>
	public static string ParseSolid(string? solid) {
		// A null, empty or all-blank solid falls back to as_built.
		if (string.IsNullOrWhiteSpace(solid))
			return "as_built";
		string trimmed = solid.Trim();
		// The match ignores case but returns the canonical spelling from SolidValues, so "RAW"
		// comes back as "raw".
		return SolidValues.FirstOrDefault(v =>
			       string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase))
		       ?? throw new ModelEditValidationException(
			       $"Invalid solid '{trimmed}'. Allowed values: as_built (all cuts and fittings, the default), " +
			       "before_cuts (fittings only, no cuts), raw (no cuts and no fittings).");
	}

	/// <summary>The guid argument, checked and trimmed: required, and either a GUID or a Tekla object ID.</summary>
	public static string RequireIdentifier(string? guid, string name = "guid") {
		// The identifier is checked in trimmed form, and the trimmed value is returned, so
		// surrounding spaces never reach the model lookup.
		if (string.IsNullOrWhiteSpace(guid) || !ModelEditValidation.IsWellFormedIdentifier(guid.Trim()))
			throw new ModelEditValidationException(
				$"{name} '{guid}' is neither a GUID nor a Tekla object ID.");
		return guid.Trim();
	}

	/// <summary>
	/// Validates the options first with an empty Guid, then stamps the checked identifier onto the
	/// copy.
	/// </summary>
	public static PartSectionRequest ValidateSection(
		string? guid, SectionStationDto? station, bool midPlane, SectionPlaneInputDto? plane,
		IReadOnlyList<LocationDto>? through, string? solid, int maxPoints) {
		string id = RequireIdentifier(guid);
		PartSectionRequest request =
			ValidateSectionOptions(station, midPlane, plane, through, solid, maxPoints);
		return request with { Guid = id };
	}

	public static PartSectionRequest ValidateSectionOptions(
		SectionStationDto? station, bool midPlane, SectionPlaneInputDto? plane,
		IReadOnlyList<LocationDto>? through, string? solid, int maxPoints) {
		// Every plane choice given is collected so the error can name all of them, for example
		// "station and plane".
		var provided = new List<string>();
		if (station is not null) provided.Add("station");
		if (midPlane) provided.Add("midPlane");
		if (plane is not null) provided.Add("plane");
		if (through is not null) provided.Add("through");
		if (provided.Count > 1)
			throw new ModelEditValidationException(
				$"Give only one section plane, not {string.Join(" and ", provided)}: " +
				"station {from, along} (square to a beam or column), midPlane: true (a contour " +
				"plate's mid-thickness), plane {origin, normal}, or through [3 points].");
		// With no plane choice given, the request is marked to use the default planes.
		bool defaultPlane = provided.Count == 0;

		if (station is not null) {
			// STRICT, like every other input: a misspelled sub-field is never silently
			// ignored.
			if (station.UnknownKeys is { Count: > 0 } unknown)
				throw new ModelEditValidationException(
					$"station: unknown key(s) {Keys(unknown.Keys)}. A station is " +
					"{from: \"start\"|\"end\", along: mm}, e.g. {\"from\": \"end\", \"along\": 150}.");
			// Only the value is checked here; a missing from falls back to "start", and the
			// request keeps the raw DTO.
			ModelEditValidation.ParseEnum(station.From, new[] { "start", "end" }, "start", "station.from");
			if (station.Along is not { } alongMm)
				throw new ModelEditValidationException(
					"station.along is required: millimetres from the chosen end face " +
					"(0 = the face).");
			// A NaN along would slip past the negative test below, so finiteness is checked first.
			ModelEditValidation.RequireFinite(alongMm, "station.along");
			if (alongMm < 0)
				throw new ModelEditValidationException(
					"station.along must not be negative; use from: \"end\" to measure from the " +
					"other end.");
		}
		if (plane is not null) {
			if (plane.UnknownKeys is { Count: > 0 } unknown)
				throw new ModelEditValidationException(
					$"plane: unknown key(s) {Keys(unknown.Keys)}. A plane is " +
					"{origin: point, normal: {x, y, z}}, e.g. " +
					"{\"origin\": {\"x\": 0, \"y\": 0, \"z\": 3000}, \"normal\": {\"x\": 0, \"y\": 0, \"z\": 1}}.");
			GridSyntax.ValidateLocation(plane.Origin, "plane.origin");
			RequireDirection(plane.Normal, "plane.normal");
		}
		if (through is not null) {
			if (through.Count != 3)
				throw new ModelEditValidationException(
					$"through must be exactly 3 points (got {through.Count}).");
			for (int i = 0; i < 3; i++)
				GridSyntax.ValidateLocation(through[i], $"through[{i}]");
			// Points that carry anything other than literal X, Y and Z cannot be resolved here, so
			// collinearity is only checked when all three are plain coordinates.
			if (through.All(IsPlainCoordinate)) {
				// Literal coordinates are checkable right away: three collinear points
				// define no plane.
				List<Vec3> points = through.Select(l =>
					new Vec3(l.X!.Value + (l.Dx ?? 0), l.Y!.Value + (l.Dy ?? 0),
						l.Z!.Value + (l.Dz ?? 0))).ToList();
				if (SectionGeometry.PlaneThrough(points[0], points[1], points[2],
					    out string? reason) is null)
					throw new ModelEditValidationException($"through: {reason}.");
			}
		}
		// A cap of 0 would give no outline, so the range is 1 to 2000.
		if (maxPoints is < 1 or > MaxSectionPoints)
			throw new ModelEditValidationException(
				$"maxPoints must be 1-{MaxSectionPoints} (got {maxPoints}).");
		// Guid stays empty here; ValidateSection fills it in.
		return new PartSectionRequest(string.Empty, station, midPlane, plane, through,
			ParseSolid(solid), maxPoints, defaultPlane);
	}

	public static PartGeometryRequest ValidateGeometry(
		string? guid, bool faces, int maxFaces, bool faceVertices, string? solid) {
		string id = RequireIdentifier(guid);
		PartGeometryRequest request = ValidateGeometryOptions(faces, maxFaces, faceVertices, solid);
		return request with { Guid = id };
	}

	public static PartGeometryRequest ValidateGeometryOptions(
		bool faces, int maxFaces, bool faceVertices, string? solid) {
		if (maxFaces is < 1 or > MaxFaces)
			throw new ModelEditValidationException(
				$"maxFaces must be 1-{MaxFaces} (got {maxFaces}).");
		// faceVertices only refines the faces block, so it is refused when faces is false.
		if (faceVertices && !faces)
			throw new ModelEditValidationException(
				"faceVertices needs faces: true.");
		return new PartGeometryRequest(string.Empty, faces, maxFaces, faceVertices,
			ParseSolid(solid));
	}

	/// <summary>The outline cap for profile.outline: over the same 1-MaxSectionPoints bound the plane section's maxPoints gets.</summary>
	public static int ValidateOutlineMaxPoints(int maxPoints) {
		if (maxPoints is < 1 or > MaxSectionPoints)
			throw new ModelEditValidationException(
				$"maxPoints must be 1-{MaxSectionPoints} (got {maxPoints}).");
		return maxPoints;
	}

	/// <summary>A direction input, checked: a {x, y, z} object of finite numbers that is not the zero vector (there is no direction in it).</summary>
	internal static Vec3 RequireDirection(DirectionInputDto? direction, string name) {
		if (direction is null)
			throw new ModelEditValidationException(
				$"{name} is required: a direction {{x, y, z}}, e.g. {{\"x\": 0, \"y\": 0, \"z\": 1}}.");
		if (direction.UnknownKeys is { Count: > 0 } unknown)
			throw new ModelEditValidationException(
				$"{name}: unknown key(s) {Keys(unknown.Keys)}. A direction is {{x, y, z}}.");
		// Missing components count as zero, so {z: 1} is the unit Z direction.
		double x = direction.X ?? 0;
		double y = direction.Y ?? 0;
		double z = direction.Z ?? 0;
		ModelEditValidation.RequireFinite(x, $"{name}.x");
		ModelEditValidation.RequireFinite(y, $"{name}.y");
		ModelEditValidation.RequireFinite(z, $"{name}.z");
		var v = new Vec3(x, y, z);
		// A length under 1e-9 counts as zero, which rejects tiny vectors as well as exact zeros.
		if (v.Length < 1e-9)
			throw new ModelEditValidationException(
				$"{name} must not be zero: give at least one non-zero component.");
		return v;
	}

	private static string Keys(IEnumerable<string> keys) =>
		string.Join(", ", keys.Select(k => $"'{k}'"));

	/// <summary>A location given as literal X, Y and Z only: no grid, level or member frame to resolve.</summary>
	private static bool IsPlainCoordinate(LocationDto location) =>
		location.X.HasValue && location.Y.HasValue && location.Z.HasValue
		&& location.Grid is null && location.Level is null && location.Frame is null;
}
