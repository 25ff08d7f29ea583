/*
 * Works out how a saved library joint with several secondary members maps onto the members of a
 * real joint, and refuses with a readable message when the mapping is missing, ambiguous or would
 * build on members that are already joined. PlanSeveral tries each given secondary whose profile
 * matches the saved first secondary, measures the rest against the saved layout, and accepts only
 * a single fit. FitSeveral does the same fitting for found joints, gathering the other secondaries
 * from neighbouring joints on the same primary and, with allJoints, from members near the
 * predicted ends. The remaining helpers check request arguments, merge per-joint overrides and
 * read loose JSON values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionLibraryTools
    {
        private static readonly JsonSerializerOptions ResultJson = ToolJson.CamelCase();

        /// <summary>
        /// Keys a shortened result keeps.
        /// </summary>
        private static readonly string[] ReducedResultKeys =
            new[] { "success", "summary", "message", "results", "warnings", "problems", "rolledBack", "created" };

        private static readonly JsonSerializerOptions BoltOptionsJson = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Property names turned into their camel-case JSON names, so "ComponentId" becomes
        /// "componentId" and "ComponentGuid" becomes "componentGuid".
        /// </summary>
        internal static readonly string InsertedIdField = JsonNamingPolicy.CamelCase.ConvertName(nameof(InsertComponentItemResultDto.ComponentId));
        internal static readonly string InsertedGuidField = JsonNamingPolicy.CamelCase.ConvertName(nameof(InsertComponentItemResultDto.ComponentGuid));

        private static readonly JsonSerializerOptions PlanStepJson = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// AsyncLocal gives each asynchronous call flow its own value, so concurrent tool calls do
        /// not see each other's run.
        /// </summary>
        private static readonly AsyncLocal<PictureRun> CurrentPictureRun = new AsyncLocal<PictureRun>();

        /// <summary>
        /// Gathers a joint's secondaries from the single field, the list, or both. It returns them
        /// normalised and in the order given: the single secondary first, then the listed ones.
        /// </summary>
        internal static List<string> JointSecondaries(JointRefDto fromJoint)
        {
            var given = new List<string>();
            // The single field is checked when set and also when no list is given, so a request
            // with neither is rejected here.
            if (fromJoint.Secondary != null || fromJoint.Secondaries == null)
            {
                given.Add(ModelEditValidation.RequireIdentifier(fromJoint.Secondary, "fromJoint.secondary"));
            }

            IReadOnlyList<string> listed = fromJoint.Secondaries;
            if (listed != null)
            {
                // An empty list is rejected instead of being read as "no secondaries".
                if (listed.Count == 0)
                {
                    throw new ArgumentException("fromJoint.secondaries is empty: list the members framing in (or give secondary for one).");
                }
                given.AddRange(listed.Select((x, i) =>
                    ModelEditValidation.RequireIdentifier(x, "fromJoint.secondaries[" + i.ToString(CultureInfo.InvariantCulture) + "]")));
            }

            // The limit of 6 is checked before normalising, so the count in the message is what
            // the caller sent.
            if (given.Count > 6)
            {
                throw new ArgumentException(string.Format("fromJoint: {0} secondaries given; a saved joint has at most {1}.", given.Count, 6));
            }

            List<string> guids = ModelEditValidation.NormalizeGuids(given, 6);
            // Duplicates are checked twice: once on the raw trimmed text (case-insensitive) and
            // once after normalising, so "A" and " a" or two spellings of one GUID are both
            // caught.
            if (given.Select(g => g.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != given.Count
                || guids.Distinct(StringComparer.OrdinalIgnoreCase).Count() != guids.Count)
            {
                throw new ArgumentException("fromJoint: a secondary is listed twice.");
            }
            return guids.ToList();
        }

        /// <summary>
        /// Returns a refused plan (Refusal set, Entry null) or a plan whose joint lists the chosen
        /// first secondary followed by the others in the order the fit assigned them.
        /// </summary>
        private static ApplyPlan PlanSeveral(Model model, ConnectionLibraryEntry entry, LibraryToolRule rule, LibraryJoint joint, string path, IReadOnlyList<string> saved, string side, bool ignoreProfiles, bool allowExisting)
        {
            ApplyPlan Refuse(string why) => new ApplyPlan(null, null, null, path, why, saved);

            LibraryPlanInfo plan = entry.Plan;
            // Only secondaries that can stand for the saved first secondary are tried. With
            // ignoreProfiles every secondary is a candidate.
            List<LibraryMember> candidates = joint.Secondaries.Where(s => IsSavedSecondary(entry, ignoreProfiles, s)).ToList();
            if (candidates.Count == 0)
            {
                return Refuse("'" + entry.Name + "' is measured from its " + entry.SecondaryProfile + " secondary, and none of the given secondaries is one ("
                    + string.Join(", ", joint.Secondaries.Select(Named))
                    + "). Check the members, or pass ignoreProfiles=true only if the user confirms the same layout applies.");
            }

            // One links object is shared by every Target and LinksOf call below, so weld and bolt
            // lookups made for one candidate also serve the others.
            JointLinks links = JointPlanCapture.NewLinks();
            var fits = new List<(LibraryMember First, JointPlanTarget Target, IReadOnlyList<PlanExtra> Others)>();
            var problems = new List<string>();
            foreach (LibraryMember first in candidates)
            {
                JointPlanTarget target;
                List<PlanExtra> others;
                try
                {
                    target = JointPlanCapture.Target(model, joint.Primary.Guid, first.Guid, null, links);
                    others = JointPlanCapture.MeasureOthers(model, joint.Secondaries.Where(s => s.Id != first.Id).Select(s => s.Guid).ToList(), false);
                }
                catch (ArgumentException ex)
                {
                    // Any measuring failure refuses the whole plan, even if other candidates were
                    // not yet tried.
                    return Refuse(ex.Message);
                }

                ExtrasFit fit = JointPlanSecondaries.Fit(plan, target.Frame, side, others, ignoreProfiles);
                if (fit.Fits)
                {
                    fits.Add((first, target, fit.Assigned));
                }
                else
                {
                    // With one candidate the fit problem is reported as is. With several, each
                    // problem is prefixed by the candidate it was tried with.
                    problems.Add(candidates.Count == 1 ? fit.Problem : "with the " + Named(first) + " as the first secondary: " + fit.Problem);
                }
            }

            if (fits.Count == 0)
            {
                return Refuse("'" + entry.Name + "' does not fit this joint: " + string.Join("; ", problems)
                    + ". Pick the joint it was saved for" + (side == "same" ? ", try side=mirror" : string.Empty)
                    + ", or check the members (the geometry decides which member is which saved secondary, also with ignoreProfiles).");
            }
            // Two fits mean the member roles are unclear, so nothing is chosen. For example, two
            // equal beams framing in symmetrically can each act as the first secondary.
            if (fits.Count > 1)
            {
                return Refuse("'" + entry.Name + "' fits this joint in more than one way (with the " + Named(fits[0].First) + " or the " + Named(fits[1].First)
                    + " as its first secondary), so which member is which is not clear. Nothing was done: check the members of this joint.");
            }

            var (chosen, chosenTarget, extras) = fits[0];
            string joinedBy = chosenTarget.JoinedBy;
            bool uncheckedLinks = chosenTarget.Unchecked;
            // If the first secondary is not already joined, each other secondary is checked in
            // turn until one is found joined. A member whose links could not be read in time marks
            // the plan as unchecked.
            foreach (PlanExtra extra in extras)
            {
                if (joinedBy != null)
                {
                    break;
                }
                var (foundLinks, readInTime) = JointPlanCapture.LinksOf(model, joint.Primary.Guid, extra.Id, links);
                joinedBy = foundLinks == null
                    ? null
                    : "the " + extra.Profile + " (" + extra.NumericId.ToString(CultureInfo.InvariantCulture) + "): " + foundLinks;
                uncheckedLinks |= !readInTime;
            }

            var members = new List<LibraryMember> { chosen };
            members.AddRange(extras.Select(x => AsMember(joint, x)));

            // A found joint or unreadable links refuse the plan unless allowExisting is set.
            if ((joinedBy != null || uncheckedLinks) && !allowExisting)
            {
                return Refuse("The members of this joint (" + string.Join(", ", members.Select(Named)) + " into the " + Named(joint.Primary) + ") are "
                    + (joinedBy != null
                        ? "already joined (" + joinedBy + ")"
                        : "maybe already joined (their welds and bolts could not be read in time)")
                    + ", so '" + entry.Name + "' could build a second joint on them. Delete the old one first, or pass allowExisting=true.");
            }

            return new ApplyPlan(entry, rule, new LibraryJoint(joint.Primary, members, joint.FromSelection), path, null, saved, null, null,
                chosenTarget with { JoinedBy = joinedBy, Unchecked = joinedBy == null && uncheckedLinks, Others = extras });
        }

        /// <summary>
        /// Returns the assigned other secondaries on success. Otherwise it returns null with a
        /// message and whether the failure was an ambiguous fit.
        /// </summary>
        private static (IReadOnlyList<PlanExtra> Others, string Problem, bool Ambiguous) FitSeveral(Model model, ConnectionLibraryEntry entry, FoundJointDto joint, JointPlanTarget target, IReadOnlyList<FoundJointDto> found, IDictionary<(int, int), string> taken, ICollection<(int, int)> firstsPlanned, string side, bool ignoreProfiles, bool allJoints, ICollection<string> callMembers)
        {
            LibraryPlanInfo plan = entry.Plan;
            var guids = new List<string>();
            // seen starts with this joint's own primary and secondary, so neither can be counted
            // as an other secondary, and each further member is added once.
            var seen = new HashSet<int> { joint.Primary.Id, joint.Secondary.Id };
            foreach (FoundJointDto other in found.Where(f => IsNeighbourJoint(joint, taken, firstsPlanned, f)))
            {
                if (seen.Add(other.Secondary.Id))
                {
                    guids.Add(other.Secondary.Guid);
                }
            }

            // With allJoints, members near where the saved layout puts the other secondaries are
            // also taken. Members already taken or planned as a first secondary on this primary
            // are left out.
            if (allJoints)
            {
                var excluded = new HashSet<int>(seen
                    .Concat(taken.Keys.Where(k => IsTakenOnPrimary(joint, k)).Select(k => k.Item2))
                    .Concat(firstsPlanned.Where(k => IsPlannedOnPrimary(joint, k)).Select(k => k.Item2)));
                List<Vec3> ends = JointPlanSecondaries.PredictedEnds(plan, target.Frame, side);
                // PredictedEnds yields no points when there is nothing to predict, and the model
                // search is then skipped. The 200 is the search distance passed to MembersNear.
                foreach (var (guid, id) in ends.Count == 0 ? new List<(string, int)>() : JointPlanCapture.MembersNear(model, ends, 200d, excluded))
                {
                    // When the call names its members, only those matched by GUID or by numeric id
                    // as text are added.
                    if (callMembers == null || callMembers.Contains(guid) || callMembers.Contains(id.ToString(CultureInfo.InvariantCulture)))
                    {
                        if (seen.Add(id))
                        {
                            guids.Add(guid);
                        }
                    }
                }
            }

            List<PlanExtra> others = guids.Count == 0 ? new List<PlanExtra>() : JointPlanCapture.MeasureOthers(model, guids, true);
            ExtrasFit fit = JointPlanSecondaries.Fit(plan, target.Frame, side, others, ignoreProfiles);
            // The hint is added only when the fit failed without ambiguity and fewer others were
            // found than the plan saved. For example, with 2 saved others but 1 found and
            // allJoints off, the hint suggests listing each member or using allJoints.
            string hint = allJoints || fit.Fits || fit.Ambiguous || others.Count >= (plan.OtherSecondaries?.Count ?? 0)
                ? string.Empty
                : " With joints, list every member of the joint as its own {primary, secondary} (the same primary), or use allJoints=true.";
            if (!fit.Fits)
            {
                return (null, "'" + entry.Name + "' does not fit: " + fit.Problem + "." + hint, fit.Ambiguous);
            }
            return (fit.Assigned, null, false);
        }

        /// <summary>
        /// Builds one list: exactly firstCount entries from first, padded with null or cut off,
        /// then every entry of rest. For example, first=[a] with firstCount=3 and rest=[b] gives
        /// [a, null, null, b]. It returns null only when both lists are null.
        /// </summary>
        internal static List<JointOverrides> MergeOverrides(IReadOnlyList<JointOverrides> first, int firstCount, IReadOnlyList<JointOverrides> rest)
        {
            if (first == null && rest == null)
            {
                return null;
            }
            return Enumerable.Range(0, firstCount)
                .Select(i => first == null || i >= first.Count ? null : first[i])
                .Concat(rest ?? Array.Empty<JointOverrides>())
                .ToList();
        }

        /// <summary>
        /// Reads an argument as text. A string is returned as is, and an array is joined with "+",
        /// so ["x","y"] gives "x+y". A missing key or any other kind gives null.
        /// </summary>
        private static string ArgumentText(IReadOnlyDictionary<string, JsonElement> arguments, string key)
        {
            if (!arguments.TryGetValue(key, out JsonElement value))
            {
                return null;
            }
            if (value.ValueKind == JsonValueKind.String)
            {
                return value.GetString();
            }
            if (value.ValueKind != JsonValueKind.Array)
            {
                return null;
            }
            return string.Join("+", value.EnumerateArray().Select(e => e.ToString()));
        }

        /// <summary>
        /// Accepts a JSON integer or a string holding one, so 42 and "42" both give 42. Anything
        /// else, including objects and arrays, gives null.
        /// </summary>
        internal static int? IntOf(JsonNode node)
        {
            if (node is JsonValue value
                && (value.TryGetValue(out int number)
                    || value.TryGetValue(out string text) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)))
            {
                return number;
            }
            return null;
        }

        /// <summary>
        /// Blank strings count as missing and give null.
        /// </summary>
        internal static string TextOf(JsonNode node)
        {
            if (node is JsonValue value && value.TryGetValue(out string text) && !string.IsNullOrWhiteSpace(text))
            {
                return text;
            }
            return null;
        }

        /// <summary>Whether a given secondary can be the saved first secondary: its profile is the saved one, or profiles are ignored (or none was saved).</summary>
        private static bool IsSavedSecondary(ConnectionLibraryEntry entry, bool ignoreProfiles, LibraryMember secondary) =>
            ignoreProfiles || entry.SecondaryProfile == null || ConnectionLibrary.SameProfile(entry.SecondaryProfile, secondary.Profile);

        /// <summary>An assigned other secondary as a member of the joint: the given member it was measured from, else one made of its id and profile.</summary>
        private static LibraryMember AsMember(LibraryJoint joint, PlanExtra extra) =>
            joint.Secondaries.FirstOrDefault(s => s.Id == extra.NumericId) ?? new LibraryMember(extra.Id, extra.NumericId, extra.Profile);

        /// <summary>Another found joint on the same primary whose secondary is neither taken by a joint there nor planned as a first secondary there.</summary>
        private static bool IsNeighbourJoint(FoundJointDto joint, IDictionary<(int, int), string> taken, ICollection<(int, int)> firstsPlanned, FoundJointDto other) =>
            other.Primary.Id == joint.Primary.Id && other.Secondary.Id != joint.Secondary.Id
            && !taken.ContainsKey((other.Primary.Id, other.Secondary.Id)) && !firstsPlanned.Contains((other.Primary.Id, other.Secondary.Id));

        /// <summary>Whether a taken (primary, member) pair is on this joint's primary.</summary>
        private static bool IsTakenOnPrimary(FoundJointDto joint, (int, int) key) => key.Item1 == joint.Primary.Id;

        /// <summary>Whether a planned first (primary, secondary) pair is on this joint's primary.</summary>
        private static bool IsPlannedOnPrimary(FoundJointDto joint, (int, int) key) => key.Item1 == joint.Primary.Id;

        /// <summary>
        /// Same shape as the refusal made inside PlanSeveral: only the path, the reason and the
        /// saved list are set.
        /// </summary>
        private static ApplyPlan RefusedPlan(string why, string path, IReadOnlyList<string> saved)
        {
            return new ApplyPlan(null, null, null, path, why, saved, null, null, null);
        }

        /// <summary>
        /// Builds a comparison key from each override as name=value:type, joined by ";". For
        /// example, one override a=1 of type int gives "a=1:int". A null list and an empty list
        /// both give an empty key.
        /// </summary>
        internal static string OverridesKey(IEnumerable<AttributeOverrideDto> list)
        {
            if (list == null)
            {
                return string.Empty;
            }
            return string.Join(";", list.Select(a => a.Name + "=" + a.Value + ":" + a.Type));
        }

        #region Models

        /// <summary>
        /// A plan is refused when Refusal is non-null. Entry, Rule and Joint are then null. Being a
        /// record lets PlanSeveral copy PlanTarget with changed fields through "with".
        /// </summary>
        private sealed record ApplyPlan(
            ConnectionLibraryEntry Entry,
            LibraryToolRule Rule,
            LibraryJoint Joint,
            string LibraryPath,
            string Refusal,
            IReadOnlyList<string> Saved,
            JointOverrides Overrides = null,
            PointDto ReferencePoint = null,
            JointPlanTarget PlanTarget = null);

        #endregion
    }
}
