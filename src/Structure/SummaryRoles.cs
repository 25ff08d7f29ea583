using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Structure-specific reads of a model object for the summary: the place a member
    /// sits, and the kind of material.
    /// </summary>
    public static class SummaryRoles
    {
        // Concrete grades are written "C<strength>/<strength>", e.g. C30/37.
        private static readonly Regex ConcreteGrade = new Regex(@"^\s*C\d+\s*/\s*\d+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// The material type read from a member's material text. Only recognisable concrete
        /// is named; anything else yields null.
        /// </summary>
        public static string GuessMaterialType(string material)
        {
            // Null and blank text read alike and yield null, not an empty type.
            string text = (material ?? string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            // The grade pattern is anchored at the start, so "C30/37" matches but "S355 C30/37"
            // needs a concrete word.
            if (ConcreteGrade.IsMatch(text)
                || text.IndexOf("CONCRETE", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("BETON", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "CONCRETE";
            }
            return null;
        }

        /// <summary>
        /// What a model object occupies, in words: a column names its grid position and the
        /// levels it runs between; anything else names its place, if any, and the single
        /// level it is set at, or the levels between which it runs.
        /// </summary>
        public static string MemberAt(GridLocator grid, double[] a, double[] b)
        {
            if (StructureWording.RoleOfDirection(b[0] - a[0], b[1] - a[1], b[2] - a[2]) == "column")
            {
                double[] lower = a[2] <= b[2] ? a : b;
                // Compared by reference, so when both ends share one array the lower and upper
                // ends are the same point.
                double[] upper = ReferenceEquals(lower, a) ? b : a;
                var position = grid.Locate(lower[0], lower[1], 300d);
                // With no grid name the plain coordinates are rounded to whole units, e.g. x
                // 1234.6 gives "x 1235".
                string name = position.Text ?? "x " + lower[0].ToString("0", CultureInfo.InvariantCulture) + ", y " + lower[1].ToString("0", CultureInfo.InvariantCulture);
                return name + " " + grid.LevelText(lower[2]) + " to " + grid.LevelText(upper[2]);
            }

            string below = grid.LevelText(a[2]);
            string above = grid.LevelText(b[2]);
            string place = grid.PlaceOf(a, b);
            // Equal level texts collapse to one level; otherwise the lower end's level comes first
            // whichever end is given first.
            string levels = string.Equals(below, above, StringComparison.Ordinal) ? below
                : a[2] <= b[2] ? below + " to " + above
                : above + " to " + below;
            // Without a place the text is only the levels.
            return place != null ? place + " " + levels : levels;
        }
    }
}
