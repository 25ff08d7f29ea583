/*
 * Runs a read-only diagnostic of the Tekla analysis model from the command line and collects what
 * it finds as text lines. Run parses an optional list of part ids and passes them to Execute,
 * which runs numbered steps through the model service. Each step adds its own lines, and if it
 * fails it adds a failure line, so the later steps still run. Step 2 fills a list of analysis
 * model names, and both the per-part probe and the spread step read that list, so it has to run
 * before them. The lines are printed to standard error and written to a timestamped report file,
 * and small helpers turn nulls and exceptions into inline text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using Tekla.Structures.Analysis;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

using TeklaMcpServer.Config;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    // Reader-only probe for the analysis model, run as:  MibeTia.exe --probe-analysis[=<guid|id>[,...]]
    //
    // Writes to the console and to a report file what this Tekla install answers about:
    //   the analysis connection and the active analysis model;
    //   the analysis models and their settings;
    //   for each probed part, the start and end conditions of its analysis part, its bars, their nodes and members;
    //   the spread of end conditions over the parts of the first analysis model, and how long reading them takes;
    //   the result object ids and the bar end results that come back.
    public static class AnalysisProbe
    {
        /// <summary>
        /// Command-line switch that selects this probe; Run reads the part list from the text after
        /// its '=' sign.
        /// </summary>
        public const string Flag = "--probe-analysis";
        /// <summary>
        /// Upper limit on the part ids that may be passed, and also on the parts taken from the
        /// current UI selection.
        /// </summary>
        private const int MaxParts = 20;
        /// <summary>
        /// Number of BEAM-type objects probed when no id resolves and nothing is selected.
        /// </summary>
        private const int DefaultParts = 10;
        /// <summary>
        /// SpreadMaxParts and SpreadSeconds together bound the spread step, which stops at
        /// whichever limit it reaches first.
        /// </summary>
        private const int SpreadMaxParts = 3000;
        private const double SpreadSeconds = 20;

        /// <summary>
        /// Returns 2 for a bad argument list and 0 in every other case, including when the probe
        /// itself fails, because that failure is reported in the output lines instead.
        /// </summary>
        public static int Run(TeklaModelService modelService, string argument)
        {
            // Everything after the first '=' is the id list; for example "--probe-analysis=12,
            // abc,,34" gives ["12","abc","34"], and with no '=' the list is empty.
            int equals = argument.IndexOf('=');
            List<string> ids = equals < 0
                ? new List<string>()
                : argument.Substring(equals + 1).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

            // The usage text is shown when there are more than MaxParts ids or when any id fails
            // the IsWellFormedIdentifier check. Nothing is probed in that case.
            if (ids.Count > MaxParts || ids.Any(id => !ModelEditValidation.IsWellFormedIdentifier(id)))
            {
                Console.Error.WriteLine("Usage: MibeTia.exe --probe-analysis[=<guid|id>[,<guid|id>...]]  (0-"
                    + MaxParts.ToString(CultureInfo.InvariantCulture) + " parts; read-only)\n"
                    + "Without parts it probes the selected parts, else the first " + DefaultParts
                    + " beams and columns. Best on a model with an analysis model\n(Analysis & design > Analysis & design models),"
                    + " some end releases set by hand and, if possible, imported results.");
                return 2;
            }

            var lines = new List<string>();
            // An exception that escapes Execute becomes one line in the output, so the lines
            // gathered so far are still printed and written to the file.
            try
            {
                lines.AddRange(Execute(modelService, ids));
            }
            catch (Exception exception)
            {
                lines.Add("Analysis probe failed: " + exception);
            }

            foreach (var line in lines)
            {
                Console.Error.WriteLine(line);
            }

            try
            {
                // The file name carries a second-resolution timestamp, so each run writes a new
                // file and an earlier report is not overwritten. ServerPaths.ProbeFile builds the
                // full path.
                string report = ServerPaths.ProbeFile(string.Format("analysis-{0:yyyyMMdd-HHmmss}.txt", DateTime.Now));
                // UTF8Encoding(false) writes UTF-8 without a byte order mark.
                File.WriteAllLines(report, lines, new UTF8Encoding(false));
                Console.Error.WriteLine();
                Console.Error.WriteLine("Also written to " + report);
            }
            catch (Exception exception)
            {
                // A failure to write the file is reported but does not change the exit code,
                // because the console output has already been produced.
                Console.Error.WriteLine("(could not write the report file: " + exception.Message + ")");
            }

            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static List<string> Execute(TeklaModelService modelService, List<string> ids)
        {
            // The lambda runs through modelService.Execute under the label "probe-analysis", and
            // the list it returns is the result of this method.
            return modelService.Execute("probe-analysis", (Tekla.Structures.Model.Model model) =>
            {
                var lines = new List<string>
                {
                    string.Format("Analysis probe, {0:yyyy-MM-dd HH:mm:ss}. Read-only.", DateTime.Now),
                };

                // --- Is there an analysis model at all, and is anything active?
                Step(lines, "1. connection", delegate
                {
                    var analysis = new Analysis();
                    lines.Add("  Analysis.GetConnectionStatus: " + analysis.GetConnectionStatus());
                    Tekla.Structures.Analysis.AnalysisModel active = new AnalysisModelHandler().GetActiveModel();
                    lines.Add("  active analysis model: " + (active == null ? "(null)" : Q(active.AnalysisModelName) + " id " + Id(active.ID)));
                });

                // Step 2 fills this list with model names. Later steps read it, and if step 2
                // fails partway the list keeps whatever names were read before the failure.
                var names = new List<string>();
                Step(lines, "2. analysis models", delegate
                {
                    AnalysisObjectEnumerator en = new Analysis().GetAnalysisObjectSelector().GetAnalysisModels();
                    // Size and every property that might throw are read through Safe, so one
                    // unreadable value shows as text and the rest of the model's lines are still
                    // written.
                    lines.Add("  enumerator size: " + Safe(() => en.GetSize().ToString(CultureInfo.InvariantCulture)));
                    while (en.MoveNext())
                    {
                        AnalysisObject o = en.Current;
                        var model2 = o as Tekla.Structures.Analysis.AnalysisModel;
                        // Entries that are not AnalysisModel are listed by their type name and
                        // then skipped, so they never enter names.
                        if (model2 == null)
                        {
                            lines.Add("  (not an AnalysisModel: " + en.Current?.GetType().FullName + ")");
                            continue;
                        }

                        string selected = Safe(() => model2.Select(false).ToString());
                        names.Add(model2.AnalysisModelName);
                        lines.Add("  model " + Q(model2.AnalysisModelName) + " id " + Id(model2.ID) + " (Select(false): " + selected + ")");
                        lines.Add("    filter " + Q(model2.FilterName) + ", engine " + Q(model2.AnalysisEngine)
                            + ", method " + model2.AnalysisMethod + ", construction " + model2.ConstructionMethod
                            + ", axis " + model2.MemberAxislocation + ", end releases by joint: " + model2.MemberEndReleaseMethodByJoint);
                        lines.Add("    results time " + Q(model2.ResultsTime) + ", results frozen " + model2.ResultsFrozen
                            + ", physical frozen " + model2.PhysicalFrozen + ", secondaries auto " + model2.AutodetectSecondaries
                            + ", bracing filter " + Q(model2.BracingFilterName));
                        lines.Add("    parts " + Size(model2.AnalysisParts) + ", nodes " + Size(model2.AnalysisNodes)
                            + ", node links " + Size(model2.AnalysisNodeLinks) + ", load groups " + Size(model2.AnalysisLoadGroups)
                            + ", combinations " + Size(model2.AnalysisLoadCombinations) + ", connectivity rules " + Size(model2.AnalysisConnectivityRules));
                        string issues = Safe(() =>
                        {
                            List<AnalysisModelIssue> list = model2.GetIssues();
                            // Only the first three issues are shown, although the count covers the
                            // whole list.
                            return list == null ? "(null)" : list.Count.ToString(CultureInfo.InvariantCulture) + ": "
                                + string.Join(" | ", list.Take(3).Select(i => i.Severity + " " + i.Type + " " + i.Description));
                        });
                        lines.Add("    issues " + issues);
                    }

                    if (names.Count == 0)
                    {
                        lines.Add("  NO analysis model in this model: the reader has nothing to read (only the part defaults below).");
                    }
                });

                // The list is filled only after PartsToProbe returns. If step 3 throws, the list
                // stays empty, and the per-part probes and the results step then have no parts to
                // work on.
                var parts = new List<Tekla.Structures.Model.Part>();
                Step(lines, "3. parts probed", delegate
                {
                    parts.AddRange(PartsToProbe(model, ids, lines));
                });

                foreach (var part in parts)
                {
                    Step(lines, "part " + part.Identifier.ID.ToString(CultureInfo.InvariantCulture) + " " + part.Profile.ProfileString + " " + part.Name, delegate
                    {
                        ProbePart(part, names, lines);
                    });
                }

                // The spread step runs only when step 2 found at least one model, and it reads
                // only the first one.
                if (names.Count > 0)
                {
                    Step(lines, "4. end conditions over the parts of " + Q(names[0]), delegate
                    {
                        Spread(names[0], lines);
                    });
                }

                Step(lines, "5. results", delegate
                {
                    Results(parts, lines);
                });

                lines.Add(string.Empty);
                lines.Add("Look for: an analysis model listed in 2; in 3 the bar start/end DOFs of the beams you released by hand differing from the others,");
                lines.Add("the bar start node at the part's START point (the reader assumes it), which DOF index is the major-axis rotation (Ry or Rz:");
                lines.Add("compare a beam pinned about its strong axis only), and in 5 whether any result ids or end forces come back.");
                return lines;
            });
        }

        /// <summary>
        /// Parts are chosen by precedence: first the explicit ids, then the current UI selection
        /// (at most MaxParts), then the first DefaultParts objects of type BEAM. If ids were given
        /// but none of them resolves, the selection is still tried.
        /// </summary>
        private static IEnumerable<Tekla.Structures.Model.Part> PartsToProbe(Tekla.Structures.Model.Model model, List<string> ids, List<string> lines)
        {
            var parts = new List<Tekla.Structures.Model.Part>();
            foreach (string id in ids)
            {
                string unresolved;
                // An id that does not resolve to a Part object is noted and skipped. The
                // unresolved text returned by Resolve is not used.
                var part = ModelEditOperations.Resolve(model, id, out unresolved) as Tekla.Structures.Model.Part;
                if (part == null)
                {
                    lines.Add("  not a part: " + id);
                    continue;
                }

                parts.Add(part);
            }

            if (parts.Count == 0)
            {
                ModelObjectEnumerator selected = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
                // The loop stops at MaxParts parts, and entries that are not parts do not count
                // toward that limit.
                while (selected != null && selected.MoveNext() && parts.Count < MaxParts)
                {
                    var part = selected.Current as Tekla.Structures.Model.Part;
                    if (part != null)
                    {
                        parts.Add(part);
                    }
                }

                lines.Add(parts.Count > 0 ? "  " + parts.Count.ToString(CultureInfo.InvariantCulture) + " selected part(s)" : "  nothing selected: the first beams and columns");
            }

            // This fallback runs only when neither the ids nor the selection produced a part.
            if (parts.Count == 0)
            {
                ModelObjectEnumerator all = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.BEAM);
                while (all != null && all.MoveNext() && parts.Count < DefaultParts)
                {
                    var part = all.Current as Tekla.Structures.Model.Part;
                    if (part != null)
                    {
                        parts.Add(part);
                    }
                }
            }

            return parts;
        }

        /// <summary>
        /// The part is probed in every listed analysis model and then under the name
        /// "AnalysisPartDefaults". Each name has its own try block, so a name that fails to select
        /// gives a "failed" line and the remaining names are still probed.
        /// </summary>
        private static void ProbePart(Tekla.Structures.Model.Part part, List<string> names, List<string> lines)
        {
            var beam = part as Tekla.Structures.Model.Beam;
            if (beam != null)
            {
                // Only Beam parts have start and end points. Other parts go straight to the
                // analysis lookups.
                lines.Add("  physical start " + P(beam.StartPoint) + ", end " + P(beam.EndPoint) + " (current work plane)");
            }

            foreach (string name in names.Concat(new[] { "AnalysisPartDefaults" }))
            {
                lines.Add("  in " + Q(name) + ":");
                try
                {
                    // The analysis part is found by selecting it with the physical part's
                    // identifier and the model name. All the values below are read after Select
                    // has run.
                    var ap = new AnalysisPart { PartID = part.Identifier, AnalysisModelName = name };
                    ap.Select();

                    lines.Add("    id " + Id(ap.ID) + ", type " + ap.AnalysisType + ", class " + Safe(() => ap.AnalysisPartAnalysisProperties?.AnalysisClass.ToString())
                        + ", part type " + ap.PartType + ", profile " + Safe(() => ap.Profile?.Name)
                        + ", Iyy " + Safe(() => ap.Profile?.Iyy.ToString("0.###E+0", CultureInfo.InvariantCulture))
                        + ", Izz " + Safe(() => ap.Profile?.Izz.ToString("0.###E+0", CultureInfo.InvariantCulture)));

                    AnalysisPartBarAttributes attributes = ap.AnalysisPartBarAttributes;
                    lines.Add("    bar start: " + End(attributes?.BarStartCondition));
                    lines.Add("    bar end:   " + End(attributes?.BarEndCondition));

                    Bars(ap, name, lines);
                }
                catch (Exception exception)
                {
                    lines.Add("    failed: " + exception.GetType().Name + ": " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Lists up to four bar entries, with up to six node positions and three members for each
        /// bar.
        /// </summary>
        private static void Bars(AnalysisPart ap, string modelName, List<string> lines)
        {
            AnalysisObjectEnumerator bars = ap.GetAnalysisBars();
            int count = 0;
            // Because count is increased as part of the test, an entry that is not an AnalysisBar
            // still uses up one of the four places. count stays 0 only when the enumerator is null
            // or returns nothing.
            while (bars != null && bars.MoveNext() && count++ < 4)
            {
                var bar = bars.Current as AnalysisBar;
                if (bar == null)
                {
                    continue;
                }

                var positions = new List<string>();
                AnalysisObjectEnumerator en = bar.GetPositions();
                while (en != null && en.MoveNext() && positions.Count < 6)
                {
                    var position = en.Current as AnalysisPosition;
                    if (position == null)
                    {
                        continue;
                    }

                    AnalysisNode node = position.Node;
                    if (node == null)
                    {
                        continue;
                    }

                    // A new AnalysisNode is built with the node's id and the model name and then
                    // selected, so its position is read for this model. A failed select shows up
                    // as inline exception text through Safe.
                    var seed = new AnalysisNode { ID = node.ID, AnalysisModelName = modelName };
                    positions.Add(Safe(() => { seed.Select(); return "node " + Id(seed.ID) + " at " + V(seed.Position); }));
                }

                lines.Add("    bar " + Id(bar.ID) + " " + bar.AnalysisType + ": " + string.Join("; ", positions));

                AnalysisObjectEnumerator members = bar.GetMembers();
                int m = 0;
                // As with bars, a member entry that is not an AnalysisMember still uses one of the
                // three places.
                while (members != null && members.MoveNext() && m++ < 3)
                {
                    var member = members.Current as AnalysisMember;
                    if (member != null)
                    {
                        lines.Add("      member " + Id(member.ID) + " " + member.Label?.Prefix + member.Label?.Number
                            + ": start " + Connectivity(member.Start?.Connectivity) + ", end " + Connectivity(member.End?.Connectivity));
                    }
                }
            }

            if (count == 0)
            {
                lines.Add("    no analysis bars (the model may not have been built: Analysis & design > Create model).");
            }
        }

        /// <summary>
        /// Counts how often each combination of analysis class, start condition and end condition
        /// occurs among the model's analysis parts, and records how long the reading took.
        /// </summary>
        private static void Spread(string name, List<string> lines)
        {
            var watch = Stopwatch.StartNew();
            AnalysisObjectEnumerator parts = new Analysis().GetAnalysisObjectSelector().GetAllObjectsWithType(AnalysisObject.AnalysisObjectEnum.ANALYSIS_PART, name);
            var patterns = new Dictionary<string, int>(StringComparer.Ordinal);
            int read = 0;
            // Reading stops at SpreadMaxParts parts, after SpreadSeconds, or at the end of the
            // enumeration. The reported count is therefore a sample when a limit is reached first.
            while (parts != null && parts.MoveNext() && read < SpreadMaxParts && watch.Elapsed.TotalSeconds < SpreadSeconds)
            {
                var part = parts.Current as AnalysisPart;
                if (part == null)
                {
                    continue;
                }

                read++;
                AnalysisPartBarAttributes attributes = part.AnalysisPartBarAttributes;
                // The key joins the class and the Short forms of both ends, for example "class |
                // start connected A,B | end supported C". Parts whose keys are identical are
                // counted together.
                string pattern = part.AnalysisPartAnalysisProperties?.AnalysisClass + " | start " + Short(attributes?.BarStartCondition)
                    + " | end " + Short(attributes?.BarEndCondition);
                // The first part with a key stores 1 and every later part with the same key adds
                // one, so two identical parts give 2.
                patterns[pattern] = patterns.TryGetValue(pattern, out int existing) ? existing + 1 : 1;
            }

            lines.Add("  " + read.ToString(CultureInfo.InvariantCulture) + " analysis part(s) read in " + watch.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)
                + " s, " + patterns.Count.ToString(CultureInfo.InvariantCulture) + " pattern(s):");
            // Only the twelve most frequent patterns are printed, although the number of patterns
            // reported above covers all of them.
            foreach (var entry in patterns.OrderByDescending(kv => kv.Value).Take(12))
            {
                lines.Add(string.Format("    {0,6} x {1}", entry.Value.ToString(CultureInfo.InvariantCulture), entry.Key));
            }
        }

        /// <summary>
        /// First lists the result object ids for every value of ObjectTypeEnum. Then it asks for
        /// BAR results at the start and end of the first two probed parts, using each physical
        /// part's model id as the object id.
        /// </summary>
        private static void Results(List<Tekla.Structures.Model.Part> parts, List<string> lines)
        {
            foreach (AnalysisResult.ObjectTypeEnum type in Enum.GetValues(typeof(AnalysisResult.ObjectTypeEnum)))
            {
                lines.Add("  result object ids of " + type + ": " + Safe(() =>
                {
                    List<int> ids = AnalysisResult.GetResultObjectIds(type);
                    return ids == null ? "(null)" : ids.Count.ToString(CultureInfo.InvariantCulture) + (ids.Count > 0 ? " (first " + string.Join(", ", ids.Take(5)) + ")" : string.Empty);
                }));
            }

            foreach (var part in parts.Take(2))
            {
                foreach (var position in new[] { AnalysisResult.ResultPositionEnum.ResultPositionEnum_START, AnalysisResult.ResultPositionEnum.ResultPositionEnum_END })
                {
                    lines.Add("  part " + part.Identifier.ID.ToString(CultureInfo.InvariantCulture) + " at " + position + ": " + Safe(() =>
                    {
                        List<AnalysisResult> results = AnalysisResult.GetResults(AnalysisResult.ObjectTypeEnum.BAR, part.Identifier.ID, position);
                        // The count covers all the values returned, but at most fifteen are
                        // listed, each on its own indented line.
                        return results == null ? "(null)" : results.Count.ToString(CultureInfo.InvariantCulture) + " value(s)" + string.Concat(results.Take(15).Select(r =>
                            string.Format("\n      {0} {1} {2} = {3}", r.LoadCaseType, Q(r.LoadCaseName), r.ValueType, r.Value.ToString("0.###", CultureInfo.InvariantCulture))));
                    }));
                }
            }
        }

        /// <summary>
        /// Builds the full description of one end: condition, connectivity, supports, nonzero
        /// support springs, eccentricity, and what the reader classification gives for it. When
        /// AnalysisEndReader.Condition returns null, the last part shows as "nothing".
        /// </summary>
        private static string End(AnalysisPartEnd end)
        {
            if (end == null)
            {
                return "(null)";
            }

            AnalysisEndCondition condition = AnalysisEndReader.Condition(end);
            (string Dofs, string Release)? shows = condition == null ? ((string Dofs, string Release)?)null : StructureGraphBuilder.ClassifyAnalysisEnd(condition);
            return string.Format(CultureInfo.InvariantCulture, "{0}, connectivity {1}, support {2}", end.Condition, Connectivity(end.Connectivity), Safe(() =>
                {
                    AnalysisSupport.SupportEnum[] support = end.Support?.Support;
                    return support == null ? "(null)" : string.Join<AnalysisSupport.SupportEnum>(",", support);
                }))
                + Springs(end.Support?.Spring, "support springs")
                + ", eccentricity " + end.EccentricityMode + " " + V(end.Eccentricity)
                + " => reader: " + (shows.HasValue ? shows.Value.Dofs + " (" + shows.Value.Release + ")" : "nothing");
        }

        /// <summary>
        /// Compact form for pattern keys. Any condition other than SUPPORTED is shown by its
        /// connectivity and SUPPORTED by its supports, with the enum prefixes removed and "?" when
        /// the array is null.
        /// </summary>
        private static string Short(AnalysisPartEnd end)
        {
            if (end == null)
            {
                return "(null)";
            }

            if (end.Condition != AnalysisPartEnd.ConditionEnum.SUPPORTED)
            {
                AnalysisConnectivity.ConnectivityEnum[] dofs = end.Connectivity?.Connectivity;
                return "connected " + (dofs != null ? string.Join(",", dofs.Select(x => x.ToString().Replace("CONNECTIVITY_", string.Empty))) : "?");
            }

            AnalysisSupport.SupportEnum[] support = end.Support?.Support;
            return "supported " + (support != null ? string.Join(",", support.Select(x => x.ToString().Replace("SUPPORT_", string.Empty))) : "?");
        }

        /// <summary>
        /// Shows the connectivity DOFs in brackets without the "CONNECTIVITY_" prefix, followed by
        /// the springs when any of them is nonzero.
        /// </summary>
        private static string Connectivity(AnalysisConnectivity c)
        {
            AnalysisConnectivity.ConnectivityEnum[] dofs = c?.Connectivity;
            return dofs == null ? "(null)" : "[" + string.Join(",", dofs.Select(x => x.ToString().Replace("CONNECTIVITY_", string.Empty))) + "]"
                + Springs(c.Spring, "springs");
        }

        /// <summary>
        /// Prints only when at least one spring is nonzero. For example [0,0,5] gives " springs
        /// [0,0,5]", while all zeros, an empty array or null give nothing.
        /// </summary>
        private static string Springs(double[] springs, string what)
        {
            return springs != null && springs.Length > 0 && springs.Any(x => Math.Abs(x) > 0)
                ? " " + what + " [" + string.Join(",", springs.Select(x => x.ToString("0.###", CultureInfo.InvariantCulture))) + "]" : string.Empty;
        }

        /// <summary>
        /// Starts each section with a blank line and its title. Any exception from the body becomes
        /// one failure line, so the steps that follow still run.
        /// </summary>
        private static void Step(List<string> lines, string title, Action body)
        {
            lines.Add(string.Empty);
            lines.Add(title);
            try
            {
                body();
            }
            catch (Exception exception)
            {
                lines.Add("  failed: " + exception.GetType().Name + ": " + exception.Message);
            }
        }

        /// <summary>
        /// A null result becomes "(null)" and an exception becomes its type and message in
        /// parentheses, so a single field can fail without losing the line it belongs to.
        /// </summary>
        private static string Safe(System.Func<string> read)
        {
            try
            {
                return read() ?? "(null)";
            }
            catch (Exception exception)
            {
                return "(" + exception.GetType().Name + ": " + exception.Message + ")";
            }
        }

        /// <summary>
        /// A null enumerator shows as "(null)", and a GetSize call that throws shows as the
        /// exception text.
        /// </summary>
        private static string Size(AnalysisObjectEnumerator e)
        {
            return e == null ? "(null)" : Safe(() => e.GetSize().ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Quotes the name so that an empty string can be told apart from a missing one, which
        /// shows as "(null)".
        /// </summary>
        private static string Q(string s)
        {
            return s == null ? "(null)" : "'" + s + "'";
        }

        private static string Id(Tekla.Structures.Identifier id)
        {
            return id == null ? "(null)" : id.ID.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Points are rounded to whole units and vectors to three decimals, both with the invariant
        /// culture, so the report reads the same whatever the machine's locale.
        /// </summary>
        private static string P(Point p)
        {
            return p == null ? "(null)" : string.Format(CultureInfo.InvariantCulture, "({0:0}, {1:0}, {2:0})", p.X, p.Y, p.Z);
        }

        private static string V(Vector v)
        {
            return v == null ? "(null)" : string.Format(CultureInfo.InvariantCulture, "({0:0.###}, {1:0.###}, {2:0.###})", v.X, v.Y, v.Z);
        }
    }
}
