using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What a PDF export is asked to do, already validated and normalised: a null
    /// field means the model/drawing default.
    /// </summary>
    internal sealed record PdfExportOptions(
        string ColorMode,
        string PaperSize,
        string Orientation,
        string Scaling,
        double? ScaleFactor)
    {
        /// <summary>
        /// The accepted values; the matched entry is the string kept in the options.
        /// </summary>
        public static readonly string[] ColorModes = { "color", "blackAndWhite", "grayscale" };
        public static readonly string[] PaperSizes = { "auto", "A0", "A1", "A2", "A3", "A4", "A5" };
        public static readonly string[] Orientations = { "auto", "portrait", "landscape" };
        public static readonly string[] ScalingModes = { "fit", "scale" };

        public static readonly PdfExportOptions Default =
            new PdfExportOptions(null, null, null, null, null);

        /// <summary>
        /// Case-insensitive match against the vocabulary; empties mean "keep the
        /// default". A scaleFactor alone selects the manual scaling mode; combining
        /// it with <c>scaling="fit"</c> is refused.
        /// </summary>
        public static PdfExportOptions Parse(
            string colorMode, string paperSize, string orientation, string scaling, double? scaleFactor)
        {
            string mode = Pick(colorMode, ColorModes, "colorMode");
            string size = Pick(paperSize, PaperSizes, "paperSize");
            string orient = Pick(orientation, Orientations, "orientation");
            string fit = Pick(scaling, ScalingModes, "scaling");

            // A scaleFactor is checked before scaling is resolved, so a valid factor alone turns
            // the mode into "scale".
            if (scaleFactor.HasValue)
            {
                double f = scaleFactor.Value;
                // NaN and infinity are refused explicitly, since NaN would pass both numeric
                // comparisons; 1.0 means 100 % and 100 is the largest factor allowed.
                if (double.IsNaN(f) || double.IsInfinity(f) || f <= 0 || f > 100)
                {
                    throw new ArgumentException(
                        FormattableString.Invariant($"scaleFactor {f} is not valid: use a number above 0 and at most 100 (1.0 = 100 %)."),
                        nameof(scaleFactor));
                }
                if (fit == "fit")
                {
                    throw new ArgumentException(
                        "scaleFactor cannot be combined with scaling=\"fit\"; use scaling=\"scale\" or omit scaling.",
                        nameof(scaleFactor));
                }
                fit = "scale";
            }
            else if (fit == "scale")
            {
                throw new ArgumentException(
                    "scaling=\"scale\" needs a scaleFactor (e.g. 0.5 for half size).",
                    nameof(scaling));
            }
            return new PdfExportOptions(mode, size, orient, fit, scaleFactor);
        }

        private static string Pick(string value, string[] valid, string name)
        {
            // Null, empty and whitespace-only input all mean the default and are kept as null.
            if (string.IsNullOrWhiteSpace(value)) return null;
            string trimmed = value.Trim();
            foreach (string v in valid)
            {
                // The vocabulary's own spelling is returned, so " A4 " or "a4" is stored as "A4".
                if (string.Equals(v, trimmed, StringComparison.OrdinalIgnoreCase)) return v;
            }
            // The message quotes the value untrimmed, as it was given.
            throw new ArgumentException(
                name + " '" + value + "' is not valid. Valid values: " + string.Join(", ", valid) + ".",
                name);
        }
    }
}
