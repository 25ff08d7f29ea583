using System;
using System.Collections.Generic;
using System.Globalization;
using ModelContextProtocol;

namespace TeklaMcpServer.Services
{
	/// <summary>
	/// The sheet size an agent asked for: fit, an ISO name turned the way portrait asks, or a WIDTHxHEIGHT in mm taken as it stands (portrait when the height is the longer side).
	/// </summary>
	internal sealed record SheetSizeRequest(bool Fit, string Name, double Width, double Height, bool Portrait)
	{
		/// <summary>'A3 420 x 297 mm', '500 x 350 mm' or 'fit (portrait)', for messages.</summary>
		public string Describe()
		{
			// A fit request carries no size yet, so only the orientation is shown; Name is null
			// for a WIDTHxHEIGHT size and is then left out.
			return Fit ? "fit (" + (Portrait ? "portrait" : "landscape") + ")" : ((Name == null ? string.Empty : Name + " ") + SheetSizes.Format(Width, Height));
		}
	}

	/// <summary>
	/// The sheet size as the agent asks for it and the rule that turns a fit request into an actual size, kept here so it is tested without touching a model. Fit means the smallest ISO sheet, in the asked orientation, that holds the union of the view frames with a 10 mm margin each way.
	/// </summary>
	internal static class SheetSizes
	{
		/// <summary>The margin kept around the views on each side, in mm.</summary>
		public const double FitMargin = 10;

		/// <summary>The smallest side a WIDTHxHEIGHT size may have, in mm.</summary>
		public const double MinSide = 50;

		/// <summary>The biggest side a WIDTHxHEIGHT size may have, in mm: well beyond A0, so it only catches an obvious mistake.</summary>
		public const double MaxSide = 5000;

		/// <summary>The ISO sizes in mm, landscape: the name, the long side as width and the short side as height.</summary>
		public static readonly (string Name, double Width, double Height)[] Iso =
		{
			("A4", 297, 210), ("A3", 420, 297), ("A2", 594, 420), ("A1", 841, 594), ("A0", 1189, 841),
		};

		public static string Format(double width, double height)
		{
			// "0.#" keeps at most one decimal and drops a trailing zero, so 420 reads "420" and
			// 500.25 reads "500.3", with a dot in any culture.
			return string.Format(CultureInfo.InvariantCulture, "{0:0.#} x {1:0.#} mm", width, height);
		}

		/// <summary>
		/// What 'sheetSize' means: an ISO name, 'fit' or WIDTHxHEIGHT in mm (x or * between them), case and spacing free. portrait decides which way round an ISO name or fit is taken, landscape when it is left out; for WIDTHxHEIGHT the two numbers say the shape and giving portrait is an error.
		/// </summary>
		public static SheetSizeRequest Parse(string text, bool? portrait)
		{
			var raw = (text ?? string.Empty).Trim();
			if (raw.Length == 0)
				throw new ArgumentException("sheetSize is empty; give A4, A3, A2, A1, A0, fit, or WIDTHxHEIGHT in mm such as 500x350. Nothing was changed.");
			if (string.Equals(raw, "fit", StringComparison.OrdinalIgnoreCase))
				return new SheetSizeRequest(true, null, 0, 0, portrait == true);
			foreach (var iso in Iso)
				if (string.Equals(raw, iso.Name, StringComparison.OrdinalIgnoreCase))
				{
					var p = portrait == true;
					// Iso holds landscape sizes, so portrait swaps them: A3 portrait is 297 wide
					// and 420 high.
					return new SheetSizeRequest(false, iso.Name, p ? iso.Height : iso.Width, p ? iso.Width : iso.Height, p);
				}
			// Only "X" and "*" are folded into "x"; a string with more than one separator splits
			// into more than two parts and is refused below.
			var parts = raw.Replace("X", "x").Replace("*", "x").Split('x');
			if (parts.Length == 2 && double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var b))
			{
				// Even portrait=false is refused here, because the two numbers already fix the
				// orientation.
				if (portrait != null)
					throw new ArgumentException("portrait applies to an ISO size (A4..A0) and to fit; a WIDTHxHEIGHT size already says which way round it is. Nothing was changed.");
				if (a < MinSide || b < MinSide || a > MaxSide || b > MaxSide)
					throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "sheetSize {0} is out of range: each side must be {1:0} to {2:0} mm. Nothing was changed.", raw, MinSide, MaxSide));
				// A square size counts as landscape, since portrait needs the height strictly
				// longer.
				return new SheetSizeRequest(false, null, a, b, b > a);
			}
			throw new ArgumentException("sheetSize '" + raw + "' is not understood; give A4, A3, A2, A1, A0, fit, or WIDTHxHEIGHT in mm such as 500x350. Nothing was changed.");
		}

		/// <summary>
		/// The union of the frames: the smallest rectangle that holds every four-number frame, skipping null and malformed entries. Null when there is no frame at all.
		/// </summary>
		public static double[] Union(IEnumerable<double[]> frames)
		{
			double[] u = null;
			foreach (var f in frames)
			{
				if (f == null || f.Length != 4)
					continue;
				// Frames read as left, bottom, right, top, so the union keeps the two smallest low
				// corners and the two largest high corners.
				u = u == null ? new[] { f[0], f[1], f[2], f[3] } : new[] { Math.Min(u[0], f[0]), Math.Min(u[1], f[1]), Math.Max(u[2], f[2]), Math.Max(u[3], f[3]) };
			}
			return u;
		}

		/// <summary>
		/// The fit sheet around the given frames: the smallest ISO size, landscape or portrait per portrait, that holds the union with the margin each way. Throws when there are no frames, null when even A0 in the wanted orientation is too small.
		/// </summary>
		public static SheetSizeRequest ChooseFit(IEnumerable<double[]> frames, bool portrait, out double neededWidth, out double neededHeight)
		{
			var u = Union(frames) ?? throw new ArgumentException("fit needs at least one view frame on the sheet.");
			// The margin counts on both sides: views spanning 0 to 380 need 380 + 20 = 400 mm,
			// which fits A3 landscape (420).
			neededWidth = Math.Round(u[2] - u[0] + 2 * FitMargin, 1);
			neededHeight = Math.Round(u[3] - u[1] + 2 * FitMargin, 1);
			// Iso runs from the smallest size up, so the first one that fits is the smallest one.
			foreach (var c in Iso)
			{
				double w, h;
				if (portrait)
				{
					w = c.Height;
					h = c.Width;
				}
				else
				{
					w = c.Width;
					h = c.Height;
				}
				if (neededWidth <= w && neededHeight <= h)
					return new SheetSizeRequest(false, c.Name, w, h, portrait);
			}

			// The orientation is never flipped to make a fit; the caller gets null.
			return null;
		}

		/// <summary>True when the frame passes the sheet edge by more than 0.5 mm; the allowance covers a framing that is exact but reported a hair off.</summary>
		public static bool Outside(double[] frame, double width, double height)
		{
			return frame[0] < -0.5 || frame[1] < -0.5 || frame[2] > width + 0.5 || frame[3] > height + 0.5;
		}

		public static bool Same(double width1, double height1, double width2, double height2)
		{
			// Sizes within 0.5 mm each way count as equal, the same allowance Outside uses.
			return Math.Abs(width1 - width2) <= 0.5 && Math.Abs(height1 - height2) <= 0.5;
		}
	}
}
