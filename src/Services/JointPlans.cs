using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TeklaMcpServer.Models;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// a connection saved with <c>obdedor_save_connection</c>: the tool calls that made it, with every point, direction and offset stored as a number
    /// measured in the <b>secondary's own frame</b>.
    /// </summary>
    /// <remarks>
    /// Applying one is a translation: a saved point is converted back to a global point from the <b>target</b> joint's frame, and a saved direction
    /// from its axes, and the steps are then run with those numbers. One plan serves every bay of the same detail, and is mirrored with <c>side=mirror</c>.
    /// </remarks>
    internal static class JointPlans
    {
        /// <summary>the tool that runs a saved plan's steps.</summary>
        public const string PlanTool = "obdedor_run_plan";
        /// <summary>the saved plan's references to its members: "$primary", "$secondary", then "$secondary2", "$secondary3"... for further secondaries.</summary>
        public const string Primary = "$primary";
        public const string Secondary = "$secondary";
        /// <summary>the tool of a boolean cut step (its cutter is a part a step before builds).</summary>
        public const string BooleanTool = "obdedor_add_boolean_cut";
        /// <summary>the prefix of the mirrored copy's step ids under side=both; a saved step's id may not start with it, so this cannot collide.</summary>
        public const string MirrorPrefix = "m_";
        /// <summary>how far a direction may deviate from the reference joint's before it is considered another joint (about 2 degrees), and the
        /// offset and end tolerances, in mm.</summary>
        internal const double AngleTolerance = 0.035;
        internal const double OffsetTolerance = 3.0;
        internal const double EndTolerance = 2.0;
        /// <summary>the name given to a boolean's cutter part.</summary>
        public const string CutterName = "MCP_JOINT_CUTTER";
        /// <summary>the note for a mirrored application: plates keep their geometry and turn over, bolt rows reverse, beams' ends swap.</summary>
        public const string MirrorNote = "Mirrored across the plane of the secondary's axis and up: plate contours and polygon welds reversed, beams' ends swapped, bolt rows (spacingY) reversed (not yet verified live: check that each plate's thickness side, the bolt rows and any plate-profile beam's position came out as the mirror image).";
        /// <summary>the tool older plans saved: <see cref="TranslateRetiredSteps"/> turns it into a cut-mode fitting so they still run.</summary>
        private const string RetiredCutPlaneTool = "obdedor_add_cut_plane";
        private const string AnotherAngle = "the members meet at another angle than in the reference";

        /// <summary>how far the primary may stop short of the run-on the reference reached before the fit is considered another joint (mm).</summary>
        private const double RunOnTolerance = 20.0;

        /// <summary>whether a key's frame record is a direction (a vector or a whole-axis name) rather than a point.</summary>
        private static bool IsDirectionKey(string? key) => key is not null && (VectorKeys.Contains(key) || AxisKeys.Contains(key));

        /// <summary>
        /// the captured joint as one array of tool calls: the cuts of the members as fittings, the kept parts, the bolt groups, the welds and the
        /// boolean cuts, each point and direction saved as a frame-relative number.
        /// </summary>
        public static JsonArray Build(CapturedJoint joint, JointFrameInput reference, out LibraryPlanInfo info) =>
            BuildSeveral(joint, reference, null, out info);

        /// <summary>
        /// <see cref="Build"/> for a joint with further secondaries (<paramref name="otherSecondaries"/>), each described in
        /// <paramref name="info"/> against the reference frame.
        /// </summary>
        public static JsonArray BuildSeveral(CapturedJoint joint, JointFrameInput reference, IReadOnlyList<PlanExtra>? otherSecondaries, out LibraryPlanInfo info)
        {
            // The frame is fixed by the reference joint. Every saved point and direction below is
            // expressed in it.
            var frame = JointFrame.From(reference);
            // a splice's work point sits in the middle of its gap: the plan records that rule and checks the target against it
            string? rule = frame.SpliceGap is not null ? "gapCentre" : null;
            frame = frame.WithRule(rule);
            var steps = new JsonArray();
            // Member cuts come first, so the members are trimmed before parts are placed against
            // them.
            var cuts = joint.Cuts.Where(c => IsMember(c.Part)).ToList();
            // cuts of parts that are not members are saved after the parts they cut
            var farCuts = joint.Cuts.Where(c => !IsMember(c.Part)).ToList();
            // Fitting steps are named "fit"/"cut1"... for members and "plateFit"/"plateCut1"...
            // for other parts, so the two groups never share an id.
            AddCuts(steps, cuts, frame, fittingId: "fit", cutId: "cut");
            if (joint.Parts.Count > 0)
            {
                steps.Add(Step("parts", "obdedor_create_parts", new JsonObject
                {
                    ["parts"] = new JsonArray(joint.Parts.Select(p => (JsonNode)PartItem(frame, p)).ToArray()),
                }));
            }
            AddCuts(steps, farCuts, frame, fittingId: "plateFit", cutId: "plateCut");
            if (joint.BoltGroups.Count > 0)
            {
                var groups = new JsonArray();
                foreach (var bg in joint.BoltGroups)
                {
                    var item = new JsonObject
                    {
                        ["partToBeBolted"] = bg.PartToBeBolted, ["partToBoltTo"] = bg.PartToBoltTo,
                        ["firstPoint"] = PointNode(frame, Vec(bg.First)), ["secondPoint"] = PointNode(frame, Vec(bg.Second)),
                        ["boltDirection"] = VectorNode(frame, Vec(bg.Axis)),
                        ["boltSize"] = bg.Size, ["spacingX"] = bg.SpacingX, ["spacingY"] = bg.SpacingY,
                        ["boltStandard"] = bg.Standard, ["boltType"] = bg.BoltType, ["tolerance"] = bg.Tolerance,
                        ["cutLength"] = bg.CutLength, ["extraLength"] = bg.ExtraLength,
                        ["bolt"] = bg.Bolt, ["nut1"] = bg.Nut1, ["nut2"] = bg.Nut2,
                        ["washer1"] = bg.Washer1, ["washer2"] = bg.Washer2, ["washer3"] = bg.Washer3,
                    };
                    if (bg.OtherParts is { Count: > 0 } others) item["otherParts"] = new JsonArray(others.Select(o => (JsonNode)JsonValue.Create(o)!).ToArray());
                    // Hole details are serialised in camel case with nulls left out, like the part
                    // position and offsets.
                    if (bg.Holes is { } holes) item["holes"] = JsonSerializer.SerializeToNode(holes, Camel);
                    groups.Add(item);
                }
                steps.Add(Step("bolts", "obdedor_create_bolt_group", new JsonObject { ["boltGroups"] = groups }));
            }
            if (joint.Welds.Count > 0)
            {
                var welds = new JsonArray();
                foreach (var w in joint.Welds)
                {
                    var item = new JsonObject
                    {
                        ["mainPart"] = w.MainPart, ["secondaryPart"] = w.SecondaryPart,
                        ["sizeAbove"] = w.SizeAbove, ["typeAbove"] = w.TypeAbove, ["sizeBelow"] = w.SizeBelow, ["typeBelow"] = w.TypeBelow,
                        ["shopWeld"] = w.ShopWeld,
                    };
                    // Around-weld is saved only when captured, so an absent value leaves the
                    // tool's default in force.
                    if (w.AroundWeld is { } aw) item["aroundWeld"] = aw;
                    if (w.Along is { Count: >= 2 } along)
                    {
                        // a polygon weld keeps its corners in the order they were drawn
                        item["along"] = new JsonArray(along.Select(a => (JsonNode)PointNode(frame, Vec(a))).ToArray());
                    }
                    else if (w.Position is { Length: 3 } pos)
                    {
                        // A weld position is saved as a direction. Under the "position" axis key
                        // it binds back to a whole-axis name.
                        item["position"] = VectorNode(frame, Vec(pos));
                    }
                    welds.Add(item);
                }
                steps.Add(Step("welds", "obdedor_create_weld", new JsonObject { ["welds"] = welds }));
            }
            int cut = 0;
            foreach (var boolean in joint.Booleans)
            {
                cut++;
                // Cutter and boolean steps are numbered together ("cutter1", "boolean1"...), so
                // each boolean names its own cutter.
                string cutterStep = "cutter" + cut.ToString(CultureInfo.InvariantCulture);
                var cutterPart = PartItem(frame, boolean.Cutter);
                cutterPart["name"] = CutterName;
                // A cutter is deleted by its boolean, so it gets the fixed cutter name and no part
                // class.
                cutterPart.Remove("partClass");
                steps.Add(Step(cutterStep, "obdedor_create_parts", new JsonObject
                {
                    ["parts"] = new JsonArray(cutterPart),
                }));
                steps.Add(Step("boolean" + cut.ToString(CultureInfo.InvariantCulture), BooleanTool, new JsonObject
                {
                    ["cutterGuid"] = "$" + cutterStep + ".ids[0]",
                    ["targetGuids"] = new JsonArray(JsonValue.Create(boolean.Part)),
                    ["deleteCutter"] = true,
                }));
            }
            (double along0, double up0) = frame.Offset;
            info = new LibraryPlanInfo
            {
                SecondaryEnd = frame.End,
                WorkPointAlong = R3(frame.WorkPointAlong),
                PrimaryAxis = List6(frame.ToJoint(frame.PrimaryAlong)),
                PrimaryUp = List6(frame.ToJoint(frame.PrimaryUp)),
                Offset = [R3(along0), R3(up0)],
                ReferenceChildren = ExpectedSignature(steps),
                WorkPointRule = rule,
                Vertical = List6(frame.ToJoint(new Vec3(0, 0, 1))),
                PrimaryRunOn = RunOnOf(joint, frame),
                OtherSecondaries = otherSecondaries is { Count: > 0 }
                    ? [.. otherSecondaries.Select(o => JointPlanSecondaries.Describe(frame, o))]
                    : null,
            };
            return steps;
        }

        /// <summary>how far the joint's points reach along the primary on either side of the work point, each limited to the primary's own run-on
        /// there and as a positive number; null when the frame has no run-on or there are no points at all.</summary>
        private static List<double>? RunOnOf(CapturedJoint joint, JointFrame frame)
        {
            // With no measured run-on, no value is saved, and the run-on check is skipped when the
            // plan is applied.
            if (frame.PrimaryRunOn is not { } sides) return null;
            var projections = joint.Parts.SelectMany(p => p.Points.Select(pt => pt.At))
                .Concat(joint.BoltGroups.SelectMany(g => new[] { g.First, g.Second }))
                .Concat(joint.Welds.SelectMany(w => w.Along ?? []))
                .Concat(joint.Booleans.SelectMany(b => b.Cutter.Points.Select(pt => pt.At)))
                .Where(a => a is { Length: 3 }).Select(a => (Vec(a) - frame.WorkPoint).Dot(frame.PrimaryAlong)).ToList();
            // Empty when the joint has no parts, bolts, polygon welds or cutters with points; Min
            // and Max would throw on an empty list.
            if (projections.Count == 0) return null;
            // The smallest projection lies on the negative side, so it is negated into a positive
            // reach. It is capped by the primary's own run-on and floored at 0. For example,
            // projections -80..40 with run-ons (60, 100) give up 60 and down 40.
            double up = Math.Max(0, Math.Min(-projections.Min(), sides.Item1));
            double down = Math.Max(0, Math.Min(projections.Max(), sides.Item2));
            return [R3(up), R3(down)];
        }

        private static JsonObject PartItem(JointFrame frame, CapturedPart p)
        {
            var item = new JsonObject
            {
                ["type"] = p.Type,
                ["points"] = new JsonArray(p.Points.Select(pt => (JsonNode)PointItem(frame, pt)).ToArray()),
                ["profile"] = p.Profile, ["material"] = p.Material,
            };
            Optional(item, "name", p.Name);
            Optional(item, "partClass", p.Class);
            Optional(item, "finish", p.Finish);
            // The position record holds no frame points, so it is saved as captured and later
            // turned only by FlipBeams.
            if (p.Position is not null) item["position"] = JsonSerializer.SerializeToNode(p.Position, Camel);
            // A zero offset within 1e-6 on every axis is left out, so the plan holds no no-op
            // offsets.
            if (p.StartOffset is { } so && !IsZero(so)) item["startOffset"] = JsonSerializer.SerializeToNode(so, Camel);
            if (p.EndOffset is { } eo && !IsZero(eo)) item["endOffset"] = JsonSerializer.SerializeToNode(eo, Camel);
            return item;
        }

        /// <summary>
        /// the <paramref name="cuts"/> of kind "fitting" become one <c>obdedor_add_fitting</c> step over all their parts; every other cut becomes one
        /// <paramref name="cutId"/>-numbered <c>obdedor_add_fitting</c> step in cut mode. Their planes are saved as frame-relative numbers.
        /// </summary>
        private static void AddCuts(JsonArray steps, List<CapturedCut> cuts, JointFrame frame, string fittingId, string cutId)
        {
            var fittings = cuts.Where(c => c.Kind == "fitting").ToList();
            if (fittings.Count > 0)
            {
                var items = new JsonArray(fittings.Select(f => (JsonNode)new JsonObject
                {
                    ["guids"] = new JsonArray(JsonValue.Create(f.Part)),
                    ["origin"] = PointNode(frame, Vec(f.Origin)),
                    ["axisX"] = VectorNode(frame, Vec(f.AxisX)),
                    ["axisY"] = VectorNode(frame, Vec(f.AxisY)),
                }).ToArray());
                steps.Add(Step(fittingId, "obdedor_add_fitting", new JsonObject { ["fittings"] = items }));
            }

            int n = 0;
            foreach (var cut in cuts.Where(c => c.Kind != "fitting"))
            {
                n++;
                steps.Add(Step(cutId + n.ToString(CultureInfo.InvariantCulture), "obdedor_add_fitting", new JsonObject
                {
                    ["mode"] = "cut",
                    ["guids"] = new JsonArray(JsonValue.Create(cut.Part)),
                    ["origin"] = PointNode(frame, Vec(cut.Origin)),
                    ["axisX"] = VectorNode(frame, Vec(cut.AxisX)),
                    ["axisY"] = VectorNode(frame, Vec(cut.AxisY)),
                }));
            }
        }

        private static JsonObject PointItem(JointFrame frame, CapturedPoint p)
        {
            var node = PointNode(frame, Vec(p.At));
            // a point's corner chamfer is written beside its frame record
            if (!string.IsNullOrWhiteSpace(p.Chamfer) && p.Chamfer != "none")
            {
                var chamfer = new JsonObject { ["type"] = p.Chamfer };
                // An arc_point chamfer takes no x.
                if (p.X is { } x && p.Chamfer != "arc_point") chamfer["x"] = R3(x);
                // y only for the chamfer types that use it, and only where it differs from x
                if (p.Y is { } cy && PlateCornerChamferValidation.UsesY(p.Chamfer) &&
                    p.X is { } cx && Math.Abs(cy - cx) > 1e-6)
                    chamfer["y"] = R3(cy);
                // The chamfer stays beside the frame record. CheckFrame allows only this key there
                // for points.
                node["chamfer"] = chamfer;
            }
            return node;
        }

        /// <summary>
        /// a point of the reference joint, relative to its secondary's end face at the primary: its distances along, up and across the secondary's frame.
        /// </summary>
        private static JsonObject PointNode(JointFrame frame, Vec3 p)
        {
            // A point is measured from the secondary's end face, while its along reading is later
            // applied from the work point (see Place) using the work point's saved along position.
            var d = p - frame.EndFace;
            return new JsonObject
            {
                ["frame"] = new JsonObject
                {
                    ["part"] = Secondary,
                    ["from"] = frame.End,
                    ["along"] = R3(d.Dot(frame.Into)),
                    ["up"] = R3(d.Dot(frame.Up)),
                    ["side"] = R3(d.Dot(frame.Side)),
                },
            };
        }

        /// <summary>
        /// A direction has no "from": it does not depend on which end it was measured at, apart
        /// from the sign applied in Direction.
        /// </summary>
        private static JsonObject VectorNode(JointFrame frame, Vec3 v) => new()
        {
            ["frame"] = new JsonObject { ["part"] = Secondary, ["along"] = R6(v.Dot(frame.Along)), ["up"] = R6(v.Dot(frame.Up)), ["side"] = R6(v.Dot(frame.Side)) },
        };

        private static JsonObject Step(string id, string tool, JsonObject args) => new()
        {
            ["id"] = id, ["tool"] = tool, ["args"] = args,
        };

        private static bool IsMember(string? reference) => reference == Primary || IsSecondaryRef(reference);

        /// <summary>a reference to a secondary by its index: <c>"$secondary"</c> for 0, then <c>"$secondary2"</c>, <c>"$secondary3"</c>...</summary>
        public static string SecondaryRef(int index) => index == 0 ? Secondary : Secondary + (index + 1).ToString(CultureInfo.InvariantCulture);

        /// <summary>the index of a secondary reference (0 for "$secondary"), or <c>-1</c> when the text is some other reference.</summary>
        public static int SecondaryIndex(string? text)
        {
            if (text == Secondary) return 0;
            // "$secondary" itself is handled above; anything no longer than it cannot carry a
            // number.
            if (text is null || text.Length <= "$secondary".Length) return -1;
            if (!text.StartsWith(Secondary, StringComparison.Ordinal)) return -1;
            string rest = text.Substring(Secondary.Length);
            // Only "$secondary2" upwards maps to an index (2 gives 1). "$secondary1",
            // "$secondary0" and leading zeros such as "$secondary02" fail the round-trip text
            // comparison and give -1.
            return int.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out int number) && number >= 2 &&
                   rest == number.ToString(CultureInfo.InvariantCulture) ? number - 1 : -1;
        }

        public static bool IsSecondaryRef(string? text) => SecondaryIndex(text) >= 0;

        /// <summary>how many secondaries the saved joint has: 1 + <see cref="LibraryPlanInfo.OtherSecondaries"/>.</summary>
        public static int SecondaryCount(LibraryPlanInfo? info) => 1 + (info?.OtherSecondaries?.Count ?? 0);

        private static bool IsZero(PointOffsetInputDto o) =>
            Math.Abs(o.Dx ?? 0) < 1e-6 && Math.Abs(o.Dy ?? 0) < 1e-6 && Math.Abs(o.Dz ?? 0) < 1e-6;

        private static void Optional(JsonObject item, string key, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) item[key] = value.Trim();
        }

        /// <summary>the direct children a joint built by these steps is expected to leave: each kept part's profile (parts a boolean deletes as
        /// its cutter left out), and the numbers of bolt groups, welds and cut targets.</summary>
        public static ComponentChildrenSignature ExpectedSignature(JsonNode steps)
        {
            var kept = new List<string>();
            int bolts = 0, welds = 0, separate = 0;
            var cutters = CutterSteps(steps);
            foreach (var step in (steps as JsonArray ?? []).OfType<JsonObject>())
            {
                string? tool = ToolOf(step);
                var args = step["args"] as JsonObject ?? step["arguments"] as JsonObject ?? [];
                switch (tool)
                {
                    case "obdedor_create_parts":
                        // Inside the switch, continue moves to the next step, so a cutter's parts
                        // are never counted as kept.
                        if (cutters.Contains(Text(step["id"]) ?? string.Empty)) continue;
                        kept.AddRange((args["parts"] as JsonArray ?? []).OfType<JsonObject>().Select(p => Text(p["profile"]) ?? string.Empty));
                        break;
                    case BooleanTool:
                        // Each boolean target is counted as one separate child. A step without a
                        // targetGuids array counts as 1.
                        separate += (args["targetGuids"] as JsonArray)?.Count ?? 1;
                        break;
                    case "obdedor_create_bolt_group":
                        bolts += (args["boltGroups"] as JsonArray)?.Count ?? 1;
                        break;
                    case "obdedor_create_weld":
                        welds += (args["welds"] as JsonArray)?.Count ?? 1;
                        break;
                    case "obdedor_add_fitting":
                        // A fitting step counts the guids of each fitting. A cut-mode step has
                        // guids at the top level instead. Each missing list counts as 1.
                        separate += (args["fittings"] as JsonArray)?.OfType<JsonObject>().Sum(f => (f["guids"] as JsonArray)?.Count ?? 1) ?? ((args["guids"] as JsonArray)?.Count ?? 1);
                        break;
                    case RetiredCutPlaneTool:
                        separate += (args["guids"] as JsonArray)?.Count ?? 1;
                        break;
                }
            }
            // The two trailing zeros are passed for counts these steps never produce.
            return ComponentChildrenCheck.Build(kept, bolts, welds, separate, 0, 0);
        }

        /// <summary>how many parts the steps create only for a boolean to delete them as its cutter.</summary>
        public static int DeletedCutters(JsonNode steps)
        {
            var cutters = CutterSteps(steps);
            return (steps as JsonArray ?? []).OfType<JsonObject>()
                .Where(s => ToolOf(s) == "obdedor_create_parts" && cutters.Contains(Text(s["id"]) ?? string.Empty))
                .Sum(s => ((s["args"] ?? s["arguments"])?["parts"] as JsonArray)?.Count ?? 0);
        }

        /// <summary>the ids of the steps whose parts a boolean deletes (its <c>cutterGuid</c> "$step.ids[0]" with <c>deleteCutter</c> true).</summary>
        private static HashSet<string> CutterSteps(JsonNode steps)
        {
            var cutters = new HashSet<string>(StringComparer.Ordinal);
            foreach (var step in (steps as JsonArray ?? []).OfType<JsonObject>().Where(s => ToolOf(s) == BooleanTool))
            {
                var args = step["args"] as JsonObject ?? step["arguments"] as JsonObject;
                // Only a boolean that deletes its cutter (deleteCutter true as a JSON boolean)
                // marks the cutter's step. A kept cutter stays a child.
                if (args?["deleteCutter"] is not JsonValue v || !v.TryGetValue(out bool del) || !del) continue;
                if (StepOf(Text(args["cutterGuid"])) is { } id) cutters.Add(id);
            }
            return cutters;
        }

        /// <summary>the step a "$id.ids[0]" reference names (null for a literal, a "$$" text or a reference without a step).</summary>
        private static string? StepOf(string? reference) =>
            reference is { Length: > 1 } r && r[0] == '$' && r[1] != '$' && r.IndexOf('.') is var dot && dot > 1 ? r.Substring(1, dot - 1) : null;

        /// <summary>the tools a saved plan's steps may use (a plan holding any other is invalid).</summary>
        public static readonly IReadOnlyCollection<string> AllowedTools = new HashSet<string>(StringComparer.Ordinal)
        {
            "obdedor_create_parts", "obdedor_create_bolt_group", "obdedor_create_weld", "obdedor_add_fitting",
            RetiredCutPlaneTool, BooleanTool,
        };

        /// <summary>keys whose frame record is a direction (turns with the frame, no offset added).</summary>
        public static readonly IReadOnlyCollection<string> VectorKeys = new HashSet<string>(StringComparer.Ordinal) { "axisX", "axisY", "boltDirection" };

        /// <summary>keys whose frame record is bound as the nearest whole-axis name of its direction.</summary>
        public static readonly IReadOnlyCollection<string> AxisKeys = new HashSet<string>(StringComparer.Ordinal) { "position" };

        public static readonly IReadOnlyList<string> Sides = ["same", "mirror", "both"];

        private static readonly JsonSerializerOptions Camel = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

        /// <summary>every problem the saved plan has (empty when it is usable): a missing or malformed plan block, keys other than steps and
        /// defaults, steps that are not objects, reserved ids, tools a saved plan does not run, and frame records or member references that do not
        /// fit the entry.</summary>
        public static List<string> Check(IReadOnlyDictionary<string, JsonElement> arguments, LibraryPlanInfo? info)
        {
            var problems = new List<string>();
            if (info is null)
            {
                problems.Add("the entry has no plan block (how the reference joint was placed); save it again with obdedor_save_connection fromJoint.");
                return problems;
            }
            if (info.SecondaryEnd is not ("start" or "end"))
                problems.Add("plan.secondaryEnd is '" + info.SecondaryEnd + "', not start or end.");
            problems.AddRange(JointPlanSecondaries.CheckInfo(info));
            // Only steps and defaults belong to a plan. Side, members and the like are given at
            // apply time.
            foreach (string key in arguments.Keys.Where(k => k is not ("steps" or "defaults")))
                problems.Add("'" + key + "' is not part of a saved joint plan (it holds steps and, optionally, defaults; apply sets the rest).");
            if (!arguments.TryGetValue("steps", out var steps) || steps.ValueKind != JsonValueKind.Array || steps.GetArrayLength() == 0)
            {
                problems.Add("steps must be a non-empty array of {id, tool, args}.");
                return problems;
            }
            int index = 0;
            foreach (var element in steps.EnumerateArray())
            {
                string at = "steps[" + index.ToString(CultureInfo.InvariantCulture) + "]";
                index++;
                if (element.ValueKind != JsonValueKind.Object) { problems.Add(at + " is not an object."); continue; }
                string id = element.TryGetProperty("id", out var iv) && iv.ValueKind == JsonValueKind.String ? iv.GetString() ?? string.Empty : string.Empty;
                // Ids are compared case-insensitively for the member names, because "$" +
                // lower-case id is tested as a reference. The mirror prefix is tested
                // case-sensitively, as the copies use it.
                if (string.Equals(id, "primary", StringComparison.OrdinalIgnoreCase) || IsSecondaryRef("$" + id.ToLowerInvariant()) || id.StartsWith(MirrorPrefix, StringComparison.Ordinal))
                    problems.Add(at + ": id '" + id + "' is reserved (primary and secondary, secondary2, ... are the members, m_... the mirrored copy of side=both).");
                string tool = element.TryGetProperty("tool", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() ?? string.Empty : string.Empty;
                if (!AllowedTools.Contains(tool)) problems.Add(at + ": tool '" + tool + "' is not one a saved joint plan runs (" + string.Join(", ", AllowedTools) + ").");
                // Args are checked for frame records and member references. Steps without args are
                // not flagged here.
                if (element.TryGetProperty("args", out var args)) CheckNode(args, at + ".args", null, info, problems);
            }
            // defaults carry frame records like the steps' args, so they are checked the same way
            if (arguments.TryGetValue("defaults", out var defaults))
            {
                // Defaults under the retired tool name would no longer reach anything, because the
                // retired steps now run as fittings.
                if (defaults.ValueKind == JsonValueKind.Object && defaults.TryGetProperty(RetiredCutPlaneTool, out _))
                    problems.Add("defaults holds values for the retired obdedor_add_cut_plane (now obdedor_add_fitting mode=cut, which shares its defaults with fits): save the connection again.");
                CheckNode(defaults, "defaults", null, info, problems);
            }
            return problems;
        }

        private static void CheckNode(JsonElement node, string where, string? key, LibraryPlanInfo info, List<string> problems)
        {
            switch (node.ValueKind)
            {
                case JsonValueKind.String:
                    string text = node.GetString() ?? string.Empty;
                    int index = SecondaryIndex(text);
                    // A secondary reference past the saved count is named with the valid range:
                    // "$secondary" alone, or "$secondary" up to "$secondaryN".
                    if (index >= SecondaryCount(info))
                        problems.Add(SecondaryCount(info) == 1
                            ? where + ": '" + text + "' names a secondary the entry does not have (it was saved with one: \"$secondary\")."
                            : where + ": '" + text + "' names a secondary the entry does not have (it was saved with " + SecondaryCount(info).ToString(CultureInfo.InvariantCulture) + ": \"$secondary\" to \"" + SecondaryRef(SecondaryCount(info) - 1) + "\").");
                    else if (text.Length > 1 && text[0] == '$' && text != Primary && index < 0 && !text.StartsWith("$$", StringComparison.Ordinal) && text.IndexOf('.') <= 1)
                        problems.Add(where + ": '" + text + "' is neither \"" + Primary + "\", \"" + Secondary + "\" nor a step reference such as \"$parts.ids[0]\".");
                    break;
                case JsonValueKind.Array:
                    int i = 0;
                    foreach (var child in node.EnumerateArray())
                    {
                        CheckNode(child, where + "[" + i.ToString(CultureInfo.InvariantCulture) + "]", key, info, problems);
                        i++;
                    }
                    break;
                case JsonValueKind.Object:
                    // A frame record's siblings are checked by CheckFrame, not walked as ordinary
                    // keys. The key it sits under decides point or direction.
                    if (node.TryGetProperty("frame", out var frame)) { CheckFrame(node, frame, where, IsDirectionKey(key), info, problems); break; }
                    foreach (var prop in node.EnumerateObject()) CheckNode(prop.Value, where + "." + prop.Name, prop.Name, info, problems);
                    break;
            }
        }

        private static void CheckFrame(JsonElement holder, JsonElement frame, string where, bool vector, LibraryPlanInfo info, List<string> problems)
        {
            if (frame.ValueKind != JsonValueKind.Object)
            {
                problems.Add(where + ".frame must be an object {part, from, along, up, side}.");
                return;
            }
            // beside a frame record only a point's chamfer may stand: anything else would not turn with the joint
            string[] allowedHolder = vector ? ["frame"] : ["frame", "chamfer"];
            // Any other key beside a frame record would be copied unchanged by BindNode and would
            // not follow the joint's turn or mirror.
            foreach (var prop in holder.EnumerateObject().Where(p => !allowedHolder.Contains(p.Name)))
                problems.Add(where + ": '" + prop.Name + "' beside a frame " + (vector ? "direction" : "point") + " is not saved in a joint plan (it would not turn with the joint).");
            string[] allowed = vector ? ["part", "along", "up", "side"] : ["part", "from", "along", "up", "side"];
            foreach (var prop in frame.EnumerateObject())
            {
                if (!allowed.Contains(prop.Name)) problems.Add(where + ".frame: unknown key '" + prop.Name + "' (a " + (vector ? "direction has part, along, up, side" : "point has part, from, along, up, side") + ").");
                else if (prop.Name is "along" or "up" or "side" && prop.Value.ValueKind != JsonValueKind.Number) problems.Add(where + ".frame." + prop.Name + " must be a number (mm" + (vector ? ", a direction component" : string.Empty) + ").");
            }
            // A missing or non-string part counts as wrong, the same as naming another member.
            if ((frame.TryGetProperty("part", out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null) != Secondary)
                problems.Add(where + ".frame.part must be \"" + Secondary + "\" (a saved joint plan measures everything in the secondary's frame).");
            // Points must carry the same end as the plan block, because Place applies a single end
            // sign to all of them.
            if (!vector && !string.Equals(frame.TryGetProperty("from", out var from) && from.ValueKind == JsonValueKind.String ? from.GetString() : null, info.SecondaryEnd, StringComparison.Ordinal))
                problems.Add(where + ".frame.from must be \"" + info.SecondaryEnd + "\" (the reference secondary's end at the primary, which every saved point is measured from).");
        }

        /// <summary>
        /// the saved plan's steps (and defaults) bound to the target joint: every frame record translated into the target's frame and every member
        /// reference replaced by <paramref name="primaryId"/> or <paramref name="secondaryId"/>. <paramref name="side"/> is "same", "mirror" (the
        /// mirror image across the plane of the secondary's axis and up) or "both" (the steps and their mirrored copy, whose ids and references get
        /// the "m_" prefix and which leaves the members' cuts to the first side). What cannot be kept exact is added to <paramref name="notes"/>.
        /// </summary>
        public static Dictionary<string, JsonElement> Bind(
            IReadOnlyDictionary<string, JsonElement> arguments,
            LibraryPlanInfo? info,
            JointFrame target,
            string primaryId,
            string secondaryId,
            string side,
            List<string> notes) => BindSeveral(arguments, info, target, primaryId, secondaryId, side, notes, others: null);

        /// <summary>
        /// <see cref="Bind"/> for a joint with further secondaries: <paramref name="others"/> must name as many as the saved joint has, and
        /// <paramref name="side"/> has to be "same" or "mirror" then.
        /// </summary>
        public static Dictionary<string, JsonElement> BindSeveral(
            IReadOnlyDictionary<string, JsonElement> arguments,
            LibraryPlanInfo? info,
            JointFrame target,
            string primaryId,
            string secondaryId,
            string side,
            List<string> notes,
            IReadOnlyList<PlanExtra>? others)
        {
            side = NormalizeSide(side);
            var check = Check(arguments, info);
            // Only the first 8 problems go into the message to keep it short.
            if (check.Count > 0) throw new ArgumentException("The saved joint plan is not valid: " + string.Join(" ", check.Take(8)));
            int expected = info!.OtherSecondaries?.Count ?? 0;
            int given = (others?.Count ?? 0) + 1;
            // The target must supply exactly the saved number of secondaries: the main one plus
            // one per saved further secondary.
            if (given != expected + 1)
                throw new ArgumentException($"This saved joint joins {expected + 1} secondaries to its primary; {given} were given for this joint.");
            if (expected > 0 && side == "both") throw new ArgumentException("side=both builds the saved joint and its mirror image on the same two members; a joint saved with several secondaries is built with side=same or side=mirror (its mirror image has its own members).");
            var extraIds = others?.Select(o => o.Id).ToList() ?? [];
            var info2 = info;
            if (info.WorkPointRule == "gapCentre")
            {
                if (target.SpliceGap is null) notes.Add("The reference joint is a splice (the members' ends face each other) and this one is not: its points were placed from the secondary's end face.");
            }
            target = target.WithRule(info.WorkPointRule);
            // When no variant fits, the joint is still built as saved, or mirrored for
            // side=mirror. The mismatch is for GeometryProblems to report.
            var variant = (expected > 0 ? ChooseVariantSeveral(info, target, side, others!) : ChooseVariant(info, target, side)) ?? new JointVariant(0, side == "mirror");
            // A plain mirror under side=mirror is what was asked for, so it gets no variant note.
            if (!variant.IsAsSaved && !(side == "mirror" && variant.Quarter == 0)) notes.Add(VariantNote(variant, info, target, side));
            // The steps are reparsed into a mutable tree. TranslateRetiredSteps and binding change
            // this copy, not the caller's arguments.
            var steps = (JsonNode.Parse(arguments["steps"].GetRawText()) as JsonArray) ?? [];
            TranslateRetiredSteps(steps, notes);
            BeamNotes(steps, info, target, side, variant, notes);
            JsonArray boundSteps;
            if (side == "both")
            {
                // Under side=both the steps are bound twice from the same parsed array: once as
                // saved, and once mirrored for the copy.
                boundSteps = BindSteps(steps, info2, target, primaryId, secondaryId, variant with { Mirror = false }, extraIds);
                // Each copy is deep-cloned because its node still belongs to the array
                // MirroredCopy took it from.
                foreach (var copy in MirroredCopy(BindSteps(steps, info2, target, primaryId, secondaryId, variant with { Mirror = true }, extraIds), notes))
                    boundSteps.Add(copy.DeepClone());
            }
            else
            {
                boundSteps = BindSteps(steps, info2, target, primaryId, secondaryId, variant, extraIds);
            }
            var bound = new Dictionary<string, JsonElement>(StringComparer.Ordinal) { ["steps"] = ToElement(boundSteps) };
            if (arguments.TryGetValue("defaults", out var defaults) && defaults.ValueKind == JsonValueKind.Object)
            {
                // Defaults are not part of the m_ copy, so they cannot be mirrored for one side
                // only.
                if (side == "both") throw new ArgumentException("side=both does not work with saved defaults (they would apply to both copies unmirrored): move them into the steps.");
                var holder = (JsonNode.Parse(defaults.GetRawText()) as JsonObject) ?? new JsonObject();
                var defaultValues = new JsonObject();
                foreach (var pair in holder.ToList())
                {
                    var value = BindNode(pair.Value, null, new Ctx(info2, target, primaryId, secondaryId, variant, extraIds));
                    // a tool's defaults are mirrored like a step of that tool
                    if (side == "mirror" && value is JsonObject defaultArgs)
                    {
                        var defaultStep = new JsonObject { ["tool"] = pair.Key, ["args"] = defaultArgs };
                        MirrorStep(defaultStep);
                        // Removing args detaches the node from the temporary step, since a
                        // JsonNode can have only one parent. It can then be stored in
                        // defaultValues.
                        defaultStep.Remove("args");
                    }
                    defaultValues[pair.Key] = value;
                }
                bound["defaults"] = ToElement(defaultValues);
            }
            // without a fitting of a member the secondary keeps its own end, which may not meet the plates where the reference's did
            if (!steps.OfType<JsonObject>().Any(s => (ToolOf(s) is "obdedor_add_fitting" or RetiredCutPlaneTool) && TargetsOnlyMembers(s)) &&
                Math.Abs(target.WorkPointAlong - info.WorkPointAlong) > EndTolerance)
                notes.Add(string.Format(CultureInfo.InvariantCulture, "The secondary ends {0:0.#} mm {1} the primary than the reference's did, and the saved joint has no fitting to trim it: check that it meets the plates.", Math.Abs(target.WorkPointAlong - info.WorkPointAlong), target.WorkPointAlong > info.WorkPointAlong ? "nearer to" : "further from"));
            if (expected > 0) notes.AddRange(JointPlanSecondaries.BindNotes(info, target, variant, others!, steps));
            return bound;
        }

        /// <summary>
        /// a bolt pattern fitted to hole positions that lie on one plane and form a full grid in the frame of <paramref name="xUnit"/> and
        /// <paramref name="axis"/>: its start and end points and its x and y spacings; null when they do not.
        /// </summary>
        internal static BoltLayoutFit? FitGrid(IReadOnlyList<Vec3> positions, Vec3 origin, Vec3 xUnit, Vec3 axis, double length, double tolerance = 0.5)
        {
            if (positions.Count == 0) return null;
            var x = xUnit.Normalized();
            var z = axis.Normalized();
            var y = BoltLayout.YAxis(z, x);
            var cells = positions.Select(p => ((p - origin).Dot(x), (p - origin).Dot(y), (p - origin).Dot(z))).ToList();
            double meanZ = cells.Average(c => c.Item3);
            // All holes must lie within 1 mm of their mean depth along the bolt axis; otherwise
            // they are not one plane.
            if (cells.Any(c => Math.Abs(c.Item3 - meanZ) > 1.0)) return null;
            var xs = Distinct(cells.Select(c => c.Item1), tolerance); var ys = Distinct(cells.Select(c => c.Item2), tolerance);
            // Every hole must take one cell of a full grid. For example, 6 holes must form 2×3 or
            // 3×2 distinct positions. A grid over 100 in either direction is refused.
            if (xs.Count * ys.Count != positions.Count || xs.Count > 100 || ys.Count > 100) return null;
            var taken = new HashSet<(int, int)>();
            foreach ((double hx, double hy, _) in cells)
            {
                // A hole matches the first kept value within tolerance. Two holes that land in the
                // same cell mean the grid is not full, and no fit is returned.
                int i = xs.FindIndex(v => Math.Abs(v - hx) <= tolerance), j = ys.FindIndex(v => Math.Abs(v - hy) <= tolerance);
                if (i < 0 || j < 0 || !taken.Add((i, j))) return null;
            }
            // The start sits at the first column, at the middle of the rows' span, and at the
            // holes' mean depth. For example, rows at -40 and 40 give a start at row 0.
            var start = origin + x * xs[0] + y * ((ys[0] + ys[ys.Count - 1]) / 2.0) + z * meanZ;
            // The end only sets the x direction. A length below 1 is raised to 1 so start and end
            // never coincide.
            return new BoltLayoutFit(start, start + x * Math.Max(1, length), Gaps(xs), Gaps(ys));
        }

        /// <summary>holes with no grid to fit: each becomes its own one-hole pattern running along <paramref name="xUnit"/>.</summary>
        internal static List<BoltLayoutFit> Singles(IReadOnlyList<Vec3> positions, Vec3 xUnit) =>
            [.. positions.Select(p => new BoltLayoutFit(p, p + xUnit.Normalized() * 100, "0", "0"))];

        /// <summary>the distinct values in increasing order, values within <paramref name="tolerance"/> of the last kept one merged into it.</summary>
        private static List<double> Distinct(IEnumerable<double> values, double tolerance)
        {
            var kept = new List<double>();
            foreach (double v in values.OrderBy(value => value))
            {
                // Each value is compared with the last kept value, not the first of its run. With
                // 0.5 tolerance, 0, 0.4 and 0.8 give [0, 0.8], because 0.4 merges and 0.8 is 0.8
                // from 0.
                if (kept.Count == 0 || v - kept[kept.Count - 1] > tolerance) kept.Add(v);
            }
            return kept;
        }

        /// <summary>the distinct, increasing values' consecutive gaps as a spacing text ("0" for a single value).</summary>
        private static string Gaps(List<double> values) => values.Count < 2 ? "0" : string.Join(" ", values.Skip(1).Select((v, i) => Math.Round(v - values[i], 3).ToString("0.###", CultureInfo.InvariantCulture)));

        /// <summary>the side in lower case ("same" when empty); an ArgumentException when it is not same, mirror or both.</summary>
        public static string NormalizeSide(string? side)
        {
            // Null or blank means "same". The message quotes the side as given, before trimming.
            string s = string.IsNullOrWhiteSpace(side) ? "same" : side.Trim().ToLowerInvariant();
            return Sides.Contains(s) ? s : throw new ArgumentException("side '" + side + "' is not same, mirror or both.");
        }

        /// <summary>
        /// the saved steps bound to the target joint (see <see cref="BindNode"/>), each mirrored when the variant is, and its beams turned over
        /// when the variant turns the joint upside down.
        /// </summary>
        private static JsonArray BindSteps(JsonArray steps, LibraryPlanInfo info, JointFrame target, string primaryId, string secondaryId, JointVariant variant, IReadOnlyList<string> extraIds)
        {
            var ctx = new Ctx(info, target, primaryId, secondaryId, variant, extraIds);
            bool flipBeams = FlipsBeams(info, target, variant);
            var result = new JsonArray();
            foreach (var step in steps.OfType<JsonObject>())
            {
                JsonObject bound = (JsonObject)BindNode(step, null, ctx)!;
                if (variant.Mirror) MirrorStep(bound);
                if (flipBeams) FlipBeams(bound);
                result.Add(bound);
            }
            return result;
        }

        /// <summary>what a saved plan is bound to: the plan's info, the target joint, the member ids and the variant.</summary>
        /// <param name="ExtraIds">the ids of the saved joint's further secondaries, in order (see <see cref="PlanExtra"/>).</param>
        private sealed record Ctx(LibraryPlanInfo Info, JointFrame Target, string PrimaryId, string SecondaryId, JointVariant Variant, IReadOnlyList<string> ExtraIds);

        /// <summary>one node bound to the target, with the key its value was read under: a member reference becomes its id, a frame record under
        /// an axis key the nearest axis name, under a vector key a direction {x, y, z}, and otherwise a point {x, y, z} with the keys beside the
        /// frame bound too; every other value is copied.</summary>
        private static JsonNode? BindNode(JsonNode? node, string? key, Ctx ctx)
        {
            if (node is JsonValue v && v.TryGetValue<string>(out string? text))
            {
                // A reference to a further secondary beyond the ids given falls through and stays
                // as text. Check and the count test above keep this from happening in Bind.
                int secondaryIndex = SecondaryIndex(text);
                if (text == Primary) return JsonValue.Create(ctx.PrimaryId);
                if (secondaryIndex == 0) return JsonValue.Create(ctx.SecondaryId);
                if (secondaryIndex > 0 && secondaryIndex <= ctx.ExtraIds.Count) return JsonValue.Create(ctx.ExtraIds[secondaryIndex - 1]);
                return JsonValue.Create(text);
            }
            // An array passes on its parent's key, so a list of points under "along" is bound as
            // points, and a list of directions as directions.
            if (node is JsonArray array) return new JsonArray(array.Select(item => BindNode(item, key, ctx)).ToArray());
            // Numbers, booleans and null are deep-cloned so the result shares no node with the
            // saved steps.
            if (node is not JsonObject obj) return node?.DeepClone();
            if (obj["frame"] is JsonObject frame)
            {
                // An axis key such as position becomes a whole-axis name, not a vector, so a small
                // tilt still binds to the same axis.
                if (key is not null && AxisKeys.Contains(key)) return JsonValue.Create(AxisName(Direction(frame, ctx)));
                if (key is not null && VectorKeys.Contains(key)) return ToXyz(Direction(frame, ctx), 6);
                var point = ToXyz(Place(frame, ctx), 3);
                // Keys beside a point's frame, in practice its chamfer, are bound and put beside
                // x, y and z.
                foreach (var pair in obj.Where(p => p.Key != "frame").ToList()) point[pair.Key] = BindNode(pair.Value, pair.Key, ctx);
                return point;
            }
            var translated = new JsonObject();
            foreach (var pair in obj.ToList()) translated[pair.Key] = BindNode(pair.Value, pair.Key, ctx);
            return translated;
        }

        /// <summary>a frame point in the target joint: its distance along from the target's work point, and its up and side components mapped
        /// through the variant.</summary>
        private static Vec3 Place(JsonObject frame, Ctx ctx)
        {
            // a plan saved against the secondary's end counts its side the other way
            int sign = ctx.Info.SecondaryEnd == "start" ? 1 : -1;
            // Along is taken relative to the reference's work point and then laid off from the
            // target's work point. The joint therefore follows the work point, not the secondary's
            // end face.
            double along = Number(frame, "along") - ctx.Info.WorkPointAlong;
            (double mappedUp, double mappedSide) = ctx.Variant.Map(Number(frame, "up"), Number(frame, "side") * sign);
            return ctx.Target.WorkPoint + ctx.Target.Into * along + ctx.Target.Up * mappedUp + ctx.Target.JointSide * mappedSide;
        }

        /// <summary>a frame direction in the target joint: like a point's record, with no offset.</summary>
        private static Vec3 Direction(JsonObject frame, Ctx ctx)
        {
            // The sign follows the saved end ("start" gives 1, anything else -1). This must stay
            // the same as in Place, or points and directions would disagree.
            int sign = ctx.Info.SecondaryEnd == "start" ? 1 : -1;
            // Unlike a point, a direction's along component also takes the end sign. With no
            // offset, it has to point into the joint from either end.
            double along = Number(frame, "along") * sign;
            (double mappedUp, double mappedSide) = ctx.Variant.Map(Number(frame, "up"), Number(frame, "side") * sign);
            return ctx.Target.Into * along + ctx.Target.Up * mappedUp + ctx.Target.JointSide * mappedSide;
        }

        /// <summary>one bound step mirrored: a beam's two ends swap with their offsets, a plate's corners reverse (a two-leg chamfer swapping its
        /// legs), bolt rows reverse, a polygon weld's corners reverse, and a fitting's or cut plane's axisY turns over.</summary>
        private static void MirrorStep(JsonObject step)
        {
            string? tool = ToolOf(step);
            if (step["args"] is not JsonObject args) return;
            if (tool == "obdedor_create_parts")
            {
                foreach (var envelope in (args["parts"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    if (envelope["points"] is not JsonArray points) continue;
                    string? type = Text(envelope["type"]);
                    // Only a two-point beam or column swaps ends. Other part kinds and other point
                    // counts fall through unchanged.
                    if ((type is "beam" or "column") && points.Count == 2)
                    {
                        envelope["points"] = new JsonArray(points[1]?.DeepClone(), points[0]?.DeepClone());
                        // the end offsets follow the ends, their dx negated
                        var startOffset = envelope["startOffset"]?.DeepClone() as JsonObject;
                        var endOffset = envelope["endOffset"]?.DeepClone() as JsonObject;
                        envelope.Remove("startOffset");
                        envelope.Remove("endOffset");
                        // Offsets move with their ends, so the old end offset becomes the new
                        // start offset with dx negated.
                        if (endOffset is not null) envelope["startOffset"] = NegateDx(endOffset);
                        if (startOffset is not null) envelope["endOffset"] = NegateDx(startOffset);
                    }
                    else if (type is "plate" or "slab")
                    {
                        // Reversing the corners keeps the contour's winding correct after the
                        // mirror turns it over.
                        var reversed = points.Select(p => p?.DeepClone()).Reverse().ToArray();
                        foreach (var corner in reversed.OfType<JsonObject>())
                        {
                            if (corner["chamfer"] is not JsonObject chamfer) continue;
                            // A corner whose chamfer lacks x or y has nothing to swap. So does one
                            // whose type does not use y.
                            if (chamfer["y"] is not { } chamferY || chamfer["x"] is not { } chamferX) continue;
                            if (Text(chamfer["type"]) is { } chamferType && PlateCornerChamferValidation.UsesY(chamferType))
                            {
                                chamfer["x"] = chamferY.DeepClone();
                                chamfer["y"] = chamferX.DeepClone();
                            }
                        }
                        envelope["points"] = new JsonArray(reversed);
                    }
                }
            }
            else if (tool == "obdedor_create_bolt_group")
            {
                // The spacing is reversed both in each group and in top-level args, which hold a
                // single group's or the defaults' values.
                void reverse(JsonObject item)
                {
                    if (Text(item["spacingY"]) is not { } spacing) return;
                    // A spacing that cannot be expanded, or has fewer than two rows, is left as it
                    // is.
                    if (ReversedSpacing(spacing) is { } reversed) item["spacingY"] = reversed;
                }
                foreach (var item in (args["boltGroups"] as JsonArray ?? []).OfType<JsonObject>()) reverse(item);
                reverse(args);
            }
            else if (tool == "obdedor_create_weld")
            {
                // Top-level args are handled like one more weld, for a single weld or defaults.
                foreach (var weldJson in (args["welds"] as JsonArray ?? []).OfType<JsonObject>().Append(args))
                {
                    if (weldJson["along"] is JsonArray along) weldJson["along"] = new JsonArray(along.Select(p => p?.DeepClone()).Reverse().ToArray());
                }
            }
            else if (tool == "obdedor_add_fitting")
            {
                foreach (var item in (args["fittings"] as JsonArray ?? []).OfType<JsonObject>())
                    Negate(item, "axisY");
                // Top-level axisY is negated as well, for a cut-mode step whose plane sits
                // directly in args.
                Negate(args, "axisY");
            }
            else if (tool == RetiredCutPlaneTool)
            {
                Negate(args, "axisY");
            }
        }

        /// <summary>the retired obdedor_add_cut_plane steps become cut-mode obdedor_add_fitting steps with the same args, with a note asking to save again.</summary>
        private static void TranslateRetiredSteps(JsonArray steps, List<string> notes)
        {
            int n = 0;
            foreach (var step in steps.OfType<JsonObject>().Where(s => ToolOf(s) == RetiredCutPlaneTool))
            {
                step["tool"] = "obdedor_add_fitting";
                // A retired step with no args object still gets mode=cut, so it runs as a cut, not
                // a fit.
                if (step["args"] as JsonObject is null) step["args"] = new JsonObject { ["mode"] = "cut" };
                else step["args"]!.AsObject()["mode"] = "cut";
                n++;
            }
            if (n > 0) notes.Add(string.Format(CultureInfo.InvariantCulture, "{0} saved step(s) used the retired obdedor_add_cut_plane; they ran as obdedor_add_fitting mode=cut (the same plane). Save the connection again to keep the new form.", n));
        }

        /// <summary>a side=both build's mirrored copy: the members' cuts and the cutters of members' booleans left out (the first side's apply to
        /// both), welds and bolt groups joining only the members dropped, and the kept steps' ids and references renamed with the "m_" prefix.</summary>
        private static List<JsonObject> MirroredCopy(JsonArray mirrored, List<string> notes)
        {
            var copied = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<JsonObject>();
            var mirroredCuts = new HashSet<string>(StringComparer.Ordinal);
            foreach (var step in mirrored.OfType<JsonObject>().Where(s => ToolOf(s) == BooleanTool && TargetsOnlyMembers(s)))
            {
                if (StepOf(Text(step["args"]?["cutterGuid"])) is { } cutter) mirroredCuts.Add(cutter);
                notes.Add("side=both: the boolean cut of a member (step " + Text(step["id"]) + ") is not repeated on the mirrored side; if it is on one side only, add its mirror image with obdedor_add_boolean_cut.");
            }
            foreach (var step in mirrored.OfType<JsonObject>())
            {
                string id = Text(step["id"]) ?? string.Empty;
                // A fitting, cut or boolean of the members alone is already done by the first
                // side. Repeating it on the mirrored side would cut the same members twice.
                if ((ToolOf(step) is "obdedor_add_fitting" or RetiredCutPlaneTool or BooleanTool) && TargetsOnlyMembers(step)) continue; // members are cut for both
                // The cutter part of a boolean that is not repeated is dropped too; otherwise it
                // would be built and never deleted.
                if (mirroredCuts.Contains(id)) continue; // the cutter of a member's boolean that is not repeated
                if (step["args"] is JsonObject args)
                {
                    // welds and bolt groups between the members alone are built once, by the first side
                    foreach (string k in new[] { "welds", "boltGroups" })
                    {
                        if (args[k] is JsonArray items)
                            args[k] = new JsonArray(items.Where(item => item is not JsonObject o || !OnlyMembers(o)).Select(item => item?.DeepClone()).ToArray());
                    }
                    // A weld step left with no welds after members-only welds were removed is
                    // dropped, rather than run empty.
                    if (args["welds"] is JsonArray { Count: 0 }) continue;
                    // The same applies to a bolt step with no bolt groups left.
                    if (args["boltGroups"] is JsonArray { Count: 0 }) continue;
                }
                // Only kept steps enter the set, so references to dropped steps are not renamed to
                // an "m_" id that does not exist.
                copied.Add(id);
                result.Add(step);
            }
            foreach (var step in result)
            {
                step["id"] = MirrorPrefix + Text(step["id"]);
                // Renaming runs only after every kept id is known, so a later copy's reference to
                // an earlier copy points at the mirrored step.
                step["args"] = Rename(step["args"], copied);
            }
            return result;
        }

        /// <summary>a copy of the node with every "$id..." reference to a copied step renamed to the mirrored step's "$m_id...".</summary>
        private static JsonNode? Rename(JsonNode? node, HashSet<string> copied) => node switch
        {
            JsonValue v when v.TryGetValue(out string? s) && s.Length > 1 && s[0] == '$' && s[1] != '$' && s.IndexOf('.') is var dot && dot > 1 && copied.Contains(s.Substring(1, dot - 1)) => JsonValue.Create("$" + MirrorPrefix + s.Substring(1)),
            JsonArray a => new JsonArray(a.Select(i => Rename(i, copied)).ToArray()),
            JsonObject o => new JsonObject(o.ToList().Select(p => new KeyValuePair<string, JsonNode?>(p.Key, Rename(p.Value, copied)))),
            _ => node?.DeepClone(),
        };

        /// <summary>whether a weld or bolt group joins only literal parts (the bound members), none that a step makes.</summary>
        private static bool OnlyMembers(JsonObject item)
        {
            var members = new[] { "mainPart", "secondaryPart", "partToBeBolted", "partToBoltTo" }
                .Select(k => Text(item[k])).Where(t => t is not null).ToList();
            // A weld or bolt group counts as members-only when every named part is a literal and
            // so is every other part. A "$" reference means a part some step makes.
            if (members.Count > 0 && members.All(t => !t!.StartsWith("$", StringComparison.Ordinal)))
                return item["otherParts"] is not JsonArray others || others.All(o => Text(o) is { } t && !t.StartsWith("$", StringComparison.Ordinal));
            // An item that names no parts at all is never members-only, so it is kept in the
            // mirrored copy.
            return false;
        }

        /// <summary>whether a step's guids, targetGuids and fittings' guids all name members or literal parts, none that a step makes.</summary>
        private static bool TargetsOnlyMembers(JsonObject step)
        {
            if (step["args"] is not JsonObject args) return false;
            var targets = new List<string?> { };
            targets.AddRange((args["guids"] as JsonArray ?? []).Select(Text));
            targets.AddRange((args["targetGuids"] as JsonArray ?? []).Select(Text));
            foreach (var fit in (args["fittings"] as JsonArray ?? []).OfType<JsonObject>()) targets.AddRange((fit["guids"] as JsonArray ?? []).Select(Text));
            // A step with no targets at all does not count as members-only.
            return targets.Count > 0 && targets.All(t => t is not null && (t == Primary || IsSecondaryRef(t) || !t.StartsWith("$", StringComparison.Ordinal)));
        }

        /// <summary>the offset with its <c>"dx"</c> negated (a number dx only; the offset is returned either way).</summary>
        private static JsonObject NegateDx(JsonObject offset)
        {
            // A zero dx stays 0 rather than becoming -0. A dx that is not a number is left as it
            // is.
            if (offset["dx"] is JsonValue v && v.TryGetValue(out double dx)) offset["dx"] = dx == 0 ? 0 : -dx;
            return offset;
        }

        /// <summary>a spacingY text's values in reverse order: null when it cannot be expanded or has fewer than two values.</summary>
        internal static string? ReversedSpacing(string spacing)
        {
            List<double> values;
            try { values = GridSyntax.Expand(spacing, "spacingY"); }
            catch (ArgumentException) { return null; }
            if (values.Count < 2) return null;
            values.Reverse();
            return string.Join(" ", values.Select(d => Math.Round(d, 3).ToString("0.###", CultureInfo.InvariantCulture)));
        }

        /// <summary>a vector's nearest whole axis name (the axis it points most along).</summary>
        internal static string AxisName(Vec3 v)
        {
            double ax = Math.Abs(v.X), ay = Math.Abs(v.Y), az = Math.Abs(v.Z);
            // Ties go to X first, then Y. Exactly diagonal vectors therefore get the earlier axis.
            return ax >= ay && ax >= az ? (v.X < 0 ? "MINUS_X" : "PLUS_X") : ay >= az ? (v.Y < 0 ? "MINUS_Y" : "PLUS_Y") : (v.Z < 0 ? "MINUS_Z" : "PLUS_Z");
        }

        /// <summary>notes on the plan's beams: a joint turned upside down, a joint tilted more than 2 degrees against the reference, and on a mirrored
        /// build a secondary rolled about its axis, vertical beams, and end offsets with dy or dz.</summary>
        private static void BeamNotes(JsonArray steps, LibraryPlanInfo info, JointFrame target, string side, JointVariant variant, List<string> notes)
        {
            var beams = steps.OfType<JsonObject>().Where(s => ToolOf(s) == "obdedor_create_parts")
                .SelectMany(s => (s["args"]?["parts"] as JsonArray ?? []).OfType<JsonObject>())
                .Where(p => (Text(p["type"]) is "beam" or "column") && p["points"] is JsonArray a && a.Count == 2).ToList();
            if (beams.Count == 0) return;
            bool mirror = side != "same";
            var vertical = target.ToJoint(new Vec3(0, 0, 1));
            if (info.Vertical is { Count: 3 } v)
            {
                // The saved vertical goes through the variant, mirrored for mirror or both, before
                // it is compared with the target's vertical.
                double degrees = Degrees(vertical, (variant with { Mirror = mirror }).Map(new Vec3(v[0], v[1], v[2])));
                if (FlipsBeams(info, target, variant)) notes.Add("This joint is the reference turned upside down, and Tekla lays a beam's section from the global vertical, so the plan's beams (" + string.Join(", ", beams.Select(b => Text(b["profile"])).Distinct().Take(4)) + ") were given half a turn about their axis (rotation, plane and depth swapped; not yet verified live: check them).");
                // Degrees folds to 0..90, so a joint turned upside down reads near 0 here. That
                // case is covered by the flip note above.
                if (degrees > 2) notes.Add(string.Format(CultureInfo.InvariantCulture, "This joint is tilted {0:0.#} degrees against the reference: Tekla lays a beam's section from the global vertical, so check the orientation of the plan's beams ({1}).", degrees, string.Join(", ", beams.Select(b => Text(b["profile"])).Distinct().Take(4))));
            }
            if (!mirror) return;
            // With the target's global vertical in joint axes, a z above about 0.035 means the up
            // axis is rolled off the vertical plane.
            if (Math.Abs(vertical.Z) > AngleTolerance) notes.Add("The secondary is rolled about its axis, so the mirror plane is not vertical: check the orientation of the plan's beams.");
            int sign = info.SecondaryEnd == "start" ? 1 : -1;
            foreach (var beam in beams)
            {
                if (beam["points"]![0]?["frame"] is not JsonObject a || beam["points"]![1]?["frame"] is not JsonObject b) continue;
                // The beam's direction is built from saved frame differences, with side signed
                // like Place, so it compares with the saved vertical.
                var along = new Vec3(Number(b, "along") - Number(a, "along"), Number(b, "up") - Number(a, "up"), (Number(b, "side") - Number(a, "side")) * sign).Normalized();
                // Without a saved vertical, the frame's up axis stands in for it.
                var reference = info.Vertical is { Count: 3 } n ? new Vec3(n[0], n[1], n[2]) : new Vec3(0, 1, 0);
                // Above 0.99 the beam is within about 8 degrees of the vertical.
                if (Math.Abs(along.Dot(reference)) > 0.99)
                    notes.Add("The " + Text(beam["profile"]) + " beam is vertical: Tekla lays a vertical beam's section by another rule, so check that its mirror image is turned the right way.");
                foreach (string key in new[] { "startOffset", "endOffset" })
                    if (beam[key] is JsonObject o && (Math.Abs(Number(o, "dy")) > 1e-6 || Math.Abs(Number(o, "dz")) > 1e-6))
                    {
                        // Only the first offset with dy or dz is noted for each beam.
                        notes.Add("The " + Text(beam["profile"]) + " beam has a " + key + " dy/dz, copied to the mirrored end as saved: check that end.");
                        break;
                    }
            }
        }

        private static void Negate(JsonObject holder, string key)
        {
            // Only an {x, y, z} object is negated. A direction already bound to an axis name or
            // left out is skipped.
            if (holder[key] is not JsonObject v || v["x"] is null) return;
            foreach (string c in new[] { "x", "y", "z" })
                if (v[c] is JsonValue n && n.TryGetValue(out double d)) v[c] = d == 0 ? 0 : -d;
        }

        /// <summary>
        /// every way the target joint is not the saved joint under the variants <paramref name="side"/> allows (empty when one fits), worded against
        /// the nearest variant, with hints when another turn, the mirror image or a half turn would fit.
        /// </summary>
        public static List<string> GeometryProblems(LibraryPlanInfo info, JointFrame target, string side)
        {
            side = NormalizeSide(side);
            var problems = new List<string>();
            if (info.WorkPointRule == "gapCentre")
            {
                if (target.SpliceGap is null) problems.Add("the reference joint is a splice (the members' ends face each other across a gap) and this one is not");
            }
            target = target.WithRule(info.WorkPointRule);
            if (ChooseVariant(info, target, side) is not null) return problems;
            // the nearest variant: the first whose first problem is not the angle, else the one whose primary axis is least off
            var candidates = Candidates(info, target, side).ToList();
            // The preferred nearest variant is the first whose leading problem is something other
            // than the angle. Its wording points at offset or orientation, not at another joint.
            var nearest = candidates.FirstOrDefault(v => { var p = VariantProblems(info, target, v); return p is { Count: > 0 } && !p[0].StartsWith(AnotherAngle, StringComparison.Ordinal); })
                ?? candidates.OrderBy(v => AxisOff(info, target, v)).ThenBy(v => v.Quarter).First();
            var comparison = VariantProblems(info, target, nearest);
            // The variant's wording is added only when it is turned. For the unturned variant, the
            // problem reads as it stands.
            if (comparison.Count > 0 && nearest.Quarter != 0) comparison[0] = "as the saved joint " + nearest.Words() + ", " + comparison[0];
            var quarters = candidates.Select(v => v.Quarter).ToList();
            if (comparison.Count > 0 && quarters.Count > 1) comparison[comparison.Count - 1] += string.Format(CultureInfo.InvariantCulture, " (also tried with the secondary turned {0} degrees about its axis, which {1} allows)", string.Join("/", quarters.Where(q => q != 0).OrderBy(q => q).Select(q => (q * 90).ToString(CultureInfo.InvariantCulture))), JointPlanVariants.SectionWords(target.SecondarySymmetry));
            if (comparison.Count > 0 && side == "same" && ChooseVariant(info, target, "mirror") is not null)
                comparison[comparison.Count - 1] += "; it fits as the mirror image: pass side=mirror if that is the same joint";
            // Half-turn variants the side allows but Candidates excluded are tried only to give a
            // hint. They are never chosen.
            if (comparison.Count > 0)
                foreach (var half in JointPlanVariants.Candidates(target.SecondarySymmetry, side).Except(candidates))
                    if (VariantProblems(info, target, half).Count == 0)
                    {
                        comparison[comparison.Count - 1] += "; it would fit only " + half.Words() + ", the reference upside down or on its side, which is used only when both members are braces";
                        break;
                    }
            problems.AddRange(comparison);
            return problems;
        }

        /// <summary>the first variant under which the target joint and every further secondary are the saved joint, or null when there is none.</summary>
        internal static JointVariant? ChooseVariantSeveral(LibraryPlanInfo info, JointFrame target, string side, IReadOnlyList<PlanExtra> others)
        {
            side = NormalizeSide(side);
            foreach (var variant in Candidates(info, target, side))
                if (VariantProblems(info, target, variant).Count == 0 && JointPlanSecondaries.AssignedProblems(info, target, variant, others).Count == 0) return variant;
            return null;
        }

        /// <summary>the first variant the target joint is the saved one under, or null; for "both" a variant also counts when its mirror image fits.</summary>
        internal static JointVariant? ChooseVariant(LibraryPlanInfo info, JointFrame target, string side)
        {
            side = NormalizeSide(side);
            foreach (var variant in Candidates(info, target, side))
            {
                if (VariantProblems(info, target, variant).Count != 0)
                {
                    // Under both, a variant that fails unmirrored still counts if its mirror image
                    // fits.
                    if (side != "both" || VariantProblems(info, target, variant with { Mirror = true }).Count != 0) continue;
                }
                return variant;
            }
            return null;
        }

        /// <summary>
        /// the variants a side may use under the target secondary's symmetry: turned ones only where they keep the saved joint's vertical or both
        /// members are braces (<see cref="BracePair"/>).
        /// </summary>
        internal static IEnumerable<JointVariant> Candidates(LibraryPlanInfo info, JointFrame target, string side) =>
            JointPlanVariants.Candidates(target.SecondarySymmetry, side).Where(v => v.Quarter == 0 || KeepsVertical(info, target, v) || BracePair(target));

        /// <summary>whether both members lean clearly: more than 5 degrees off the horizontal and more than 5 degrees off the vertical.</summary>
        internal static bool BracePair(JointFrame target)
        {
            // sin and cos of 5 degrees: |z| between them means more than 5 degrees from both
            // horizontal and vertical.
            double lo = Math.Sin(5 * Math.PI / 180), hi = Math.Cos(5 * Math.PI / 180);
            bool leaning(Vec3 v) => Math.Abs(v.Z) > lo && Math.Abs(v.Z) < hi;
            return leaning(target.Along) && leaning(target.PrimaryAlong);
        }

        /// <summary>how far the target's primary axis is off the variant's mapping of the reference's (degrees; 0 when none was saved).</summary>
        private static double AxisOff(LibraryPlanInfo info, JointFrame target, JointVariant variant)
        {
            if (info.PrimaryAxis is not { Count: 3 } a) return 0;
            return Degrees(target.ToJoint(target.PrimaryAlong), variant.Map(new Vec3(a[0], a[1], a[2])));
        }

        /// <summary>whether the variant maps the saved joint's vertical onto the target's vertical.</summary>
        private static bool KeepsVertical(LibraryPlanInfo info, JointFrame target, JointVariant variant) =>
            info.Vertical is { Count: 3 } v && variant.Map(new Vec3(v[0], v[1], v[2])).Dot(target.ToJoint(new Vec3(0, 0, 1))) >= 0.996;

        /// <summary>every way <paramref name="variant"/> differs from the saved joint at the target (empty when it is the same, within its tolerances):
        /// the members meeting at another angle, the primary turned another way, the secondary at another offset, or the primary running on less
        /// far than the reference's did.</summary>
        internal static List<string> VariantProblems(LibraryPlanInfo info, JointFrame target, JointVariant variant)
        {
            var problems = new List<string>();
            var axis = target.ToJoint(target.PrimaryAlong);
            var upward = target.ToJoint(target.PrimaryUp);
            (double up, double side) = target.Offset;
            Vec3? referenceAxis = info.PrimaryAxis is { Count: 3 } p ? variant.Map(new Vec3(p[0], p[1], p[2])) : null;
            // The primary's up direction is compared only when its axis fits, so a wrong angle
            // gives one problem, not two.
            if (referenceAxis is { } reference && !SameDirection(axis, reference))
                problems.Add(AngleProblem(axis, reference));
            else if (info.PrimaryUp is { Count: 3 } u && !PrimaryUpFits(upward, variant.Map(new Vec3(u[0], u[1], u[2])), referenceAxis, target.PrimarySymmetry))
                problems.Add("the primary is turned another way than in the reference (e.g. the secondary frames into its flange instead of its web)");
            if (info.Offset is { Count: 2 } o)
            {
                (double upWant, double sideWant) = variant.Map(o[0], o[1]);
                // Each of up and side must lie within 3 mm of the reference's offset after the
                // variant maps it.
                if (Math.Abs(up - upWant) > OffsetTolerance || Math.Abs(side - sideWant) > OffsetTolerance)
                    problems.Add(string.Format(CultureInfo.InvariantCulture, "the secondary sits elsewhere relative to the primary's axis (up {0:0.#}, side {1:0.#} mm vs up {2:0.#}, side {3:0.#} in the reference)", up, side, upWant, sideWant));
            }
            // the saved run-ons, read in the direction the target's primary runs, against how far the target's primary runs on from the work point
            if (problems.Count == 0 && info.PrimaryRunOn is { Count: 2 } r && referenceAxis is { } axisOf &&
                target.PrimaryRunOn is { } measured)
            {
                // The saved run-ons were measured along the reference's primary axis. When the
                // target's primary runs the other way, start and end swap so each is compared with
                // the matching side of the target.
                double fromStart = (axis.Dot(axisOf) >= 0 ? r[0] : r[1]), fromEnd = (axis.Dot(axisOf) >= 0 ? r[1] : r[0]);
                // A positive shortfall means the target's primary stops before the reference's
                // parts reached. For example, a saved 150 against a measured 120 gives 30, which
                // exceeds the 20 mm run-on tolerance.
                double startShort = fromStart - measured.Item1, endShort = fromEnd - measured.Item2;
                if (Math.Max(startShort, endShort) > RunOnTolerance)
                    problems.Add(string.Format(CultureInfo.InvariantCulture, "the primary ends {0:0} mm from the work point here, where the reference's ran on {1:0} mm under the joint's parts (members meeting at a node, not one running through?)", Math.Max(0, startShort >= endShort ? measured.Item1 : measured.Item2), startShort >= endShort ? fromStart : fromEnd));
            }
            return problems;
        }

        /// <summary>whether the primary's up direction fits the reference's: always for a round primary, also a quarter turn about the reference's
        /// axis for a primary of quarter symmetry.</summary>
        private static bool PrimaryUpFits(Vec3 up, Vec3 referenceUp, Vec3? referenceAxis, string primarySymmetry) =>
            primarySymmetry switch
            {
                "round" => true,
                "quarter" when referenceAxis is { } axis => SameDirection(up, referenceUp) || SameDirection(up, axis.Cross(referenceUp).Normalized()),
                _ => SameDirection(up, referenceUp),
            };

        private static string AngleProblem(Vec3 axis, Vec3 referenceAxis)
        {
            double here = MeetAngle(axis), there = MeetAngle(referenceAxis);
            // the same meeting angle, reached the other way round the secondary
            if (Math.Abs(here - there) < 0.5)
                return string.Format(CultureInfo.InvariantCulture, "the members meet at another angle than in the reference (the primary's axis is {0:0.#} degrees off, the same {1:0.#} degrees to the secondary but another way round it)", Degrees(axis, referenceAxis), here);
            return string.Format(CultureInfo.InvariantCulture, "the members meet at another angle than in the reference: {0:0.#} degrees here, {1:0.#} there ({2:0.#} apart, the check allows about 2), so it is another joint: save one entry per angle (for bracing, one per bracing plane or bay size)", here, there, Math.Abs(here - there));
        }

        /// <summary>
        /// The angle comes from the axis's x component in joint axes, folded by Abs to 0..90
        /// degrees. 1 is clamped so Acos never gets a rounding overshoot.
        /// </summary>
        private static double MeetAngle(Vec3 jointAxis) => Math.Acos(Math.Min(1, Math.Abs(jointAxis.Normalized().X))) * 180 / Math.PI;

        /// <summary>whether the variant turns the saved joint's vertical upside down at the target, so the plan's beams must be turned over.</summary>
        internal static bool FlipsBeams(LibraryPlanInfo info, JointFrame target, JointVariant variant) =>
            info.Vertical is { Count: 3 } v && variant.Map(new Vec3(v[0], v[1], v[2])).Dot(target.ToJoint(new Vec3(0, 0, 1))) < -0.9993875;

        /// <summary>
        /// a bound parts step's beams and columns turned half a turn about their own axis: plane LEFT and RIGHT, rotation FRONT and BACK and TOP and
        /// BELOW, depth FRONT and BEHIND swapped, and the plane and depth offsets negated.
        /// </summary>
        private static void FlipBeams(JsonObject step)
        {
            if (ToolOf(step) != "obdedor_create_parts" || step["args"]?["parts"] is not JsonArray parts) return;
            foreach (var part in parts.OfType<JsonObject>())
            {
                if (Text(part["type"]) is not ("beam" or "column")) continue;
                if (part["points"] is not JsonArray points || points.Count != 2) continue;
                // A beam with no saved position is flipped from its kind's default. Without a
                // default, it uses MIDDLE, FRONT, MIDDLE.
                var defaults = PartKinds.DefaultPosition(Text(part["type"])) ?? ("MIDDLE", "FRONT", "MIDDLE");
                var position = part["position"] as JsonObject ?? new JsonObject();
                position["plane"] = Swap(Text(position["plane"]) ?? defaults.Item1, "LEFT", "RIGHT");
                position["rotation"] = Swap(Swap(Text(position["rotation"]) ?? defaults.Item2, "FRONT", "BACK"), "TOP", "BELOW");
                position["depth"] = Swap(Text(position["depth"]) ?? defaults.Item3, "FRONT", "BEHIND");
                // Turning the beam half a turn puts the plane and depth offsets on the other side,
                // so their signs change.
                NegateValue(position, "planeOffset");
                NegateValue(position, "depthOffset");
                part["position"] = position;
            }
        }

        private static string Swap(string value, string a, string b)
        {
            string upper = value.Trim().ToUpperInvariant();
            // The value comes back trimmed and upper-cased even when it matches neither name.
            return upper == a ? b : upper == b ? a : upper;
        }

        private static void NegateValue(JsonObject holder, string key)
        {
            // As in NegateDx, zero stays 0 and a non-number value is left untouched.
            if (holder[key] is JsonValue v && v.TryGetValue(out double d)) holder[key] = d == 0 ? 0 : -d;
        }

        /// <summary>the user-facing words for the variant the target joint builds the saved plan under.</summary>
        public static string VariantOf(LibraryPlanInfo info, JointFrame target, string side)
        {
            side = NormalizeSide(side);
            // The variant is chosen under the plan's work-point rule, as in Bind, so the words
            // match what Bind builds.
            return VariantWords(ChooseVariant(info, target.WithRule(info.WorkPointRule), side) ?? (new JointVariant(0, side == "mirror")), info, target, side);
        }

        /// <summary>the words for a joint with further secondaries (<see cref="ChooseVariantSeveral"/>).</summary>
        public static string VariantOfSeveral(LibraryPlanInfo info, JointFrame target, string side, IReadOnlyList<PlanExtra>? others)
        {
            if (others is not { Count: > 0 }) return VariantOf(info, target, side);
            side = NormalizeSide(side);
            return VariantWords(ChooseVariantSeveral(info, target.WithRule(info.WorkPointRule), side, others) ?? (new JointVariant(0, side == "mirror")), info, target, side);
        }

        /// <summary>
        /// The end is mentioned only for a turned variant whose target end differs from the saved
        /// one.
        /// </summary>
        private static string VariantWords(JointVariant variant, LibraryPlanInfo info, JointFrame target, string side) =>
            variant.Words() + (side == "both" ? " (and its mirror image)" : string.Empty) + (variant.Quarter != 0 && target.End != info.SecondaryEnd ? ", the secondary's " + target.End + " at the primary (the reference's " + info.SecondaryEnd + ")" : string.Empty);

        /// <summary>the note on a joint built under a variant other than the saved one.</summary>
        private static string VariantNote(JointVariant variant, LibraryPlanInfo info, JointFrame target, string side) =>
            "Built as the saved joint " + VariantWords(variant, info, target, side) + ": the same members, angle and offsets within the check's tolerances.";

        /// <summary>
        /// Either sign counts as the same direction. A chord of 0.035 between unit vectors is about
        /// 2 degrees.
        /// </summary>
        internal static bool SameDirection(Vec3 a, Vec3 b) => Math.Min((a - b).Length, (a + b).Length) <= AngleTolerance;

        /// <summary>
        /// Abs folds the angle to 0..90 degrees, so opposite vectors read 0. The Min guards Acos
        /// against a dot product just above 1.
        /// </summary>
        internal static double Degrees(Vec3 a, Vec3 b) => Math.Acos(Math.Min(1, Math.Abs(a.Normalized().Dot(b.Normalized())))) * 180 / Math.PI;

        internal static string? Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : null;

        internal static string? ToolOf(JsonObject step) => Text(step["tool"]);

        /// <summary>
        /// A missing or non-numeric key reads as 0, so an absent frame component counts as no
        /// distance.
        /// </summary>
        private static double Number(JsonObject obj, string key) => obj[key] is JsonValue v && v.TryGetValue(out double d) ? d : 0;

        /// <summary>a vector as {x, y, z}, each rounded to <paramref name="digits"/> decimals.</summary>
        private static JsonObject ToXyz(Vec3 v, int digits) => new() { ["x"] = Math.Round(v.X, digits) + 0, ["y"] = Math.Round(v.Y, digits) + 0, ["z"] = Math.Round(v.Z, digits) + 0 };

        private static Vec3 Vec(double[]? a)
        {
            // A captured coordinate of any length other than three stops the save with an error,
            // instead of being padded or cut short.
            if (a is null || a.Length != 3) throw new ArgumentException("a captured point or direction must have three numbers.");
            return new Vec3(a[0], a[1], a[2]);
        }

        /// <summary>
        /// The same +0 keeps a negative zero out of saved numbers.
        /// </summary>
        internal static double R3(double value) => Math.Round(value, 3) + 0;
        private static double R6(double value) => Math.Round(value, 6) + 0;
        internal static List<double> List6(Vec3 v) => [R6(v.X), R6(v.Y), R6(v.Z)];

        /// <summary>the node as a JsonElement that belongs to no caller's document, its numbers written short.</summary>
        internal static JsonElement ToElement(JsonNode? node)
        {
            // Serialising and parsing again gives an element owned by a new document. Clone keeps
            // it valid after the using blocks dispose both documents.
            using var source = JsonDocument.Parse(node is null ? "null" : node.ToJsonString());
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
                WriteShort(writer, source.RootElement);
            // The writer must be disposed, which flushes it, before the stream's bytes are read,
            // hence the inner using above.
            using var short_ = JsonDocument.Parse(stream.ToArray());
            return short_.RootElement.Clone();
        }

        /// <summary>writes the element with every non-integer number in its shortest form (<see cref="ToolJson.Shortest"/>).</summary>
        private static void WriteShort(Utf8JsonWriter writer, JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    writer.WriteStartObject();
                    foreach (var property in element.EnumerateObject())
                    {
                        writer.WritePropertyName(property.Name);
                        WriteShort(writer, property.Value);
                    }
                    writer.WriteEndObject();
                    break;
                case JsonValueKind.Array:
                    writer.WriteStartArray();
                    foreach (var item in element.EnumerateArray()) WriteShort(writer, item);
                    writer.WriteEndArray();
                    break;
                case JsonValueKind.Number:
                    // an integer is written as it stands
                    string raw = element.GetRawText();
                    // An integer is kept as its raw text so large whole numbers keep every digit.
                    // Anything with a point or exponent goes through the shortest double form.
                    bool integer = raw.IndexOf('.') < 0 && raw.IndexOf('e') < 0 && raw.IndexOf('E') < 0;
                    writer.WriteRawValue(!integer && element.TryGetDouble(out double d) && !double.IsNaN(d) && !double.IsInfinity(d) ? ToolJson.Shortest(d) : raw, skipInputValidation: false);
                    break;
                default:
                    element.WriteTo(writer);
                    break;
            }
        }
    }
}
