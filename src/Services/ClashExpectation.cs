using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Services
{
	// Tekla's clash check ignores holes, so some reported clashes are intended pass-throughs:
	// a part passing through a holes-only bolt group, or a rod passing through a hole. These
	// helpers recognise those cases and group clash reasons into stable categories.
	public static class ClashExpectation
	{
		public const string HolesOnlyReason =
			"a part passing through a holes-only bolt group (its Bolt flag is off, so it is only holes; Tekla's clash check does not know that)";

		public const string RodThroughHoleReason =
			"rod passes through a hole (Tekla's clash check ignores holes)";

		// Bolt assembly clearance: no bolt solid may enter the part, since Tekla's clash check
		// tests the bolt's assembly space rather than the bolt itself.
		public const string BoltClearanceReason =
			"bolt assembly clearance: no bolt solid enters the part (Tekla's clash check tests the bolt's assembly space, not the bolt)";

		// True for a round bar (profile name D/RD/RB/ROD/ROUND followed by a number, or an "RU" profile type).
		public static bool IsRoundBarProfile(string profile, string profileType)
		{
			if (!string.IsNullOrWhiteSpace(profile) && RoundBarName.IsMatch(profile.Trim()))
			{
				return true;
			}

			return string.Equals(profileType?.Trim(), "RU", StringComparison.OrdinalIgnoreCase);
		}

		// Distance from a point to the infinite line through a and b; when a and b coincide,
		// the distance to a.
		public static double DistanceToLine(
			double px, double py, double pz,
			double ax, double ay, double az,
			double bx, double by, double bz)
		{
			double dx = bx - ax, dy = by - ay, dz = bz - az;
			double ex = px - ax, ey = py - ay, ez = pz - az;
			double lenSq = dx * dx + dy * dy + dz * dz;
			// Guards the division below; a zero-length axis would otherwise give NaN or infinity.
			if (lenSq < 1e-12)
			{
				return Math.Sqrt(ex * ex + ey * ey + ez * ez);
			}

			// Cross product of the point offset and the axis; its length over the axis length is
			// the perpendicular distance. Example: a=(0,0,0), b=(2,0,0), p=(1,3,0) gives cross
			// (0,0,-6), sqrt(36/4) = 3.
			double cx = ey * dz - ez * dy;
			double cy = ez * dx - ex * dz;
			double cz = ex * dy - ey * dx;
			return Math.Sqrt((cx * cx + cy * cy + cz * cz) / lenSq);
		}

		public static bool HoleOnAxis(double distanceToAxis, double holeDiameter)
		{
			// A zero or negative diameter never counts as on-axis; the 1e-6 tolerance lets a point
			// lying exactly on the hole edge pass despite rounding.
			return holeDiameter > 0 && distanceToAxis <= holeDiameter / 2 + 1e-6;
		}

		// Nominal bolt head radius, taken as 0.9 × the bolt size.
		public static double HeadRadius(double boltSize) => 0.9 * boltSize;

		// Distance from a point to an axis-aligned box (0 when inside).
		public static double DistanceToBox(
			double px, double py, double pz,
			double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
		{
			// Each axis contributes only the gap outside the box, zero when the point lies between
			// min and max. Example: px=12 with box 0..10 gives dx=2.
			double dx = Math.Max(Math.Max(minX - px, 0.0), px - maxX);
			double dy = Math.Max(Math.Max(minY - py, 0.0), py - maxY);
			double dz = Math.Max(Math.Max(minZ - pz, 0.0), pz - maxZ);
			return Math.Sqrt(dx * dx + dy * dy + dz * dz);
		}

		// True when EVERY bolt position keeps its head (bolt-head radius) clear of the member's AABB.
		// Empty input (no bolt evidence) conservatively returns false — keep the clash.
		public static bool BoltsClearOfBox(
			IEnumerable<(double X, double Y, double Z)> positions,
			double headRadius,
			double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
		{
			bool any = false;
			foreach (var (x, y, z) in positions)
			{
				any = true;
				// Strict less-than: a bolt exactly one head radius from the box still counts as
				// clear, and the first bolt that is too close ends the scan.
				if (DistanceToBox(x, y, z, minX, minY, minZ, maxX, maxY, maxZ) < headRadius)
				{
					return false;
				}
			}

			// Stays false when the sequence yields nothing, so a clash with no bolt positions is
			// kept rather than excused.
			return any;
		}

		// Groups a clash reason into a coarse, planner-friendly category so a plan step can branch
		// on the class of result instead of matching English prose. The three known reasons each
		// map to a stable bucket; anything else — a real clash, a generic "Clash x times" with no
		// pass-through reason at all, or an entry with no reason recorded — is "other" (a genuine
		// problem a caller must NOT treat as an intended connection).
		// Pure function over the reason string, so it is testable without Tekla.
		public static string ReasonGroup(string reason)
		{
			if (reason == null)
			{
				return "other";
			}

			if (reason == HolesOnlyReason)
			{
				return "holesOnlyBoltGroup";
			}

			// Prefix match rather than equality, so a rod reason with extra text appended after
			// the constant still lands in this bucket.
			if (reason.StartsWith(RodThroughHoleReason, StringComparison.Ordinal))
			{
				return "rodThroughHole";
			}

			if (reason == BoltClearanceReason)
			{
				return "boltClearance";
			}

			return "other";
		}

		// Summary sentence for intended clashes; when they are not listed, it names the fields
		// where they are counted.
		public static string Summary(int likelyExpected, int listed, bool includeExpected = true,
			int sampled = 0, int notChecked = 0)
		{
			// Nothing intended means no sentence at all, so callers can append the result
			// unconditionally.
			if (likelyExpected <= 0)
			{
				return string.Empty;
			}

			if (includeExpected)
			{
				return $" {likelyExpected} of the {listed} listed clash(es) look intended "
					+ "(likelyExpected + reason: Tekla's clash check ignores holes).";
			}

			// The sample field is named only when some expected clashes were sampled.
			string where = "expectedByReason" + (sampled > 0 ? $", {sampled} in expectedSample" : string.Empty);
			return $" {likelyExpected} clash(es) look intended (Tekla's clash check ignores holes) "
				+ $"and are not listed: counted in {where}; includeExpected=true lists them."
				+ (notChecked > 0 ? $" {notChecked} lower-ranked pair(s) were not checked for this." : string.Empty);
		}

		/// <summary>
		/// Requires a digit right after the prefix, with optional whitespace, so names such as
		/// "ROUNDTUBE" or a bare "D" do not match.
		/// </summary>
		static readonly Regex RoundBarName = new Regex(
			@"^(D|RD|RB|ROD|ROUND)\s*[0-9]",
			RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
	}
}
