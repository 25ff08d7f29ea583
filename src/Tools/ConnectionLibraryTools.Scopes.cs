/*
 * Holds the state that lambdas in ConnectionLibraryTools' planning and applying code close over.
 * Each scope class carries fields that one call fills in before its methods are handed out as
 * predicates, selectors or refusal builders. BulkPlanScope and SelectedPlanScope turn a reason
 * into an empty BulkPlan, and ApplyPlanScope does the same for an ApplyPlan. FirstJointScope,
 * ConnectedScope, MemberNameScope and JointKeyScope answer per-joint or per-row questions against
 * sets, lists or a plan filled in beforehand. ApplyConnectionScope checks the call's arguments,
 * runs bulk planning inside two decision scopes and looks up the registered tool that will run the
 * plan.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using Tekla.Structures;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TMO = Tekla.Structures.Model.Operations.Operation;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>The time box of one planning call, shared with the scopes its lambdas use.</summary>
        private sealed class PlanScope
        {
            public ApplyTimeBox box;
        }

        /// <summary>
        /// State of one bulk planning call; its methods read fields the caller sets first, so each
        /// must be filled before the method that uses it runs.
        /// </summary>
        private sealed class BulkPlanScope
        {
            public string path;

            public IReadOnlyList<string> saved;

            public string mode;

            public bool fromSelection;

            public List<JointPlanTarget> planTargets;

            /// <summary>
            /// Once true, ReportPlanning goes quiet for the rest of the call.
            /// </summary>
            public bool planningStopped;

            public int candidates;

            /// <summary>
            /// Upper end of the progress range that ReportPlanning maps joints into, starting from
            /// planning.box.ProgressBase.
            /// </summary>
            public double planningEnd;

            /// <summary>
            /// Marks that ReadMemberSet has run, so the selection is read at most once per scope.
            /// </summary>
            public bool memberSetRead;

            public HashSet<string> memberSet;

            public JointLinks links;

            public string componentName;

            public int? componentNumber;

            /// <summary>
            /// Keyed by (primary id, secondary id) in that order, so (1, 2) and (2, 1) are
            /// different pairs.
            /// </summary>
            public Dictionary<(int, int), string> taken;

            public PlanScope planning;

            public Func<PlanExtra, bool> extraFilter;

            public Func<JointComponentRefDto, bool> componentMatch;

            public Func<FoundJointDto, bool> takenFilter;

            public Func<FoundJointDto, bool> untakenFilter;

            internal BulkPlan Refuse(string why, int found = 0)
            {
                // Every list is empty, every count zero and LeftByTime false; only the reason,
                // path, saved list, mode, selection flag and found count carry over.
                return new BulkPlan(null, null, path, why, saved, mode, fromSelection, found, Array.Empty<FoundJointDto>(), Array.Empty<BulkSkippedJointDto>(), Array.Empty<AmbiguousJointDto>(), Array.Empty<IgnoredObjectDto>(), null, null, null, 0, LeftByTime: false, null, false, null, null, 0, null, 0, 0, 0, 0);
            }

            internal void ReportPlanning(int at)
            {
                // Reports only while there are planning targets and planning has not been stopped.
                if (planTargets != null && !planningStopped)
                {
                    // Throttles progress: for 12 candidates, of the joints 1 to 12 only 5, 10 and
                    // 12 report.
                    if (at % 5 == 0 || (at == candidates))
                    {
                        // The position is capped at 0.99 of the candidates and the total is
                        // floored at 1. For 12 candidates at joint 12 it maps 11.88 of 12, and
                        // with 0 candidates it never divides by zero.
                        ToolProgress.Report(ToolProgress.MapInto(planning.box.ProgressBase, planningEnd, Math.Min(0.99 * candidates, at), Math.Max(1, candidates)), 100, string.Format(CultureInfo.InvariantCulture, "planning: joint {0} of {1} (profile, what already joins it, geometry)", at, candidates));
                    }
                }
            }

            internal HashSet<string> ReadMemberSet()
            {
                if (!memberSetRead)
                {
                    // Set before the read, so if ReadSelection throws, later calls return the
                    // still-null set instead of reading again.
                    memberSetRead = true;
                    // Each selected object adds both its numeric ID and its GUID as strings,
                    // compared ignoring case, so a member given in either form is found.
                    memberSet = new HashSet<string>(JointFinderOperations.ReadSelection().SelectMany((ModelObject o) => new string[2]
                    {
                o.Identifier.ID.ToString(CultureInfo.InvariantCulture),
                o.Identifier.GUID.ToString()
                    }), StringComparer.OrdinalIgnoreCase);
                }

                return memberSet;
            }

            internal bool HasLinks(PlanExtra a)
            {
                return (links != null);
            }

            internal JointComponentRefDto MatchingComponent(IReadOnlyList<JointComponentRefDto> on)
            {
                if (on == null)
                {
                    return null;
                }

                // A null list gives null. componentMatch defaults to IsComponent and is stored, so
                // later calls reuse the same predicate.
                return on.FirstOrDefault(componentMatch ?? (componentMatch = IsComponent));
            }

            internal bool IsComponent(JointComponentRefDto c)
            {
                // The candidate's name is trimmed and compared with componentName ignoring case;
                // the number is checked only when componentNumber is set. With no number, " Base "
                // matches "base".
                if (string.Equals(c.Name?.Trim(), componentName, StringComparison.OrdinalIgnoreCase))
                {
                    if (componentNumber.HasValue)
                    {
                        return c.Number == (componentNumber ?? 0);
                    }

                    return true;
                }

                return false;
            }

            internal bool IsTakenSkip(BulkSkippedJointDto s)
            {
                AppliedMemberDto secondary = s.Secondary;
                // A skipped joint with no secondary never counts as taken.
                return secondary != null && taken.ContainsKey((s.Primary.Id, secondary.Id));
            }

            internal bool IsTaken(FoundJointDto f)
            {
                return taken.ContainsKey((f.Primary.Id, f.Secondary.Id));
            }

            internal bool IsNotTaken(FoundJointDto f)
            {
                return !taken.ContainsKey((f.Primary.Id, f.Secondary.Id));
            }
        }

        /// <summary>
        /// State for planning on explicitly selected members; its refusals always carry the mode
        /// "members".
        /// </summary>
        private sealed class SelectedPlanScope
        {
            public string path;

            public IReadOnlyList<string> saved;

            public bool fromSelection;

            public ConnectionLibraryEntry entry;

            internal BulkPlan Refuse(string why, int found = 0)
            {
                return new BulkPlan(null, null, path, why, saved, "members", fromSelection, found, Array.Empty<FoundJointDto>(), Array.Empty<BulkSkippedJointDto>(), Array.Empty<AmbiguousJointDto>(), Array.Empty<IgnoredObjectDto>(), null, null, null, 0, LeftByTime: false, null, false, null, null, 0, null, 0, 0, 0, 0);
            }

            internal string ProfileProblem(string profile, int id)
            {
                // Passes no extra (profile, id) pairs. A null or empty list means the profile
                // fits, and the method returns null.
                List<string> list = ProfileProblems(entry, profile, id, Array.Empty<(string, int)>());
                if (list != null && list.Count > 0)
                {
                    // With two problems a and b, the text reads "'E' is for P: a; b." where E is
                    // the entry name and P its primary profile.
                    return "'" + entry.Name + "' is for " + entry.PrimaryProfile + ": " + string.Join("; ", list) + ".";
                }

                return null;
            }
        }

        private sealed class ApplyPlanScope
        {
            public string path;

            public IReadOnlyList<string> saved;

            public bool ignoreProfiles;

            public ConnectionLibraryEntry entry;

            public LibraryJoint joint;

            internal ApplyPlan Refuse(string why)
            {
                // The refusal carries only the path, the reason and the saved list; every other
                // part of the plan is null.
                return new ApplyPlan(null, null, null, path, why, saved, null, null, null);
            }

            internal bool FitsSecondaryProfile(LibraryMember s)
            {
                if (!ignoreProfiles)
                {
                    // An entry without a secondary profile accepts any secondary; otherwise
                    // ConnectionLibrary.SameProfile decides. Setting ignoreProfiles skips both
                    // checks.
                    return (entry.SecondaryProfile == null || ConnectionLibrary.SameProfile(entry.SecondaryProfile, s.Profile));
                }

                return true;
            }

            internal LibraryMember SecondaryOf(PlanExtra o)
            {
                // First throws when no secondary has the id, so o.NumericId must name one of
                // joint.Secondaries.
                return joint.Secondaries.First((LibraryMember s) => s.Id == o.NumericId);
            }
        }

        /// <summary>
        /// Answers which secondaries on one joint's primary are still free, given pairs already
        /// taken and pairs already planned first in this run.
        /// </summary>
        private sealed class FirstJointScope
        {
            public IDictionary<(int, int), string> taken;

            public FoundJointDto joint;

            public ICollection<(int, int)> firstsPlanned;

            public Func<FoundJointDto, bool> otherSecondaryFilter;

            internal bool IsFree(int secondary)
            {
                // A pair counts as free only when it is neither taken nor already planned first;
                // both sets are keyed with this joint's primary id.
                if (!taken.ContainsKey((joint.Primary.Id, secondary)))
                {
                    return !firstsPlanned.Contains((joint.Primary.Id, secondary));
                }

                return false;
            }

            internal bool IsOtherFreeSecondary(FoundJointDto f)
            {
                // Looks only at other joints on the same primary, with a different secondary, that
                // are still free.
                if (f.Primary.Id == joint.Primary.Id && f.Secondary.Id != joint.Secondary.Id)
                {
                    return IsFree(f.Secondary.Id);
                }

                return false;
            }

            /// <summary>
            /// Matches keys whose first item is this joint's primary id.
            /// </summary>
            internal bool OnPrimary((int, int) k)
            {
                return k.Item1 == joint.Primary.Id;
            }

            internal bool OnPrimaryKey((int, int) k)
            {
                return k.Item1 == joint.Primary.Id;
            }
        }

        /// <summary>
        /// State of one apply-connection call. The caller sets the arguments, then PlanInScopes
        /// runs the checks and the bulk plan; after that, plan and entry feed ApplyTargets and
        /// JointNameOf.
        /// </summary>
        private sealed class ApplyConnectionScope
        {
            public DecisionScope profileScope;

            public DecisionScope mainScope;

            public ConnectionLibraryTools tools;

            public string name;

            public string side;

            public string primary;

            public IReadOnlyList<string> secondaries;

            public string mainProblem;

            public string forcedMain;

            public bool allJoints;

            public IReadOnlyList<JointPairDto> joints;

            public IReadOnlyList<string> guids;

            public double tolerance;

            public int? limit;

            public bool includeAlreadyConnected;

            public int rowsListed;

            public bool dryRun;

            public bool confirm;

            public IReadOnlyList<AttributeOverrideDto> attributes;

            public ApplyTimeBox box;

            public bool ignoreProfiles;

            public bool allowExisting;

            public string applyTargets;

            public BulkPlan plan;

            public ConnectionLibraryEntry entry;

            internal (BulkPlan, McpServerTool) PlanInScopes()
            {
                // Both scopes are reset, then made current with main outside and profile inside
                // for the run; leaving the using blocks undoes them in reverse order.
                profileScope.Reset();
                mainScope.Reset();
                using (DecisionScope.Use(mainScope))
                {
                    using (DecisionScope.Use(profileScope))
                    {
                        return RunPlan();
                    }
                }
            }

            internal (BulkPlan, McpServerTool) RunPlan()
            {
                return OutputToolRunner.Run(tools._logger, "obdedor_apply_connection", Plan);
            }

            internal (BulkPlan, McpServerTool) Plan()
            {
                // The name is normalised into a local, while side is normalised in place so later
                // readers of the field see the normalised value.
                string text = ConnectionLibrary.NormalizeName(name);
                side = JointPlans.NormalizeSide(side);
                // The argument checks run in order and each throws before any model work: primary
                // or secondaries given, a main-member problem, forcedMain without allJoints,
                // allJoints with joints, and guids without allJoints.
                if (primary != null || secondaries != null)
                {
                    throw new ArgumentException("allJoints and joints replace primary and secondaries: give one or the other.");
                }

                if (mainProblem != null)
                {
                    throw new ArgumentException(mainProblem);
                }

                if (forcedMain != null && !allJoints)
                {
                    throw new ArgumentException("ambiguousMain decides the pairs allJoints=true finds; joints=[{primary, secondary}] names the main member of each pair itself.");
                }

                if (allJoints && joints != null)
                {
                    throw new ArgumentException("Give allJoints=true (find the joints among guids or the selection) or joints (explicit pairs), not both.");
                }

                if (!allJoints && guids != null)
                {
                    throw new ArgumentException("guids is the member set for allJoints=true; with joints, each pair names its own members.");
                }

                ModelEditValidation.RequireFinite(tolerance, "tolerance");
                // The tolerance must be finite and between 0 and 500 mm inclusive: 500 passes,
                // 500.1 is refused.
                if (tolerance < 0.0 || tolerance > 500.0)
                {
                    throw new ArgumentException(string.Format("tolerance must be between 0 and {0} mm.", 500.0));
                }

                CheckLimit(limit, includeAlreadyConnected);
                CheckRows(rowsListed);
                // Either an explicit confirm or being able to ask the user satisfies the
                // confirmation requirement.
                ConnectionLibraryTools.RequireConfirm(dryRun, confirm || tools._questions.CanAsk);
                // Guids, or the selection, are read only for allJoints and are capped at
                // MaxMembers; pairs are built only when joints are given.
                List<string> allGuids = (allJoints ? ModelEditValidation.NormalizeGuidsOrSelection(guids, JointFinderOperations.MaxMembers) : null);
                List<(string, string)> pairs = ((joints == null) ? null : ConnectionLibraryTools.NormalizePairs(joints));
                List<AttributeOverrideDto> superimposed = LibraryAttributeOverrides.CheckShape(attributes, "attributes");
                // Each pair's attributes are checked under an indexed label, e.g.
                // "joints[2].attributes" for the third pair. The result is a list parallel to
                // joints.
                List<List<AttributeOverrideDto>> perPair = (joints == null) ? null : joints.Select((JointPairDto j, int i) => LibraryAttributeOverrides.CheckShape(j?.Attributes, $"joints[{i}].attributes")).ToList();
                // The time box starts only after all argument checks, just before planning.
                box.MarkStarted();
                BulkPlan bulkPlan = tools.ExecutePlanBulk(text, allJoints, allGuids, pairs, ignoreProfiles, includeAlreadyConnected, tolerance, dryRun, superimposed, perPair, side, limit, box, forcedMain, allowExisting);
                McpServerTool runner = null;
                // A runner is looked up only for a plan that was not refused; a refused plan comes
                // back with a null runner.
                if (bulkPlan.Refusal == null && !tools._registry.TryGetTool(bulkPlan.Rule.Tool, out runner, out _, out _))
                {
                    throw new InvalidOperationException(bulkPlan.Rule.Tool + " is not registered on this server.");
                }

                return (bulkPlan, runner);
            }

            internal string ApplyTargets()
            {
                // Computed once from the plan and cached in applyTargets for later calls.
                string text = applyTargets;
                if (text == null)
                {
                    IEnumerable<string> enumerable;
                    // The current selection's ids count only when the plan came from the
                    // selection; otherwise the target list is empty.
                    if (!plan.FromSelection)
                    {
                        IEnumerable<string> empty = Array.Empty<string>();
                        enumerable = empty;
                    }
                    else
                    {
                        enumerable = tools.SelectionIds();
                    }

                    // The joint count is formatted with the invariant culture, so the text does
                    // not vary with locale.
                    text = (applyTargets = ConfirmTargets.Of(enumerable, ApplyConfirmKind, entry.Name, plan.Mode, plan.JointsFound.ToString(CultureInfo.InvariantCulture)));
                }

                return text;
            }

            internal string JointNameOf(BulkJointResultDto r)
            {
                // r.Index is a position in plan.ToRun.
                return ConnectionLibraryTools.JointName(plan.ToRun[r.Index]);
            }
        }

        /// <summary>
        /// Both predicates decide by row index alone, keeping the rows whose index is not in
        /// connectedIndexes.
        /// </summary>
        private sealed class ConnectedScope
        {
            public HashSet<int> connectedIndexes;

            internal bool IsUnconnectedName(string a, int i)
            {
                return !connectedIndexes.Contains(i);
            }

            internal bool IsUnconnectedJoint(FoundJointDto a, int i)
            {
                return !connectedIndexes.Contains(i);
            }
        }

        private sealed class MemberNameScope
        {
            public List<string> memberNames;

            internal string MemberNameOf(BulkJointResultDto r)
            {
                // memberNames must be parallel to the plan's rows, since r.Index indexes it
                // directly.
                return memberNames[r.Index];
            }
        }

        private sealed class JointKeyScope
        {
            public BulkPlan plan;

            internal string JointKeyOf(BulkJointResultDto row)
            {
                // An index outside ToRun gives an empty key instead of throwing.
                if (row.Index < 0 || row.Index >= plan.ToRun.Count)
                {
                    return string.Empty;
                }

                // The key combines the planned joint's primary id, secondary id and end.
                return ApplySearchCache.JointKey(plan.ToRun[row.Index].Primary.Id, plan.ToRun[row.Index].Secondary.Id, plan.ToRun[row.Index].End);
            }
        }
    }
}
