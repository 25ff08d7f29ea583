/*
 * Holds fixed bolt, nut and washer dimension tables keyed by a normalized standard name, and turns
 * a bolt size and length into offered lengths and a thread length. Geometry, Nut and Washer pass
 * the given text through Key before an ordinal match, and a geometry's DefaultNut and
 * DefaultWasher strings are keys into the Nuts and Washers lists. ThreadLength picks one of three
 * rules from the geometry's ThreadRule, while DefaultLengths and LengthsBetween produce candidate
 * lengths from a fixed step or from IsoLengths. Iso4017 copies Iso4014's rows, so Iso4014 must be
 * initialized first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TeklaMcpServer.Services.OfficeCatalog
{
    /// <summary>
    /// The ISO/EN bolt tables: per thread diameter the pitch, head dimensions, length range and
    /// thread columns of each bolt standard, the default nut and washer it combines with, and
    /// the nut and washer dimension tables. The lookups take a standard name in any common
    /// spelling ("ISO 4014", "iso-4014", "EN ISO 4014").
    /// </summary>
    public static class IsoBoltTables
    {
        // ISO 4014: partially threaded; thread = 2·d + (L <= 125 ? 6 : L <= 200 ? 12 : 25),
        // the whole length below the row's PartialFrom.
        public static readonly BoltGeometry Iso4014 = new BoltGeometry
        {
            Key = "iso4014", Standard = "ISO 4014", ThreadRule = "partial", DefaultNut = "iso4032", DefaultWasher = "iso7089",
            Rows = new[]
            {
                new BoltHeadRow(4, 0.7, 7, 2.8, 7.66, 1.4, 25, 40, 25, 0, 0, 0),
                new BoltHeadRow(5, 0.8, 8, 3.5, 8.79, 1.6, 25, 50, 30, 0, 0, 0),
                new BoltHeadRow(6, 1.0, 10, 4, 11.05, 2.0, 30, 60, 30, 0, 0, 0),
                new BoltHeadRow(8, 1.25, 13, 5.3, 14.38, 2.5, 40, 80, 35, 0, 0, 0),
                new BoltHeadRow(10, 1.5, 16, 6.4, 17.77, 3.0, 45, 100, 40, 0, 0, 0),
                new BoltHeadRow(12, 1.75, 18, 7.5, 20.03, 3.5, 50, 120, 45, 0, 0, 0),
                new BoltHeadRow(14, 2.0, 21, 8.8, 23.36, 4.0, 60, 140, 50, 0, 0, 0),
                new BoltHeadRow(16, 2.0, 24, 10, 26.75, 4.0, 65, 160, 50, 0, 0, 0),
                new BoltHeadRow(18, 2.5, 27, 11.5, 30.14, 5.0, 70, 180, 55, 0, 0, 0),
                new BoltHeadRow(20, 2.5, 30, 12.5, 33.53, 5.0, 80, 200, 65, 0, 0, 0),
                new BoltHeadRow(22, 2.5, 34, 14, 37.72, 5.0, 90, 220, 70, 0, 0, 0),
                new BoltHeadRow(24, 3.0, 36, 15, 39.98, 6.0, 90, 240, 70, 0, 0, 0),
                new BoltHeadRow(27, 3.0, 41, 17, 45.2, 6.0, 100, 260, 80, 0, 0, 0),
                new BoltHeadRow(30, 3.5, 46, 18.7, 50.85, 7.0, 110, 300, 90, 0, 0, 0),
                new BoltHeadRow(33, 3.5, 50, 21, 55.37, 7.0, 130, 320, 100, 0, 0, 0),
                new BoltHeadRow(36, 4.0, 55, 22.5, 60.79, 8.0, 140, 360, 110, 0, 0, 0),
            },
        };

        // ISO 4017 differs from ISO 4014 only in being fully threaded: the same head
        // dimensions, the same nut and washer, and the full-thread length range per size.
        public static readonly BoltGeometry Iso4017 = new BoltGeometry
        {
            Key = "iso4017", Standard = "ISO 4017", ThreadRule = "full", DefaultNut = "iso4032", DefaultWasher = "iso7089",
            Rows = Iso4014.Rows.Select(r => r with { From = FullFrom(r.D), To = FullTo(r.D), PartialFrom = 0 }).ToList(),
        };

        // EN 14399-4: 5 mm length steps, fixed thread columns — the short thread at the
        // exact short length, the fixed thread above it; shorter lengths are refused.
        public static readonly BoltGeometry En14399_4 = new BoltGeometry
        {
            Key = "en14399-4", Standard = "EN 14399-4", ThreadRule = "fixed", LengthStep = 5, DefaultNut = "en14399-4", DefaultWasher = "en14399-6",
            Rows = new[]
            {
                new BoltHeadRow(12, 1.75, 22,  8, 23.91,   4, 35,  95,  0, 23, 35,   19),
                new BoltHeadRow(16, 2.00, 27, 10, 29.56,   5, 40, 130,  0, 28, 40,   23),
                new BoltHeadRow(20, 2.50, 32, 13, 35.03,   6, 45, 155,  0, 33, 45,   27),
                new BoltHeadRow(22, 2.50, 36, 14, 39.55,   5, 50, 165,  0, 34, 50,   28),
                new BoltHeadRow(24, 3.00, 41, 15, 45.20,   6, 60, 195,  0, 39, 60,   31),
                new BoltHeadRow(27, 3.00, 46, 17, 50.85,   7, 70, 200,  0, 41, 70,   34),
                new BoltHeadRow(30, 3.50, 50, 19, 55.37,   7, 75, 200,  0, 44, 75,   36),
                new BoltHeadRow(36, 4.00, 60, 23, 66.44,   8, 85, 200,  0, 52, 85,   42),
            },
        };

        // EN 14399-3: 5 mm length steps, partial thread rule.
        public static readonly BoltGeometry En14399_3 = new BoltGeometry
        {
            Key = "en14399-3", Standard = "EN 14399-3", ThreadRule = "partial", LengthStep = 5, DefaultNut = "en14399-3", DefaultWasher = "en14399-6",
            Rows = new[]
            {
                new BoltHeadRow(12, 1.75, 22, 7.5, 23.91, 3.5, 45, 150, 45, 0, 0, 0),
                new BoltHeadRow(16, 2.00, 27,  10, 29.56, 4.0, 50, 200, 50, 0, 0, 0),
                new BoltHeadRow(20, 2.50, 32, 12.5, 35.03, 5.0, 65, 200, 65, 0, 0, 0),
                new BoltHeadRow(22, 2.50, 36,  14, 39.55, 5.0, 70, 200, 70, 0, 0, 0),
                new BoltHeadRow(24, 3.00, 41,  15, 45.20, 6.0, 70, 200, 70, 0, 0, 0),
                new BoltHeadRow(27, 3.00, 46,  17, 50.85, 6.0, 80, 200, 80, 0, 0, 0),
                new BoltHeadRow(30, 3.50, 50, 18.7, 55.37, 7.0, 90, 200, 90, 0, 0, 0),
                new BoltHeadRow(36, 4.00, 60, 22.5, 66.44, 8.0,110, 200,110, 0, 0, 0),
            },
        };

        /// <summary>
        /// Static field initializers run in textual order, so this list and the other aggregate
        /// lists must stay below the fields they contain, or they would hold nulls. The same order
        /// lets Iso4017 read Iso4014.Rows above.
        /// </summary>
        public static readonly IReadOnlyList<BoltGeometry> Geometries = new[] { Iso4014, Iso4017, En14399_4, En14399_3 };

        // Nuts — ISO 4032 (hex), ISO 4033 (high hex), EN 14399-4 and EN 14399-3.
        public static readonly BoltPartTable<NutRow> Iso4032 = new BoltPartTable<NutRow>
        {
            Key = "iso4032", Standard = "ISO 4032", Code = "4032",
            Rows = new[]
            {
                new NutRow(4, 3.2, 7, 7.66), new NutRow(5, 4.7, 8, 8.79), new NutRow(6, 5.2, 10, 11.05),
                new NutRow(8, 6.8, 13, 14.38), new NutRow(10, 8.4, 16, 17.77), new NutRow(12, 10.8, 18, 20.03),
                new NutRow(14, 12.8, 21, 23.36), new NutRow(16, 14.8, 24, 26.75), new NutRow(18, 15.8, 27, 29.56),
                new NutRow(20, 18.0, 30, 32.95), new NutRow(22, 19.4, 34, 37.29), new NutRow(24, 21.5, 36, 39.55),
                new NutRow(27, 23.8, 41, 45.20), new NutRow(30, 25.6, 46, 50.85), new NutRow(33, 28.7, 50, 55.37),
                new NutRow(36, 31.0, 55, 60.79),
            },
        };
        /// <summary>
        /// Covers fewer diameters than ISO 4032, with no rows for 4, 18, 22, 27 and 33, so a
        /// diameter lookup in this table can come back empty where ISO 4032 has a row.
        /// </summary>
        public static readonly BoltPartTable<NutRow> Iso4033 = new BoltPartTable<NutRow>
        {
            Key = "iso4033", Standard = "ISO 4033", Code = "4033",
            Rows = new[]
            {
                new NutRow(5, 5.1, 8, 8.79), new NutRow(6, 5.7, 10, 11.05), new NutRow(8, 7.5, 13, 14.38),
                new NutRow(10, 9.3, 16, 17.77), new NutRow(12, 12.0, 18, 20.03), new NutRow(14, 14.1, 21, 23.36),
                new NutRow(16, 16.4, 24, 26.75), new NutRow(20, 20.3, 30, 32.95), new NutRow(24, 23.9, 36, 39.55),
                new NutRow(30, 28.6, 46, 50.85), new NutRow(36, 34.7, 55, 60.79),
            },
        };
        /// <summary>
        /// Its Key equals the EN 14399-4 geometry's DefaultNut, so Nut(geometry.DefaultNut) lands
        /// here. Code is a separate identifier and is not what the lookups compare.
        /// </summary>
        public static readonly BoltPartTable<NutRow> NutEn14399_4 = new BoltPartTable<NutRow>
        {
            Key = "en14399-4", Standard = "EN 14399-4", Code = "EN14399_4",
            Rows = new[] { new NutRow(12, 10, 22, 23.91), new NutRow(16, 13, 27, 29.56), new NutRow(20, 16, 32, 35.03), new NutRow(22, 18, 36, 39.55), new NutRow(24, 20, 41, 45.20), new NutRow(27, 22, 46, 50.85), new NutRow(30, 24, 50, 55.37), new NutRow(36, 29, 60, 66.44) },
        };
        /// <summary>
        /// Its Key matches the DefaultNut of the EN 14399-3 geometry, and its diameters are the
        /// same eight as that bolt table.
        /// </summary>
        public static readonly BoltPartTable<NutRow> NutEn14399_3 = new BoltPartTable<NutRow>
        {
            Key = "en14399-3", Standard = "EN 14399-3", Code = "EN14399_3",
            Rows = new[] { new NutRow(12, 10.8, 22, 23.91), new NutRow(16, 14.8, 27, 29.56), new NutRow(20, 18, 32, 35.03), new NutRow(22, 19.4, 36, 39.55), new NutRow(24, 21.5, 41, 45.20), new NutRow(27, 23.8, 46, 50.85), new NutRow(30, 25.6, 50, 55.37), new NutRow(36, 31, 60, 66.44) },
        };
        /// <summary>
        /// Nut searches this list in order and takes the first Key match, so each Key must be
        /// unique here.
        /// </summary>
        public static readonly IReadOnlyList<BoltPartTable<NutRow>> Nuts = new[] { Iso4032, Iso4033, NutEn14399_4, NutEn14399_3 };

        // Washers — ISO 7089, ISO 7091 and EN 14399-6.
        public static readonly BoltPartTable<WasherRow> Iso7089 = new BoltPartTable<WasherRow>
        {
            Key = "iso7089", Standard = "ISO 7089", Code = "7089",
            Rows = new[]
            {
                new WasherRow(4, 4.3, 9, 0.8), new WasherRow(5, 5.3, 10, 1.0), new WasherRow(6, 6.4, 12, 1.6),
                new WasherRow(8, 8.4, 16, 1.6), new WasherRow(10, 10.5, 20, 2.0), new WasherRow(12, 13.0, 24, 2.5),
                new WasherRow(14, 15.0, 28, 2.5), new WasherRow(16, 17.0, 30, 3.0), new WasherRow(18, 19.0, 34, 3.0),
                new WasherRow(20, 21.0, 37, 3.0), new WasherRow(22, 23.0, 39, 3.0), new WasherRow(24, 25.0, 44, 4.0),
                new WasherRow(27, 28.0, 50, 4.0), new WasherRow(30, 31.0, 56, 4.0), new WasherRow(33, 34.0, 60, 5.0),
                new WasherRow(36, 37.0, 66, 5.0),
            },
        };
        /// <summary>
        /// Same diameters and outer sizes as ISO 7089, with a slightly larger hole per size.
        /// </summary>
        public static readonly BoltPartTable<WasherRow> Iso7091 = new BoltPartTable<WasherRow>
        {
            Key = "iso7091", Standard = "ISO 7091", Code = "7091",
            Rows = new[]
            {
                new WasherRow(4, 4.5, 9, 0.8), new WasherRow(5, 5.5, 10, 1.0), new WasherRow(6, 6.6, 12, 1.6),
                new WasherRow(8, 9.0, 16, 1.6), new WasherRow(10, 11.0, 20, 2.0), new WasherRow(12, 13.5, 24, 2.5),
                new WasherRow(14, 15.5, 28, 2.5), new WasherRow(16, 17.5, 30, 3.0), new WasherRow(18, 20.0, 34, 3.0),
                new WasherRow(20, 22.0, 37, 3.0), new WasherRow(22, 24.0, 39, 3.0), new WasherRow(24, 26.0, 44, 4.0),
                new WasherRow(27, 30.0, 50, 4.0), new WasherRow(30, 33.0, 56, 4.0), new WasherRow(33, 36.0, 60, 5.0),
                new WasherRow(36, 39.0, 66, 5.0),
            },
        };
        /// <summary>
        /// Both EN 14399 geometries name this table as DefaultWasher, and its diameters are the
        /// same eight as their bolt rows.
        /// </summary>
        public static readonly BoltPartTable<WasherRow> WasherEn14399_6 = new BoltPartTable<WasherRow>
        {
            Key = "en14399-6", Standard = "EN 14399-6", Code = "EN14399_6",
            Rows = new[]
            {
                new WasherRow(12, 13, 24, 3), new WasherRow(16, 17, 30, 4), new WasherRow(20, 21, 37, 4),
                new WasherRow(22, 23, 39, 4), new WasherRow(24, 25, 44, 4), new WasherRow(27, 28, 50, 5),
                new WasherRow(30, 31, 56, 5), new WasherRow(36, 37, 66, 6),
            },
        };
        /// <summary>
        /// NoWasher is not a key in this list, so Washer(NoWasher) finds no table; callers must
        /// test for the sentinel themselves.
        /// </summary>
        public static readonly IReadOnlyList<BoltPartTable<WasherRow>> Washers = new[] { Iso7089, Iso7091, WasherEn14399_6 };

        // "none" is the picker/catalog sentinel for a bolt without a washer.
        public const string NoWasher = "none";

        // The preferred ISO lengths, used for geometries without a fixed length step.
        public static readonly IReadOnlyList<double> IsoLengths = new[] { 8.0, 10, 12, 16, 20, 25, 30, 35,
            40, 45, 50, 55, 60, 65, 70, 80, 90, 100, 110, 120, 130, 140, 150, 160, 180, 200, 220, 240,
            260, 280, 300, 320, 340, 360, 380, 400, 420, 440, 460, 480, 500 };

        /// <summary>
        /// Returns the geometry whose Key equals the normalized text. When nothing matches,
        /// FirstOrDefault yields the type's default.
        /// </summary>
        public static BoltGeometry Geometry(string key)
        {
            return Geometries.FirstOrDefault(g => string.Equals(g.Key, Key(key), StringComparison.Ordinal));
        }

        /// <summary>
        /// Normalizes the same way as Geometry, so "ISO 4032" and "iso-4032" both find Iso4032.
        /// </summary>
        public static BoltPartTable<NutRow> Nut(string key)
        {
            return Nuts.FirstOrDefault(n => string.Equals(n.Key, Key(key), StringComparison.Ordinal));
        }

        /// <summary>
        /// Lookup over Washers with the same normalization; an unknown or empty name yields the
        /// type's default.
        /// </summary>
        public static BoltPartTable<WasherRow> Washer(string key)
        {
            return Washers.FirstOrDefault(w => string.Equals(w.Key, Key(key), StringComparison.Ordinal));
        }

        /// <summary>
        /// Folds common spellings of a standard name into one lookup key. Traced examples: "EN ISO
        /// 4014" becomes "eniso4014" and then "iso4014"; "ISO_4014" becomes "iso-4014" and then
        /// "iso4014"; "EN 14399-4" becomes "en14399-4".
        /// </summary>
        public static string Key(string text)
        {
            // Null becomes an empty key. Spaces are removed rather than replaced, and underscores
            // become hyphens, so the prefix checks below see one joined token.
            var key = (text ?? string.Empty).Trim().ToLowerInvariant().Replace(" ", string.Empty).Replace("_", "-");
            if (key.StartsWith("iso-", StringComparison.Ordinal)) key = "iso" + key.Substring(4);
            // Runs after the "iso-" check and before the "en-" check. Swapping the last two would
            // turn "eniso..." text into other keys.
            if (key.StartsWith("eniso", StringComparison.Ordinal)) key = "iso" + key.Substring(5);
            // Only a hyphen directly after "en" is dropped; hyphens inside the number, as in
            // "14399-4", stay part of the key.
            if (key.StartsWith("en-", StringComparison.Ordinal)) key = "en" + key.Substring(3);
            return key;
        }

        // Per-standard thread length for a length — null (with the reason) when the length is
        // shorter than the fixed rule's shortest length. Full: the whole length; fixed: the
        // short thread at the exact short length, else the fixed thread; partial: the whole
        // length below PartialFrom, else 2·d + 6/12/25 capped at the length.
        public static double? ThreadLength(BoltGeometry geometry, BoltHeadRow row, double length, out string problem)
        {
            // Cleared first so callers can test problem for null whenever a value comes back.
            problem = null;
            // Only "full" and "fixed" are matched by name; "partial" and any other value,
            // including null, take the default branch.
            switch (geometry.ThreadRule)
            {
                case "full":
                    return length;
                case "fixed":
                    // The 1e-6 tolerance keeps a length equal to ShortLength, or off from it by
                    // floating rounding, from being refused.
                    if (length < row.ShortLength - 1e-6)
                    {
                        problem = "shorter than the shortest " + geometry.Standard + " length " + N(row.ShortLength);
                        return null;
                    }
                    // Only the exact short length gets ShortThread. Any longer length, whether 5
                    // mm or 100 mm above it, gets FixedThread.
                    return Math.Abs(length - row.ShortLength) < 1e-6 ? row.ShortThread : row.FixedThread;
                default:
                    // A length at or above PartialFrom uses the formula. Example with d = 20:
                    // length 100 gives 40 + 6 = 46, length 150 gives 40 + 12 = 52, and length 250
                    // gives 40 + 25 = 65. With d = 36 and length 70, 72 + 6 = 78 is capped to 70.
                    // A PartialFrom of 0 sends every length to the formula.
                    return row.PartialFrom > 0 && length < row.PartialFrom - 1e-6
                        ? length
                        : Math.Min(2 * row.D + (length <= 125 ? 6 : length <= 200 ? 12 : 25), length);
            }
        }

        // The lengths a row allows, from its From..To range.
        public static List<double> DefaultLengths(BoltGeometry geometry, BoltHeadRow row)
        {
            // Yields an empty list when the row's From is above its To.
            return LengthsBetween(geometry, row.From, row.To);
        }

        public static List<double> LengthsBetween(BoltGeometry geometry, double min, double max)
        {
            // A positive LengthStep means a regular grid. Geometries without a step, which leave
            // it at 0, fall through to the preferred ISO series.
            if (geometry.LengthStep > 0)
            {
                var value = new List<double>();
                // The start is min rounded up to the next multiple of the step. For min 37 and
                // step 5, ceil(7.4) = 8 gives 40, 45, and so on up to max. A min of 35 starts at
                // 35 itself. The 1e-6 slack keeps max in the list despite rounding.
                for (var length = Math.Ceiling(min / geometry.LengthStep) * geometry.LengthStep; length <= max + 1e-6; length += geometry.LengthStep) value.Add(length);
                return value;
            }
            // Keeps the preferred lengths inside [min, max] with the same tolerance. For min 25
            // and max 40 it returns 25, 30, 35 and 40.
            return IsoLengths.Where(l => l >= min - 1e-6 && l <= max + 1e-6).ToList();
        }

        /// <summary>
        /// Formats a dimension for messages with up to three decimals and a dot separator: 45.0
        /// gives "45", 23.91 gives "23.91", 1.23456 gives "1.235".
        /// </summary>
        public static string N(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        // The full-thread length range per size (ISO 4017).
        private static double FullFrom(double d)
        {
            // The match is an exact double comparison. Any diameter not listed, 36 included, gets
            // 70.
            switch (d)
            {
                case 4d: return 8;
                case 5d: return 10;
                case 6d: return 12;
                case 8d: return 16;
                case 10d: return 20;
                case 12d: return 25;
                case 14d: return 30;
                case 16d: return 30;
                case 18d: return 35;
                case 20d: return 40;
                case 22d: return 45;
                case 24d: return 50;
                case 27d: return 55;
                case 30d: return 60;
                case 33d: return 65;
                default: return 70;
            }
        }

        /// <summary>
        /// Upper full-thread length per diameter. Diameters over 14 up to 24 get 150 and larger
        /// ones get 200, so 16 through 24 share 150 and 27 through 36 share 200.
        /// </summary>
        private static double FullTo(double d)
        {
            switch (d)
            {
                case 4d: return 40;
                case 5d: return 50;
                case 6d: return 60;
                case 8d: return 80;
                case 10d: return 100;
                case 12d: return 120;
                case 14d: return 140;
                default: return d <= 24 ? 150 : 200;
            }
        }
    }
}
