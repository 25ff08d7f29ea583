using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using Tekla.Structures.Analysis;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The connection conditions of each member's two ends in a linear analysis model.
    /// Reads the active model or a named one. Every API call, including the model
    /// binding itself, sits in one time-bounded operation. When the budget runs out,
    /// the reader stops and adds a note instead of stalling the call.
    /// Opt in with learn.analysisReleases: a model name, or active|true (the active model).
    /// </summary>
    internal static class AnalysisEndReader
    {
        public const string Active = "active";
        public const string Variable = "TEKLA_MCP_ANALYSIS_RELEASES";
        public const double BudgetSeconds = 20;

        /// <summary>True when an analysis-releases setting asks for this reader. The
        /// off, false, 0 and no values leave it out, and so does an empty setting.</summary>
        public static bool IsOn(string setting)
        {
            if (string.IsNullOrWhiteSpace(setting)) return false;
            var v = setting.Trim().ToLowerInvariant();
            // Any other non-empty value turns the reader on, and a model name is one of those.
            return !(v == "off" || v == "false" || v == "0" || v == "no");
        }

        /// <summary>
        /// The analysis model's part end conditions, bounded. Binding the model, opening
        /// it and reading its parts all run under one stopwatch that is checked between parts.
        /// Parts without conditions are counted as not in the model. Returns null with a note
        /// when there is no model, a call throws, or nothing is read. The method is not
        /// inlined, so API differences throw into the Exception catch. The bar start
        /// condition is taken as the part's start point.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AnalysisEnds Read(string setting, IReadOnlyCollection<int> partIds, List<string> notes)
        {
            try
            {
                var name = ModelName(setting.Trim());
                if (name == null)
                {
                    notes.Add("Analysis end conditions not read: the model has no active analysis model (learn.analysisReleases=active); the details judge every joint.");
                    return null;
                }
                var result = new AnalysisEnds { ModelName = name };
                var watch = System.Diagnostics.Stopwatch.StartNew();
                int read = 0, missed = 0;
                foreach (var id in partIds)
                {
                    // The check runs only between parts, so one slow part can carry the read past
                    // the budget. The reading of the first part always starts.
                    if (watch.Elapsed.TotalSeconds > BudgetSeconds)
                    {
                        // The count covers only parts that were read, so parts found missing are
                        // not in it.
                        notes.Add("Analysis end conditions of '" + name + "': the " + BudgetSeconds.ToString("0", CultureInfo.InvariantCulture) + " s budget ran out after " + read.ToString(CultureInfo.InvariantCulture) + " of " + partIds.Count.ToString(CultureInfo.InvariantCulture) + " member parts; the details judge the rest.");
                        break;
                    }
                    var part = new AnalysisPart { PartID = new Tekla.Structures.Identifier(id), AnalysisModelName = name };
                    part.Select();
                    var attributes = part.AnalysisPartBarAttributes;
                    // A part is missed only when both ends lack a condition. If one end is null,
                    // the part is still kept, with a null condition for that end.
                    if (attributes == null || (attributes.BarStartCondition == null
                        && attributes.BarEndCondition == null))
                    {
                        missed++;
                        continue;
                    }
                    result.Parts[id] = new AnalysisMemberEnds
                    {
                        Start = Condition(attributes.BarStartCondition),
                        End = Condition(attributes.BarEndCondition),
                    };
                    read++;
                }
                notes.Add("Analysis end conditions read from '" + name + "' for " + read.ToString(CultureInfo.InvariantCulture) + " member part(s)" + (missed > 0 ? " (" + missed.ToString(CultureInfo.InvariantCulture) + " not in it)" : string.Empty) + " (learn.analysisReleases; the bar start is taken as the part's start point).");
                // A note is written even when nothing was read, but the caller gets null rather
                // than an empty result.
                return result.Parts.Count == 0 ? null : result;
            }
            catch (Exception ex)
            {
                // Any failure drops the parts already read, including a null setting failing at
                // Trim, and the whole read falls back to the details.
                notes.Add("Analysis end conditions not read (" + ex.GetType().Name + ": " + ex.Message + "); the details judge every joint.");
                return null;
            }
        }

        // The model the reader reads: the active one, or a named one bound for the read.
        private static string ModelName(string setting)
        {
            // "true" means the same as active, and both are compared without regard to case.
            if (string.Equals(setting, Active, StringComparison.OrdinalIgnoreCase) || string.Equals(setting, "true", StringComparison.OrdinalIgnoreCase))
            {
                var active = new AnalysisModelHandler().GetActiveModel();
                // A blank active model name counts as no model.
                return string.IsNullOrWhiteSpace(active?.AnalysisModelName) ? null : active.AnalysisModelName;
            }
            // A named model is used only when selecting it succeeds. Otherwise the reader reports
            // that there is no active analysis model.
            return new AnalysisModel { AnalysisModelName = setting }.Select(false) ? setting : null;
        }

        // A part end's connection condition: the fixity directions and the spring values.
        internal static AnalysisEndCondition Condition(AnalysisPartEnd end)
        {
            if (end == null) return null;
            // Support ends map anything that is not FREE or FIXED to "spring", while connectivity
            // ends map anything that is not FIXED, FREE or SPRING to "partial".
            if (end.Condition == AnalysisPartEnd.ConditionEnum.SUPPORT)
            {
                var support = end.Support;
                return new AnalysisEndCondition
                {
                    Supported = true,
                    Dof = support?.Support?.Select(x => x == AnalysisSupport.SupportEnum.FREE ? "free" : x == AnalysisSupport.SupportEnum.FIXED ? "fixed" : "spring").ToArray() ?? new string[] { },
                    Springs = support?.Spring,
                };
            }
            var c = end.Connectivity;
            return new AnalysisEndCondition
            {
                Dof = c?.Connectivity?.Select(x => x == AnalysisConnectivity.ConnectivityEnum.FIXED ? "fixed" : x == AnalysisConnectivity.ConnectivityEnum.FREE ? "free" : x == AnalysisConnectivity.ConnectivityEnum.SPRING ? "spring" : "partial").ToArray() ?? new string[] { },
                Springs = c?.Spring,
            };
        }
    }
}
