using System;
using System.Collections.Generic;
using System.Linq;
using TS = Tekla.Structures;

namespace TeklaMcpServer.Services
{
	// ═════════════════════════════════════════════════════════════════════
	//  Joint plates placed on named faces.
	//
	//  A plate sits on a FACE of the primary or the secondary member of a
	//  joint. The catalog below names those faces ("primary.flangeTips",
	//  "primary.flangeFace", "secondary.end" …), the joint axis each one
	//  faces along, its normal's sign, and the kind of joint it needs.
	//  A few short aliases ("primary.top", "secondary.bottom") are accepted
	//  as well.
	// ═════════════════════════════════════════════════════════════════════

	/// <summary>One catalog entry: a face's name, the joint axis and normal sign it faces along, which
	/// kind of joint it requires, and what it means.</summary>
	internal sealed record PlateFaceKind(string Name, JointAxis Axis, int Normal, string Requires, string Meaning);

	/// <summary>Every face a plate can name — the catalog, with lookup by name.</summary>
	internal static class PlateFaces
	{
		/// <summary>
		/// These four strings are the only Requires values used in the catalog. Code that checks a
		/// joint's kind against Requires must use the same spelling.
		/// </summary>
		public const string AnyJoint = "any";
		public const string WebSide = "web-side";
		public const string FlangeFace = "flange-face";
		/// <summary>
		/// Only the primary's flange-level faces, those along JointAxis.Up, carry this requirement.
		/// Every secondary face uses AnyJoint.
		/// </summary>
		public const string PrimaryLevel = "primary-level";

		/// <summary>The kind a face name means, or null.</summary>
		public static PlateFaceKind Find(string name)
		{
			// A null name becomes empty and surrounding spaces are dropped, so " primary.top "
			// resolves as "primary.top". An empty or unknown name matches no entry and Find
			// returns null, not an exception.
			var key = (name ?? string.Empty).Trim();
			// The alias is swapped in before the catalog search, so "secondary.bottom" returns the
			// "secondary.bottomFlange.bottom" entry, whose Name is the full catalog name, not the
			// alias.
			if (Aliases.TryGetValue(key, out var alias)) key = alias;
			// Names compare without regard to case, so "PRIMARY.WEB" finds "primary.web". If two
			// entries ever shared a name, the first in All would win.
			return All.FirstOrDefault(f => string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>The face names along <paramref name="axis"/>, or the whole list when it is null.</summary>
		public static string Names(JointAxis? axis = null)
			=> string.Join(", ", All.Where(f => axis is null || f.Axis == axis.Value).Select(f => f.Name));

		/// <summary>The catalog, with the face names <see cref="Find"/> accepts (plus its aliases).</summary>
		public static readonly IReadOnlyList<PlateFaceKind> All = new[]
		{
			new PlateFaceKind("primary.face", JointAxis.Out, 1, AnyJoint,
				"the primary's outer plane facing the secondary: its flange tips (web-side joint) or the outer face of the flange met (flange-face joint); out = 0"),
			new PlateFaceKind("primary.flangeTips", JointAxis.Out, 1, WebSide,
				"the plane of the primary's flange tips on the secondary's side; out = 0"),
			new PlateFaceKind("primary.web", JointAxis.Out, 1, WebSide,
				"the primary's web face on the secondary's side"),
			new PlateFaceKind("primary.webFar", JointAxis.Out, -1, WebSide,
				"the primary's web face on the far side, facing away from the secondary"),
			new PlateFaceKind("primary.flangeFace", JointAxis.Out, 1, FlangeFace,
				"the outer face of the primary flange the secondary meets; out = 0"),
			new PlateFaceKind("primary.topFlange.top", JointAxis.Up, 1, PrimaryLevel, "the top of the primary"),
			new PlateFaceKind("primary.topFlange.bottom", JointAxis.Up, -1, PrimaryLevel,
				"the underside of the primary's top flange"),
			new PlateFaceKind("primary.bottomFlange.top", JointAxis.Up, 1, PrimaryLevel,
				"the top face of the primary's bottom flange"),
			new PlateFaceKind("primary.bottomFlange.bottom", JointAxis.Up, -1, PrimaryLevel,
				"the underside of the primary"),
			new PlateFaceKind("secondary.end", JointAxis.Out, -1, AnyJoint,
				"the secondary's end (after the fitting), facing the primary"),
			new PlateFaceKind("secondary.webRight", JointAxis.Across, 1, AnyJoint,
				"the secondary's web face on the right (looking from the secondary at the primary)"),
			new PlateFaceKind("secondary.webLeft", JointAxis.Across, -1, AnyJoint,
				"the secondary's web face on the left"),
			new PlateFaceKind("secondary.topFlange.top", JointAxis.Up, 1, AnyJoint, "the top of the secondary; up = 0"),
			new PlateFaceKind("secondary.topFlange.bottom", JointAxis.Up, -1, AnyJoint,
				"the underside of the secondary's top flange"),
			new PlateFaceKind("secondary.bottomFlange.top", JointAxis.Up, 1, AnyJoint,
				"the top face of the secondary's bottom flange"),
			new PlateFaceKind("secondary.bottomFlange.bottom", JointAxis.Up, -1, AnyJoint,
				"the underside of the secondary")
		};

		/// <summary>
		/// Aliases map a short name onto a catalog name, never onto another alias, since Find
		/// resolves only one step. A target missing from All makes the alias return null.
		/// </summary>
		private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
		{
			["primary.top"] = "primary.topFlange.top",
			["primary.bottom"] = "primary.bottomFlange.bottom",
			["secondary.top"] = "secondary.topFlange.top",
			["secondary.bottom"] = "secondary.bottomFlange.bottom",
		};
	}

	/// <summary>One plate: where it is anchored, its size, outline, material and part name.</summary>
	internal sealed record PlateItemSpec(
		string Name,
		string Anchor,
		bool AnchorIsPlate,
		double Offset,
		double Thickness,
		double? Width,
		double? Height,
		double? Length,
		double? Top,
		string TopFrom,
		double? Across,
		double? Start,
		string StartFrom,
		bool StartFromIsPlate,
		bool Inward,
		IReadOnlyList<(double U, double A)> Outline,
		string Material,
		string PartName,
		JointAxis Axis);

}
