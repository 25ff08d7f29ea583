using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace TeklaMcpServer.Services
{
	/// <summary>
	/// A side plate lapping across a primary's flange tips can run past the primary's end, at a corner: there it is welded to nothing and its bolts clamp only the plates. This is the choice the agent makes: trim it flush with the primary's steel and keep the bolts that still have plate, build it running past, or extend the primary with obdedor_modify_part_handles. It is pure, so the wording of those answers is tested without a model.
	/// </summary>
	internal static class SidePlateAtPrimaryEnd
	{
		/// <summary>What the argument means: trim it to the primary's steel, or build it running past.</summary>
		public const string Trim = "trim", Past = "past";

		/// <summary>An overhang up to this many mm is only warned about.</summary>
		public const double Tolerance = 5;

		/// <summary>
		/// The line this argument has in the tools that carry it.
		/// </summary>
		public const string ArgumentText = "Side plate running past the primary end (an L corner): trim = cut flush with it (bolts off it refused), past = build as planned. Default: refused.";

		/// <summary>
		/// The line it has on the tool that applies a stored connection entry.
		/// </summary>
		public const string ApplyArgumentText = "Beam to beam entries with a side plate: trim or past at a primary end. Default: refused.";

		/// <summary>The tool that builds a side plate, the only place the argument means anything.</summary>
		public const string BuilderTool = "obdedor_build_beam_to_beam_connection";

		/// <summary>
		/// Null for unset, else trim or past; anything else is refused.
		/// </summary>
		public static string Normalize(string value)
		{
			// Blank means unset, which refuses a corner later instead of picking a mode.
			if (string.IsNullOrWhiteSpace(value))
				return null;
			var t = value.Trim();
			if (string.Equals(t, Trim, StringComparison.OrdinalIgnoreCase))
				return Trim;
			if (string.Equals(t, Past, StringComparison.OrdinalIgnoreCase))
				return Past;
			throw new ArgumentException("atPrimaryEnd must be trim (cut the side plate flush with the primary's end) or past (build it running past); omit it to be refused at a primary's end.");
		}

		/// <summary>
		/// Checks a saved entry's arguments: a stored atPrimaryEnd must read as trim or past and needs a positive sidePlateThickness beside it. Throws otherwise.
		/// </summary>
		public static void CheckSaved(IReadOnlyDictionary<string, JsonElement> arguments)
		{
			foreach (var a in arguments)
			{
				if (!string.Equals(a.Key, "atPrimaryEnd", StringComparison.OrdinalIgnoreCase) || a.Value.ValueKind == JsonValueKind.Undefined || a.Value.ValueKind == JsonValueKind.Null)
					continue;
				// A non-string value is judged by its raw JSON text, so a number or true is
				// refused by Normalize rather than skipped.
				if (Normalize(a.Value.ValueKind == JsonValueKind.String ? a.Value.GetString() : a.Value.GetRawText()) == null)
					continue;
				var thickness = SidePlateThickness(arguments);
				// Zero, a negative or a non-numeric thickness all count as missing, the same test
				// ApplyProblem uses.
				if (!(thickness.HasValue && thickness.Value > 0))
					throw new ArgumentException("atPrimaryEnd is for a side plate: give sidePlateThickness too (a web joint never bolts beyond the primary's end).");
			}
		}

		/// <summary>
		/// The entry's sidePlateThickness when it is a number, else null; a non positive one means a web joint.
		/// </summary>
		public static double? SidePlateThickness(IReadOnlyDictionary<string, JsonElement> arguments)
		{
			foreach (var kv in arguments)
			{
				if (!string.Equals(kv.Key, "sidePlateThickness", StringComparison.OrdinalIgnoreCase))
					continue;
				// A key that matches but holds no number is passed over, and the search goes on
				// for another key whose case differs.
				if (kv.Value.ValueKind == JsonValueKind.Number && kv.Value.TryGetDouble(out var t))
					return t;
			}

			return null;
		}

		/// <summary>
		/// The reason this entry cannot carry atPrimaryEnd, null when it can: only the beam to beam builder makes a side plate.
		/// </summary>
		public static string ApplyProblem(string entryName, string tool, IReadOnlyDictionary<string, JsonElement> arguments, string atPrimaryEnd)
		{
			if (atPrimaryEnd == null)
				return null;
			// Ordinal comparison: the tool name has to match BuilderTool exactly, case included.
			if (tool != BuilderTool)
				return "atPrimaryEnd is for entries of " + BuilderTool + " (a side plate across the primary's flange tips); '" + entryName + "' is built by " + tool + ".";
			var thickness = SidePlateThickness(arguments);
			if (!(thickness.HasValue && thickness.Value > 0))
				return "atPrimaryEnd is for a side plate; '" + entryName + "' bolts to the web (no sidePlateThickness), and a web joint never bolts beyond the primary's end.";
			return null;
		}

		/// <summary>
		/// The side plate's extent against the primary's steel along the connection line, given the plate's half length, the primary's span, how the agent meant to meet its end, and the names for the words. A small overhang is a warning; a bigger one is refused without a mode, warned about with past, and with trim the plate is cut to the primary's steel and each bolt column is checked against the trimmed ends.
		/// </summary>
		public static Result Plan(double sideHalf, double primaryLo, double primaryHi, string mode, string primary, string secondary, double gauge, double hole, double minEdge, string basis)
		{
			var result = new Result { Lo = -sideHalf, Hi = sideHalf };
			// Coordinates run along the connection line with the secondary's axis at 0. The plate
			// spans -sideHalf to sideHalf and the primary spans primaryLo to primaryHi, so with
			// sideHalf 100 and primaryHi 60, pastHi is 40.
			var pastLo = Math.Max(0, primaryLo + sideHalf);
			var pastHi = Math.Max(0, sideHalf - primaryHi);
			result.Overhang = Math.Max(pastLo, pastHi);
			// Up to 0.5 mm is taken as flush, so no message at all.
			if (result.Overhang <= 0.5)
				return result;
			// The end named is the side that overhangs more; a lower end is turned into a positive
			// distance for the message.
			var primaryEnd = pastHi >= pastLo ? primaryHi : -primaryLo;
			var where = Invariant($"the {primary} ends {primaryEnd:0.#} mm past the {secondary}'s axis, the plate reaches {sideHalf:0.#}");
			// Past 0.5 mm but within Tolerance the plate is built as planned, with only a warning,
			// whatever the mode.
			if (result.Overhang <= Tolerance)
			{
				result.Warnings.Add(Invariant($"The side plate runs {result.Overhang:0.#} mm past the end of the {primary} ({where})."));
				return result;
			}
			if (mode == null)
			{
				result.Problems.Add(Invariant($"Corner at the primary's end, so atPrimaryEnd is needed (trim or past): the side plate would run {result.Overhang:0.#} mm past the end of the {primary} ({where}). ")
					+ Invariant($"atPrimaryEnd=trim cuts it flush with that end (bolts that fall off it are refused), atPrimaryEnd=past builds it running past; or extend the {primary} by {result.Overhang:0.#} mm (obdedor_modify_part_handles). ")
					+ "obdedor_apply_connection takes the same argument.");
				return result;
			}
			if (mode == Past)
			{
				result.Warnings.Add(Invariant($"The side plate runs {result.Overhang:0.#} mm past the end of the {primary} ({where}; atPrimaryEnd=past): that part is welded to nothing and its bolts clamp only the two plates."));
				return result;
			}
			// From here on the mode is trim, since Normalize lets through only trim, past or null.
			result.Trimmed = true;
			result.Lo = Math.Max(-sideHalf, primaryLo);
			result.Hi = Math.Min(sideHalf, primaryHi);
			// A leftover under 1 mm is treated as nothing, so no sliver of plate is built.
			if (result.Hi - result.Lo < 1)
			{
				result.Problems.Add(Invariant($"Nothing is left of the side plate after the trim: the {primary}'s steel does not reach the {secondary}'s axis ({where})."));
				return result;
			}
			result.Checks.Add(Invariant($"Side plate trimmed flush with the end of the {primary} (atPrimaryEnd=trim): {result.Hi - result.Lo:0.#} mm long, from {result.Lo:0.#} to {result.Hi:0.#} across the {secondary}'s web (planned {2 * sideHalf:0.#})."));
			// The two bolt columns sit at ±gauge/2; the 0.01 mm slack lets a hole that exactly
			// touches the trimmed end stay on.
			var run = gauge / 2;
			foreach (var x in new[] { -run, run })
			{
				if (x - hole / 2 < result.Lo - 0.01 || x + hole / 2 > result.Hi + 0.01)
				{
					// The primary has to grow enough for the bolt to keep minEdge: with a column
					// at 40, the trimmed end at 30 and minEdge 25, that is 40 + 25 - 30 = 35 mm.
					var extend = Math.Abs(x) + minEdge - (x < 0 ? -result.Lo : result.Hi);
					result.Problems.Add(Invariant($"The bolt column at {x:0.#} (boltGauge {gauge:0.#}) falls off the trimmed side plate (from {result.Lo:0.#} to {result.Hi:0.#}): {where}. ")
						+ Invariant($"Extend the {primary} by {Math.Ceiling(extend):0} mm (obdedor_modify_part_handles) so the bolt keeps {minEdge:0.#} mm to its end, or make the {secondary} the primary if it runs on."));
				}
				else
				{
					var edge = Math.Min(x - result.Lo, result.Hi - x);
					if (edge < minEdge)
						result.Warnings.Add(BoltEdgeDistance.Message(Invariant($"The bolt column at {x:0.#}"), edge, "the trimmed side plate's end", basis, Invariant($"extend the {primary} by {BoltEdgeDistance.Mm(BoltEdgeDistance.Shortfall(minEdge, edge))}")));
				}
			}
			return result;
		}

		/// <summary>The primary's steel span along the connection line, from the (sign aware) positions of the primary's axis ends, whichever way the part is drawn.</summary>
		public static (double Lo, double Hi) PrimarySpan(double alongPrimary, double length, double sign)
		{
			// Sign turns the primary's end positions into connection-line coordinates, and min/max
			// puts them in order however the part is drawn.
			var atStart = (0 - alongPrimary) * sign;
			var atEnd = (length - alongPrimary) * sign;
			return (Math.Min(atStart, atEnd), Math.Max(atStart, atEnd));
		}

		/// <summary>
		/// Formats the numbers with a dot in any culture, so the messages do not depend on the
		/// machine's locale.
		/// </summary>
		private static string Invariant(FormattableString text)
		{
			return text.ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// The bolt columns of a web joint that lie beyond the primary's web, given the primary's span along the connection line.
		/// </summary>
		/// <returns>One problem per bolt column that has nothing to bolt to; empty when both columns sit on the primary's web.</returns>
		public static List<string> WebBoltProblems(double primaryLo, double primaryHi, double gauge, double hole, string primary, string secondary)
		{
			var problems = new List<string>();
			var run = gauge / 2;
			foreach (var x in new[] { -run, run })
				if (x - hole / 2 < primaryLo - 0.01 || x + hole / 2 > primaryHi + 0.01)
					problems.Add(Invariant($"The bolt column at {x:0.#} (boltGauge {gauge:0.#}) is beyond the end of the {primary} (its web runs from {primaryLo:0.#} to {primaryHi:0.#} across the {secondary}'s web): nothing to bolt to. Extend the {primary} or make the {secondary} the primary."));
			return problems;
		}

		/// <summary>The plate's extent along the connection line, how far it runs past the primary, whether it was trimmed, and the messages for the agent.</summary>
		public sealed class Result
		{
			public double Lo { get; set; }
			public double Hi { get; set; }
			public double Overhang { get; set; }
			public bool Trimmed { get; set; }
			public List<string> Problems { get; } = new List<string>();
			public List<string> Warnings { get; } = new List<string>();
			public List<string> Checks { get; } = new List<string>();
		}
	}
}
