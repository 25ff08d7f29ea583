/*
 * Reads welds from a Tekla model, given GUIDs or the current selection, and returns one row per
 * distinct weld plus summaries of the parts those welds join. Get runs inside GlobalPlane.Run and
 * resolves the identifiers. It expands each part into its attached welds and gathers them through
 * a local helper that removes duplicates and enforces a cap. It then passes each weld, re-read
 * from the model, to Describe. Describe calls Summary, which fills a per-call dictionary of part
 * summaries, so a part joined by many welds is read only once. Problems with single objects or
 * welds become notes in skipped instead of aborting the call; only the weld cap throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using TsModel = Tekla.Structures.Model;

namespace TeklaMcpServer.Services {
    using Weld = Tekla.Structures.Model.Weld;

    public static class WeldReadOperations {
        /// <summary>
        /// Passed to ResolveGuidsOrSelection as the limit on how many GUIDs or selected objects one
        /// call may read.
        /// </summary>
        public const int MaxObjects = 50;

        /// <summary>
        /// Cap on distinct welds per call, counted after duplicates are removed.
        /// </summary>
        public const int MaxWelds = 300;

        /// <summary>
        /// When describeSpan is true, a span text is added for plain Weld objects only. When full
        /// is true, optional fields are filled even when they hold defaults.
        /// </summary>
        public static WeldsResultDto Get(TsModel.Model model, List<string> guids, bool describeSpan, bool full = false) {
            return GlobalPlane.Run<WeldsResultDto>(model, delegate {
                List<string> resolved = ModelEditOperations.ResolveGuidsOrSelection(model, guids, MaxObjects, "read", "guids");
                List<BaseWeld> welds = new List<BaseWeld>();
                HashSet<int> seen = new HashSet<int>();
                // seen.Add returns false for a weld ID already laid, so a weld shared by two given
                // parts appears once. The cap check runs before the weld is added, so the 301st
                // distinct weld throws and no partial result is returned.
                void lay(BaseWeld weld) {
                    if (seen.Add(weld.Identifier.ID) == false) {
                        return;
                    } else if (seen.Count > MaxWelds) {
                        throw new ModelEditValidationException(string.Format("Refused: more than {0} welds are attached to the {1} object(s) given. Nothing is truncated: give fewer parts, or the weld GUIDs.", MaxWelds, resolved.Count));
                    }
                    welds.Add(weld);
                }

                List<string> skipped = new List<string>();
                foreach (string guid in resolved) {
                    ModelObject? resolvedObject = ModelEditOperations.Resolve(model, guid, out string problem);
                    if (resolvedObject is null) {
                        skipped.Add(guid + ": " + problem);
                        continue;
                    }
                    switch (resolvedObject) {
                        case BaseWeld weld:
                            lay(weld);
                            break;
                        case TsModel.Part part:
                            // found counts every BaseWeld the part yields, including ones already
                            // laid by an earlier part. A part whose welds all repeat is therefore
                            // not reported as having no welds.
                            int found = 0;
                            ModelObjectEnumerator attached = part.GetWelds();
                            while (attached.MoveNext()) {
                                if (attached.Current is BaseWeld weld) {
                                    lay(weld);
                                    found++;
                                }
                            }

                            if (found == 0) {
                                skipped.Add(guid + ": the part has no welds.");
                            }
                            break;
                        default:
                            // Covers resolved objects that are neither a part nor a weld, such as
                            // bolts.
                            skipped.Add(guid + ": " + ModelEditOperations.NotAPart(resolvedObject) + " or a weld.");
                            break;
                    }
                }

                List<WeldInfoDto> rows = new List<WeldInfoDto>();
                Dictionary<int, (ObjectSummaryDto, TsModel.Part?)> parts = new Dictionary<int, (ObjectSummaryDto, TsModel.Part)>();
                foreach (BaseWeld weld in welds) {
                    try {
                        // Re-selects by identifier to read the weld's current state. If the
                        // selection yields null or a non-weld, it falls back to the enumerated
                        // instance.
                        BaseWeld current = model.SelectModelObject(weld.Identifier) as BaseWeld ?? weld;
                        rows.Add(Describe(model, current, describeSpan, full, parts));
                    } catch (Exception ex) {
                        skipped.Add(string.Format("{0}: could not be read ({1}).", weld.Identifier.GUID, ex.Message));
                    }
                }

                // For example, 3 rows and 2 notes give "3 weld(s) read; 2 note(s) in skipped.",
                // and 3 rows with no notes give "3 weld(s) read.".
                string detail = string.Format("{0} weld(s) read", rows.Count) + (skipped.Count > 0 ? string.Format("; {0} note(s) in skipped.", skipped.Count) : ".");
                // Only the summary half of each cache entry is returned, keyed by the part ID as
                // an invariant-culture string. The map is null when no part was read.
                return new WeldsResultDto(rows.Count, rows, skipped, detail, parts.Count == 0 ? null : parts.ToDictionary((KeyValuePair<int, (ObjectSummaryDto, TsModel.Part?)> p) => p.Key.ToString(CultureInfo.InvariantCulture), (KeyValuePair<int, (ObjectSummaryDto, TsModel.Part?)> p) => p.Value.Item1));
            });
        }

        /// <summary>
        /// The parts dictionary is shared across all welds of one Get call, so Summary can reuse
        /// earlier reads.
        /// </summary>
        private static WeldInfoDto Describe(TsModel.Model model, BaseWeld w, bool describeSpan, bool full, Dictionary<int, (ObjectSummaryDto Part, TsModel.Part?)> parts) {
            List<string> problems = new List<string>();
            string kind = w is PolygonWeld ? "PolygonWeld" : "Weld";
            List<string> noParts = new List<string>();
            var main = Summary(model, w.MainObject, "main", noParts, parts);
            var secondary = Summary(model, w.SecondaryObject, "secondary", noParts, parts);
            string? position = null;
            VectorDto? direction = null;
            List<PointDto>? polygon = null;
            if (w is Weld weld) {
                // Strips the enum name prefix, so a value like WELD_POSITION_PLUS_X becomes
                // PLUS_X.
                position = weld.Position.ToString().Replace("WELD_POSITION_", string.Empty);
                try {
                    Vector? axis = weld.Direction;
                    // A zero vector, with every component at or below 1e-9, is treated as having
                    // no direction and leaves direction null. Other vectors are rounded to 3
                    // decimals.
                    if (axis is not null && (Math.Abs(axis.X) > 1e-9 || Math.Abs(axis.Y) > 1e-9 || Math.Abs(axis.Z) > 1e-9)) {
                        direction = new VectorDto(Math.Round(axis.X, 3), Math.Round(axis.Y, 3), Math.Round(axis.Z, 3));
                    }
                } catch (Exception ex) {
                    problems.Add("the weld direction could not be read (" + ex.Message + ")");
                }
            }

            if (w is PolygonWeld poly) {
                try {
                    // OfType skips any polygon entries that are not Point instances.
                    polygon = poly.Polygon.Points.OfType<Point>().Select((Point p) => new PointDto(Math.Round(p.X, 3), Math.Round(p.Y, 3), Math.Round(p.Z, 3))).ToList();
                } catch (Exception ex) {
                    problems.Add("the polygon points could not be read (" + ex.Message + ")");
                }
            }

            string? span = null;
            if (describeSpan && w is Weld) {
                // main.Part is null when the main part was missing or unreadable, and DescribeSpan
                // then returns a message instead of a span.
                span = DescribeSpan(w, main.Part);
            }

            // Below-side fields are emitted only when full is set, the below type is not "none"
            // per WeldReadDefaults.IsNone, or the below size is nonzero. For example, TypeBelow
            // none with SizeBelow 0 and full false gives null for every below field.
            bool bothSides = full || !WeldReadDefaults.IsNone(w.TypeBelow.ToString()) || Math.Abs(w.SizeBelow) > 1e-9;
            return new WeldInfoDto(
                w.Identifier.GUID.ToString(), w.Identifier.ID, kind, main.Id, secondary.Id,
                noParts.Count == 0 ? null : string.Join("; ", noParts), w.ShopWeld, w.SizeAbove,
                bothSides ? (double?)w.SizeBelow : null,
                w.TypeAbove.ToString(), bothSides ? w.TypeBelow.ToString() : null,
                WeldReadDefaults.Number(w.AngleAbove, full), bothSides ? WeldReadDefaults.Number(w.AngleBelow, full) : null,
                WeldReadDefaults.Text(w.ContourAbove.ToString(), full), bothSides ? WeldReadDefaults.Text(w.ContourBelow.ToString(), full) : null,
                WeldReadDefaults.Text(w.FinishAbove.ToString(), full), bothSides ? WeldReadDefaults.Text(w.FinishBelow.ToString(), full) : null,
                WeldReadDefaults.Text(w.Preparation.ToString(), full), full || !string.IsNullOrEmpty(w.ReferenceText) ? w.ReferenceText : null,
                position, direction, polygon, span, problems.Count == 0 ? null : string.Join("; ", problems),
                full || w.AroundWeld ? (bool?)w.AroundWeld : null, WeldNumberOf(w), WeldNumberPrefixOf(w));
        }

        /// <summary>
        /// A weld number of 0 is reported as null, and any exception reading the number also yields
        /// null.
        /// </summary>
        private static int? WeldNumberOf(BaseWeld w) {
            try {
                return w.WeldNumber != 0 ? (int?)w.WeldNumber : null;
            } catch (Exception) {
                return null;
            }
        }

        private static string? WeldNumberPrefixOf(BaseWeld w) {
            try {
                return string.IsNullOrWhiteSpace(w.WeldNumberPrefix) ? null : w.WeldNumberPrefix;
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Returns the part's ID and the Part object for span use, and records a note in problems
        /// when the part cannot be read. On a cache hit it returns the stored Part without reading
        /// the model again.
        /// </summary>
        private static (int? Id, TsModel.Part? Part) Summary(TsModel.Model model, ModelObject? part, string role, List<string> problems, Dictionary<int, (ObjectSummaryDto Part, TsModel.Part?)> parts) {
            if (part?.Identifier is null) {
                problems.Add("the " + role + " part is missing (deleted or never set)");
                return (null, null);
            } else if (parts.TryGetValue(part.Identifier.ID, out var already)) {
                return (part.Identifier.ID, already.Item2);
            }

            try {
                ModelObject current = model.SelectModelObject(part.Identifier) ?? part;
                ObjectSummaryDto summary = ObjectSummaries.From(current);
                // Falls back to the summary's Id when the identifier's ID is 0.
                int id = part.Identifier.ID != 0 ? part.Identifier.ID : summary.Id;
                TsModel.Part? actual = current as TsModel.Part;
                // Stores the entry even when the object is not a Part; actual is then null, so no
                // span can be described from it.
                parts[id] = (summary, actual);
                return (id, actual);
            } catch (Exception ex) {
                problems.Add("the " + role + " part could not be read (" + ex.Message + ")");
                return (null, null);
            }
        }

        /// <summary>
        /// Every failure comes back as explanatory text rather than an exception, so the weld row
        /// is still produced.
        /// </summary>
        internal static string DescribeSpan(BaseWeld weld, TsModel.Part? main) {
            try {
                if (main is null) {
                    return "No span description: the main part is missing.";
                }

                var shape = SolidProbe.BoxOf(DetailOperations.SafeSolid(weld));
                // Passes the larger of the above and below sizes, so a weld sized only on one side
                // still gets a nonzero thickness.
                return !shape.HasValue ? "No weld geometry could be read, so only a symbol may show." : DetailOperations.DescribeWeldOnMain(main, shape.Value, Math.Max(weld.SizeAbove, weld.SizeBelow));
            } catch (Exception ex) {
                return "The span could not be described: " + ex.Message;
            }
        }
    }
}
