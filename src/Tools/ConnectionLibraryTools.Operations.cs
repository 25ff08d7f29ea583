/*
 * Saves connection entries to one scope of the library, and on apply looks an entry up and checks
 * it against the model before anything is built. Every step that reads the model or writes the
 * store runs inside a _modelService.Execute callback on the raw model, and the user-facing notes
 * are built up as strings along the way. The apply paths return a refused plan carrying a reason
 * rather than throwing. They run their checks in a fixed order, so the first failing check is the
 * one reported. Bulk apply searches for joints or reuses a kept search, sorts the joints into run
 * and skipped lists, trims them to the limit, and resolves per-joint overrides and frames.
 * SideProblem and OverridesFor are static and are shared by the single and bulk paths.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using T = Tekla.Structures.Model;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// The library of saved connection definitions: recall a tested connection by name instead of
    /// redesigning it. Every entry is a tool name and the Arguments object for that tool.
    /// </summary>
    public sealed partial class ConnectionLibraryTools
    {
        /// <summary>
        /// The save in Tekla's operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SaveConnectionResultDto ExecuteSave(
            ConnectionLibraryEntry entry,
            bool overwrite,
            bool useSelection,
            SavedFromComponentDto from,
            IReadOnlyList<string> portableNotes = null,
            SavedFromJointDto fromJoint = null,
            SaveTarget target = null)
        {
            // When the caller gives no target, the save goes to the project scope.
            target = target ?? new SaveTarget("project", null);
            // Selection reads, scope lookup and the store write all happen in this callback. The
            // SavePlan it returns carries the saved entry, the replace flag, the path, the byte
            // count, the write time and the profile note out to the reply below.
            SavePlan plan = this._modelService.Execute("obdedor_save_connection", raw =>
            {
                // Scopes are built from the open model and the settings; Get picks the library for
                // the requested scope.
                var scopes = ConnectionLibraryOperations.Scopes(raw, this._settings);
                var where = scopes.Get(target.Scope);
                var ruleForNotes = ConnectionLibrary.RuleFor(entry.Tool);
                // Any state note for the chosen scope starts the profile note, prefixed with a
                // space. When there is none, the note starts empty.
                var stateNote = scopes.Notes(new[] { where });
                string profileNote = stateNote == null ? String.Empty : " " + stateNote;
                var component = entry.Component;
                // The branches are exclusive and the first match wins: fromJoint, a detail
                // component, any other saved component, a single-member rule, then a plain
                // selection. Only the last two can fill profiles from the model selection; the
                // first three only describe what the entry already holds.
                if (fromJoint != null)
                {
                    // A saved joint has both profiles recorded; the work point rule is appended
                    // only when the joint captured one.
                    profileNote += " Profiles: " + entry.PrimaryProfile + " / " + entry.SecondaryProfile + "."
                        + (fromJoint.WorkPointRule == null ? String.Empty : " Work point: " + fromJoint.WorkPointRule + ".");
                }
                else if (from != null && component != null && component.Kind == "detail")
                {
                    // A detail is placed on one member only; no second profile is recorded.
                    profileNote = profileNote + " Member profile: " + (entry.PrimaryProfile
                        ?? "not recorded (apply does not check it)") + ".";
                }
                else if (from != null)
                {
                    // Either profile may be null here. For example, primary HEA200 with no
                    // secondary gives "Profiles: HEA200 / not recorded (apply does not check a
                    // profile that is not recorded)."
                    profileNote += " Profiles: " + (entry.PrimaryProfile ?? "not recorded")
                        + " / " + (entry.SecondaryProfile ?? "not recorded")
                        + (entry.PrimaryProfile == null || entry.SecondaryProfile == null
                            ? " (apply does not check a profile that is not recorded)."
                            : ".");
                }
                else if (ruleForNotes.SingleMember)
                {
                    // A single-member tool refuses a second profile by throwing. The exception
                    // leaves the Execute callback before ConnectionStore.Save runs, so nothing is
                    // written.
                    if (entry.SecondaryProfile != null)
                    {
                        throw new ArgumentException(
                            ruleForNotes.Tool + " takes one member (the column): give its profile as primaryProfile and leave secondaryProfile out.");
                    }

                    // The selection is read only when asked for and no primary profile was given,
                    // so an explicit primaryProfile always wins over the selection.
                    var picked = useSelection && entry.PrimaryProfile == null
                        ? ConnectionLibraryOperations.TryResolveSelection(raw, ruleForNotes.MaxSecondaries)
                        : null;
                    if (picked != null)
                    {
                        // The entry is changed in place, so the profile taken from the selection
                        // is the one written by Save below.
                        entry.PrimaryProfile = picked.Primary.Profile;
                        profileNote += " Column profile taken from the selection: " + entry.PrimaryProfile + ".";
                    }
                    else if (entry.PrimaryProfile == null)
                    {
                        // The entry is saved with a null primary profile, and the note warns that
                        // apply will not compare it.
                        profileNote += " No column profile recorded (none given, and the selection is not one vertical column), so apply will not check it.";
                    }
                }
                else if (useSelection)
                {
                    // The selection is read only when at least one of the two profiles is missing;
                    // when both were given it is not consulted.
                    var picked = entry.PrimaryProfile == null || entry.SecondaryProfile == null
                        ? ConnectionLibraryOperations.TryResolveSelection(raw, ruleForNotes.MaxSecondaries)
                        : null;
                    if (picked != null)
                    {
                        // The ?? operators keep any profile the caller gave and fill only the
                        // missing one. Only the first selected secondary supplies a profile.
                        entry.PrimaryProfile = entry.PrimaryProfile ?? picked.Primary.Profile;
                        entry.SecondaryProfile = entry.SecondaryProfile ?? picked.Secondaries[0].Profile;
                        profileNote += " Profiles taken from the selection: "
                            + entry.PrimaryProfile + " / " + entry.SecondaryProfile + ".";
                    }
                    else if (entry.PrimaryProfile == null || entry.SecondaryProfile == null)
                    {
                        // The picked selection is null here, so whichever profile is still missing
                        // stays null in the saved entry.
                        profileNote += " No profiles recorded (none given, and the selection is not one joint), so apply will not check them.";
                    }
                }

                // Save receives the overwrite flag and the target's base revision. From here on
                // the entry it returns is used, not the argument, so the note and the reply show
                // what was written.
                var result = ConnectionStore.Save(where, entry, overwrite, target.BaseRevision);
                // The ownership sentence is added only when the stored entry carries a revision.
                if (result.Entry.Revision != null)
                {
                    profileNote += " In the " + where.Scope + " library, " + ConnectionStore.Owned(result.Entry) + ".";
                }

                // The log line records that the write was read back, with its path, size and
                // whether an existing entry was replaced.
                this._logger.LogInformation(
                    "Connection library {Path}: saved '{Name}' ({Tool}), replaced={Replaced}, {Bytes} bytes, read back OK.",
                    result.Path, result.Entry.Name, result.Entry.Tool, result.Replaced, result.Bytes);
                return new SavePlan(result.Entry, result.Replaced, result.Path, profileNote, result.Bytes, result.WrittenUtc);
            });

            // This note is built outside the callback from the component DTO. Numbers use the
            // invariant culture, so their digits do not follow the server locale. For example,
            // Name X, Number 144, Kind null, Id 5 and no reference children give " It inserts 'X'
            // (number 144) with N attribute(s) read from connection 5."
            string savedFromNote = from == null
                ? String.Empty
                : " It inserts '" + from.Name + "' (number "
                    + from.Number.ToString(CultureInfo.InvariantCulture)
                    + ") with " + from.AttributeCount
                    + " attribute(s) read from "
                    + (from.Kind ?? "connection") + " "
                    + from.Id.ToString(CultureInfo.InvariantCulture)
                    + (from.ReferenceChildren == null
                        ? "."
                        : "; reference: " + from.ReferenceChildren + ", which every apply compares with.");
            // For a hand-made joint this note replaces the component note entirely.
            if (fromJoint != null)
            {
                // A null list of extra secondaries is treated as empty, so the Select below adds
                // nothing.
                var secondaries = fromJoint.OtherSecondaries ?? Array.Empty<AppliedMemberDto>();
                // Extra secondaries are labelled with SecondaryRef(i + 1), so the first extra one
                // gets index 1. At most six not-captured items are listed: with eight, the first
                // six print, followed by "; ...".
                savedFromNote = " It rebuilds the hand-made joint of the " + fromJoint.Secondary.Profile
                    + " (" + fromJoint.Secondary.Id + ")"
                    + String.Concat(secondaries.Select((o, i) =>
                        " and the " + o.Profile + " (" + o.Id.ToString(CultureInfo.InvariantCulture)
                        + ", " + JointPlans.SecondaryRef(i + 1) + ")"))
                    + " into the " + fromJoint.Primary.Profile + " " + "(" + fromJoint.Primary.Id + ") with "
                        + fromJoint.Steps.Count + " obdedor_run_plan step(s) ("
                        + String.Join(", ", fromJoint.Steps) + "), measured in the "
                        + "secondary's frame from its " + fromJoint.SecondaryEnd + " at the primary: "
                        + fromJoint.Captured + ", which every apply compares with."
                    + (fromJoint.NotCaptured.Count > 0
                        ? " NOT saved, add by hand after apply: "
                            + String.Join("; ", fromJoint.NotCaptured.Take(6))
                            + (fromJoint.NotCaptured.Count > 6 ? "; ..." : String.Empty) + "."
                        : String.Empty)
                    + (fromJoint.Notes.Count > 0
                        ? " " + String.Join(" ", fromJoint.Notes)
                        : String.Empty);
            }

            // The message is concatenated in this order: the read-back line, the saved-from note,
            // the profile note, the apply hint, a mirror hint for joints, a several-secondaries
            // hint, then the portable notes. The several-secondaries hint counts the extras plus
            // the main secondary, for example 2 extras give 3.
            return new SaveConnectionResultDto(
                plan.LibraryPath,
                ToDto(plan.Entry),
                plan.Replaced,
                plan.Bytes,
                plan.WrittenUtc,
                "Saved and read back from disk '" + plan.Entry.Name + "'." + savedFromNote + plan.ProfileNote + " " +
                ApplyHint(
                    plan.Entry.Name,
                    ConnectionLibrary.RuleFor(plan.Entry).SingleMember) +
                (fromJoint != null ? " side=mirror builds its mirror image (the joint on the opposite wall)." : String.Empty) +
                (fromJoint?.OtherSecondaries is { Count: > 0 } ext
                    ? " " + JointPlanSecondaries.ApplyHint(plan.Entry.Name, ext.Count + 1)
                    : String.Empty) +
                (portableNotes is { Count: > 0 } ? " " + String.Join(" ", portableNotes) : String.Empty),
                from,
                fromJoint);
        }

        /// <summary>
        /// The apply read, in Tekla's operation.
        /// </summary>
        /// <remarks>
        /// Resolves the joint in the transaction and checks the entry against it: member
        /// count, profiles, the side asked for, the attribute overrides resolved against
        /// the component's actual fields, and a detail's placement point.
        /// </remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ApplyPlan ExecutePlanApply(
            string name,
            string primary,
            IReadOnlyList<string> secondaries,
            bool ignoreProfiles,
            IReadOnlyList<AttributeOverrideDto> overrides,
            string side,
            bool allowExisting)
        {
            // Every refusal returns a RefusedPlan carrying the recorded path and scope rather than
            // throwing. ArgumentExceptions from joint resolution, frame capture and detail
            // placement are turned into refusals too, so the caller gets a single reason.
            return this._modelService.Execute("obdedor_apply_connection", raw =>
            {
                // Lookup searches the scopes for the name. When nothing matches, Entry is null and
                // Missing says why.
                var found = Lookup(ConnectionLibraryOperations.Scopes(raw, this._settings), name, this._settings);
                var recorded = found.Path;
                var where = found.Saved;
                var entry = found.Entry;
                if (entry == null)
                {
                    return RefusedPlan(found.Missing, recorded, where);
                }

                var rule = ConnectionLibrary.RuleFor(entry);
                // Problems with the entry itself are checked before any member is read from the
                // model.
                var problem = ConnectionLibrary.ApplyProblem(entry);
                if (problem != null)
                {
                    return RefusedPlan(problem, recorded, where);
                }

                // Only obdedor_insert_component entries accept attribute overrides. This check
                // also keeps overrides away from every run_plan path below.
                if (overrides.Count > 0 && rule.Tool != "obdedor_insert_component")
                {
                    return RefusedPlan(OverridesForBuilder(entry), recorded, where);
                }

                // The side is checked before the side-plate rule and before any joint is resolved.
                var sideProblem = SideProblem(entry, side);
                if (sideProblem != null)
                {
                    return RefusedPlan(sideProblem, recorded, where);
                }

                // The side-plate rule is checked with the at-primary-end run options, from the
                // entry's tool and saved arguments.
                var sideProblem2 = SidePlateAtPrimaryEnd.ApplyProblem(
                    entry.Name, entry.Tool, entry.Arguments, ApplyRunOptions.AtPrimaryEnd);
                if (sideProblem2 != null)
                {
                    return RefusedPlan(sideProblem2, recorded, where);
                }

                LibraryJoint joint;
                try
                {
                    // ResolveJoint receives the rule's secondary cap; a bad member reference comes
                    // back as an ArgumentException and is refused here.
                    joint = ConnectionLibraryOperations.ResolveJoint(raw, primary, secondaries, rule.MaxSecondaries);
                }
                catch (ArgumentException ex)
                {
                    return RefusedPlan(ex.Message, recorded, where);
                }

                // More secondaries than the tool connects are refused.
                if (joint.Secondaries.Count > rule.MaxSecondaries)
                {
                    return RefusedPlan(
                        entry.Tool + " connects the main member to at most " + rule.MaxSecondaries
                        + " member(s); " + joint.Secondaries.Count + " given.",
                        recorded,
                        where);
                }

                var component = entry.Component;
                // A component is placed on an exact member count. For example, MaxSecondaries 2
                // needs 3 members; a primary with one secondary is refused with "3 member(s) ... 2
                // given".
                if (component != null && component.Kind == "component"
                    && joint.Secondaries.Count != rule.MaxSecondaries)
                {
                    return RefusedPlan(
                        "'" + entry.Name + "' is a component placed on " + (rule.MaxSecondaries + 1)
                        + " member(s) in order (primary, then the rest); " + (joint.Secondaries.Count + 1) + " given.",
                        recorded,
                        where);
                }

                // A plan entry saved with other secondaries needs exactly that many given.
                var jointPlanSeveral = rule.Tool == "obdedor_run_plan"
                    && entry.Plan?.OtherSecondaries is { Count: > 0 };
                // A plan entry saved with extra secondaries needs exactly the rule's count;
                // CountRefusal words the mismatch.
                if (jointPlanSeveral && joint.Secondaries.Count != rule.MaxSecondaries)
                {
                    return RefusedPlan(JointPlanSecondaries.CountRefusal(
                        entry.Name, entry.SecondaryProfile, entry.Plan, joint.Secondaries.Count),
                        recorded,
                        where);
                }

                // The same flag skips both this profile check and the geometry check further down.
                // For a several-secondaries plan an empty secondary list is passed, so only the
                // primary's profile is compared here.
                if (!ignoreProfiles)
                {
                    var refusals = ProfileProblems(
                        entry,
                        joint.Primary.Profile,
                        joint.Primary.Id,
                        jointPlanSeveral
                            ? Array.Empty<(string, int)>()
                            : joint.Secondaries.Select(static s => (s.Profile, s.Id)));
                    if (refusals.Count > 0)
                    {
                        // Profiles that were not recorded are shown as "any"; a single-member rule
                        // shows only the primary.
                        var recordedFor = rule.SingleMember
                            ? (entry.PrimaryProfile ?? "any")
                            : (entry.PrimaryProfile ?? "any") + " / " + (entry.SecondaryProfile ?? "any");
                        return RefusedPlan(
                            "'" + entry.Name + "' was saved for " + recordedFor + ", but "
                            + String.Join("; ", refusals) + ". Its bolt rows and plate sizes were worked out for those "
                            + "profiles: check the selection, pick another entry, or pass ignoreProfiles=true only if "
                            + "the user confirms the same numbers apply.",
                            recorded,
                            where);
                    }
                }

                // Resolve the attribute overrides against this component's actual
                // fields before anything is applied: an unknown name or a bad value
                // refuses the connection up front.
                JointOverrides resolvedOverrides = null;
                // Overrides are resolved against the fields the saved component exposes. No
                // joint-level list is passed here, and a non-null noFields becomes the refusal.
                if (overrides.Count > 0)
                {
                    var exposed = ExposedOf(raw, entry);
                    resolvedOverrides = OverridesFor(entry, exposed.Fields, exposed.Source, overrides, null, out var noFields);
                    if (noFields != null)
                    {
                        return RefusedPlan(noFields, recorded, where);
                    }
                }

                // Several secondaries go to PlanSeveral, which builds its own plan. The
                // single-secondary plan path below reads only Secondaries[0].
                if (jointPlanSeveral)
                {
                    return PlanSeveral(raw, entry, rule, joint, recorded, where, side, ignoreProfiles, allowExisting);
                }

                if (rule.Tool == "obdedor_run_plan")
                {
                    // Read once, here, so a failure says why before the apply.
                    JointPlanTarget target;
                    try
                    {
                        // The joint's frame is captured from the primary and the first secondary
                        // with a fresh link set. Capture errors are refused before anything is
                        // built.
                        target = JointPlanCapture.Target(
                            raw, joint.Primary.Guid, joint.Secondaries[0].Guid, null, JointPlanCapture.NewLinks());
                    }
                    catch (ArgumentException ex)
                    {
                        return RefusedPlan(ex.Message, recorded, where);
                    }

                    // The saved plan's geometry is compared with this joint's frame for the
                    // requested side. With ignoreProfiles no comparison is made.
                    var shape = ignoreProfiles
                        ? new List<string>()
                        : JointPlans.GeometryProblems(entry.Plan, target.Frame, side);
                    if (shape.Count > 0)
                    {
                        // The side=mirror suggestion is offered only when side=same was asked for.
                        return RefusedPlan(
                            "'" + entry.Name + "' does not fit this joint: " + String.Join("; ", shape)
                            + ". Pick the joint it was saved for" + (side == "same" ? ", try side=mirror" : String.Empty)
                            + ", or pass ignoreProfiles=true only if the user confirms the same layout applies.",
                            recorded,
                            where);
                    }

                    // A joint found to be joined already, or one whose welds and bolts could not
                    // be read (Unchecked), is refused unless allowExisting is set.
                    if ((target.JoinedBy != null || target.Unchecked) && !allowExisting)
                    {
                        return RefusedPlan(
                            "The " + joint.Secondaries[0].Profile + " (" + joint.Secondaries[0].Id + ") and the "
                            + joint.Primary.Profile + " (" + joint.Primary.Id + ") are "
                            + (target.JoinedBy != null ? "already joined (" + target.JoinedBy + ")" : "maybe already joined (their welds and bolts could not be read in time)")
                            + ", so '" + entry.Name + "' could build a second joint on them. "
                            + "Delete the old one first, or pass allowExisting=true.",
                            recorded,
                            where);
                    }

                    // A plan apply carries its captured target but no overrides or detail point,
                    // since overrides were refused earlier for any non-component tool.
                    return new ApplyPlan(entry, rule, joint, recorded, null, where, null, null, target);
                }

                // A detail is placed relative to the member it names.
                PointDto detail = null;
                // Only a detail with a recorded placement needs its reference point found on the
                // primary member.
                if (component != null && component.Kind == "detail" && component.Detail != null)
                {
                    var placement = component.Detail;
                    try
                    {
                        detail = CustomComponentOperations.DetailReferencePoint(raw, joint.Primary.Guid, placement);
                    }
                    catch (ArgumentException ex)
                    {
                        return RefusedPlan(
                            "'" + entry.Name + "' is a detail placed " + placement.Describe()
                            + " of its member, and that place could not be found on "
                            + joint.Primary.Profile + " (" + joint.Primary.Id + "): " + ex.Message,
                            recorded,
                            where);
                    }
                }

                // A component or builder apply carries the resolved overrides, or null when none
                // were given, and the detail point when one was found.
                return new ApplyPlan(entry, rule, joint, recorded, null, where, resolvedOverrides, detail, null);
            });
        }

        /// <summary>
        /// Why the side asked for cannot be applied to the entry, or null when it can.
        /// </summary>
        /// <remarks>
        /// side=same works for every entry; any other side is for obdedor_run_plan entries only.
        /// </remarks>
        internal static string SideProblem(ConnectionLibraryEntry entry, string side)
        {
            // This check runs first, so a side other than same on a builder entry gets this
            // message even when it is side=both.
            if (side != "same" && entry.Tool != "obdedor_run_plan")
            {
                return "side=" + side + " is for hand-made joints saved with obdedor_save_connection fromJoint; '"
                    + entry.Name + "' is built by " + entry.Tool + ".";
            }

            // side=both is refused for a plan saved with extra secondaries, because the mirror
            // image of such a joint has its own members.
            if (side == "both")
            {
                if (entry.Plan?.OtherSecondaries is { Count: > 0 })
                {
                    return "'" + entry.Name + "': side=both builds the saved joint and its mirror image on the same two members; "
                        + "a joint saved with several secondaries is built with side=same or side=mirror "
                        + "(its mirror image has its own members).";
                }
            }

            // side=both is also refused when the saved arguments hold a defaults key. For example,
            // side=mirror on a plan entry without extra secondaries passes every check and returns
            // null.
            if (side == "both" && entry.Arguments.ContainsKey("defaults"))
            {
                return "side=both does not work with '" + entry.Name
                    + "''s saved defaults (they would apply to both copies unmirrored): "
                    + "move them into the steps with obdedor_edit_connection.";
            }

            return null;
        }

        /// <summary>
        /// Refusal for a builder entry that was given attribute overrides.
        /// </summary>
        private static string OverridesForBuilder(ConnectionLibraryEntry entry)
        {
            // The refusal names the entry's tool and points to obdedor_edit_connection.
            return "'" + entry.Name + "' is built by " + entry.Tool
                + ": attributes override a saved COMPONENT's parameters (obdedor_insert_component entries). "
                + "Change a builder entry's numbers with obdedor_edit_connection.";
        }

        /// <summary>
        /// Every attribute a saved component exposes to an apply-time override, and
        /// where that list came from.
        /// </summary>
        private static (IReadOnlyList<ExposedParameter> Fields, string Source) ExposedOf(
            T.Model model, ConnectionLibraryEntry entry)
        {
            // The component name falls back to an empty string when it is absent or not a JSON
            // string.
            var name = entry.Arguments.TryGetValue("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? String.Empty
                : String.Empty;
            // The number falls back to 0 when it is absent, not a number, or outside the int
            // range.
            var number = entry.Arguments.TryGetValue("number", out var num) && num.ValueKind == JsonValueKind.Number &&
                         num.TryGetInt32(out var numberValue)
                ? numberValue
                : 0;
            // ExposedParameters also reports, through source, where the field list was read from;
            // both are passed on to override resolution.
            var fields = CustomComponentOperations.ExposedParameters(model, name, number, out var source);
            return (fields, source);
        }

        /// <summary>
        /// The attribute overrides an entry is applied with, merged with the defaults it
        /// was saved with.
        /// </summary>
        /// <remarks>
        /// The merged count is held to the attribute cap.
        /// </remarks>
        internal static JointOverrides OverridesFor(
            ConnectionLibraryEntry entry,
            IReadOnlyList<ExposedParameter> fields,
            string source,
            IReadOnlyList<AttributeOverrideDto> overrides,
            IReadOnlyList<AttributeOverrideDto> jointOverrides,
            out string problem)
        {
            // Callers treat a null return with a null problem as "no overrides"; that happens when
            // both lists are empty or the joint-level list is null.
            problem = null;
            if (overrides.Count == 0 && (jointOverrides == null || jointOverrides.Count <= 0))
            {
                return null;
            }

            // The saved component name is used in messages, falling back to the entry's name.
            var name = entry.Arguments.TryGetValue("name", out var n) && n.ValueKind == JsonValueKind.String
                ? n.GetString() ?? entry.Name
                : entry.Name;
            // The defaults come from the saved arguments, and both resolutions below receive them.
            var defaults = LibraryAttributeOverrides.FromArguments(entry.Arguments);
            // Apply-level and joint-level overrides are resolved separately against the same
            // fields and defaults.
            var (resolved, notFound, refusal) = LibraryAttributeOverrides.Resolve(overrides, fields, defaults, name, source);
            var (joint, jointNotFound, jointRefusal) = LibraryAttributeOverrides.Resolve(
                jointOverrides ?? Array.Empty<AttributeOverrideDto>(), fields, defaults, name, source);
            // The apply-level refusal is reported before the joint-level one; on any refusal no
            // overrides are returned.
            problem = refusal ?? jointRefusal;
            if (problem != null)
            {
                return null;
            }

            // The resolved lists are merged first, then layered over the defaults. The cap is
            // checked on this full set, not on the overrides alone; for example, a merge yielding
            // 1001 attributes is refused.
            var merged = LibraryAttributeOverrides.Merge(resolved, joint);
            var toApply = LibraryAttributeOverrides.Merge(defaults, merged);
            if (toApply.Count > 1000)
            {
                problem = "With the overrides '" + entry.Name + "' would set " + toApply.Count
                    + " attributes; obdedor_insert_component takes at most " + 1000 + ".";
                return null;
            }

            // The result holds only the merged overrides, the JSON of the full set to apply, and
            // the names not found, with duplicates removed.
            return new JointOverrides(
                merged,
                LibraryAttributeOverrides.ToJson(toApply),
                notFound.Distinct().Concat(jointNotFound).Distinct().ToList());
        }

        /// <summary>
        /// The apply read, in Tekla's operation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private BulkPlan ExecutePlanBulk(
            string name,
            bool allJoints,
            List<string> members,
            List<(string, string)> pairs,
            bool ignoreProfiles,
            bool includeAlreadyConnected,
            double tolerance,
            bool dryRun,
            IReadOnlyList<AttributeOverrideDto> overrides,
            IReadOnlyList<List<AttributeOverrideDto>> pairOverrides,
            string side,
            int? limit,
            ApplyTimeBox box,
            string ambiguousMain,
            bool allowExisting)
        {
            // Lookup works as in the single apply. Refusals here come back as a BulkPlan built by
            // Bulk, with nothing to run.
            return this._modelService.Execute("obdedor_apply_connection", raw =>
            {
                var found = Lookup(ConnectionLibraryOperations.Scopes(raw, this._settings), name, this._settings);
                var recorded = found.Path;
                var where = found.Saved;
                var entry = found.Entry;
                if (entry == null)
                {
                    return Bulk(null, recorded, null, found.Missing, where);
                }

                // The entry, side and side-plate checks are chained with ??, so the first non-null
                // reason is the one reported.
                var problem = ConnectionLibrary.ApplyProblem(entry)
                              ?? SideProblem(entry, side)
                              ?? SidePlateAtPrimaryEnd.ApplyProblem(
                                  entry.Name, entry.Tool, entry.Arguments, ApplyRunOptions.AtPrimaryEnd);
                if (problem != null)
                {
                    return Bulk(null, recorded, null, problem, where);
                }

                var rule = ConnectionLibrary.RuleFor(entry);
                // A one-member entry (a detail such as a base plate) goes on each member, not on joints.
                if (rule.SingleMember)
                {
                    // A single-member entry runs only in allJoints mode, over members; an explicit
                    // joints list is refused.
                    return allJoints
                        ? PlanMembers(raw, entry, rule, recorded, where, members, ignoreProfiles, includeAlreadyConnected, overrides, limit)
                        : Bulk(entry, recorded, rule, MembersModeRefusal(entry.Name, entry.Component?.Kind ?? "detail", "joints=[{primary, secondary}] names joints"), where);
                }

                string mode = allJoints ? "allJoints" : "joints";
                // The run counts as coming from the selection only when allJoints is set and no
                // member list was given.
                bool fromSelection = allJoints && members == null;
                // SearchOrReuse may reuse a search kept from an earlier call; a null pairOverrides
                // list is replaced by an empty one.
                JointSearch search = SearchOrReuse(raw, entry, allJoints, members, pairs, ignoreProfiles, includeAlreadyConnected,
                    tolerance, side, overrides, pairOverrides ?? new List<List<AttributeOverrideDto>>(), box, dryRun, ambiguousMain);
                if (search.Refusal != null)
                {
                    return Bulk(entry, recorded, rule, search.Refusal, where);
                }
                // With no Found result, the call was a measuring pass. The plan carries the
                // search's miss and measuring state and nothing to run.
                if (search.Found == null)
                {
                    // A measuring pass kept for the next call: nothing to run yet.
                    return new BulkPlan(entry, rule, recorded, null, where, mode, fromSelection, 0, Array.Empty<FoundJointDto>(),
                        Array.Empty<BulkSkippedJointDto>(), Array.Empty<AmbiguousJointDto>(), Array.Empty<IgnoredObjectDto>(),
                        SearchMiss: search.Miss, Measuring: search.Measuring);
                }

                // A component entry skips the joints its own component already joins; a builder
                // finds its own plates there when it runs (alreadyConnected rows).
                string componentName = rule.Tool == "obdedor_insert_component" && entry.Arguments.TryGetValue("name", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString()?.Trim() : null;
                int? componentNumber = componentName != null && entry.Arguments.TryGetValue("number", out var num) && num.TryGetInt32(out var number) ? number : null;
                var toRun = new List<FoundJointDto>();
                var skipped = search.Found.NotAJoint.ToList();
                // A joint whose profiles do not match is skipped unless OtherProfilesAnswer
                // returns "yes". A joint already joined by a component of the same name is skipped
                // unless includeAlreadyConnected is set; the name is compared trimmed and
                // case-insensitively, and the number too when one is known. All other joints run.
                foreach (var joint in search.Found.Joints)
                {
                    var problems = ignoreProfiles ? new List<string>() : ProfileProblems(entry, joint.Primary.Profile, joint.Primary.Id, [(joint.Secondary.Profile, joint.Secondary.Id)]);
                    if (problems.Count > 0 && OtherProfilesAnswer(entry.Name, joint.Primary.Profile, joint.Secondary.Profile) != "yes")
                    {
                        skipped.Add(new BulkSkippedJointDto(Applied(joint.Primary), Applied(joint.Secondary), joint.End, "profile", string.Join("; ", problems) + "."));
                    }
                    else if (!includeAlreadyConnected && componentName != null
                        && joint.ExistingComponents?.FirstOrDefault(c => string.Equals(c.Name?.Trim(), componentName, StringComparison.OrdinalIgnoreCase)
                            && (componentNumber == null || c.Number == componentNumber)) is { } on)
                    {
                        skipped.Add(new BulkSkippedJointDto(Applied(joint.Primary), Applied(joint.Secondary), joint.End, ConnectedStatus,
                            "Already connected: " + ComponentInventory.Words(on.Type, on.Name, on.Number, on.Id) + " joins it."));
                    }
                    else
                    {
                        toRun.Add(joint);
                    }
                }

                // With 12 joints to run and a limit of 5, left is 7 and the first 5 are kept. A
                // null limit, or one that is not exceeded, leaves 0.
                int left = limit is int most && toRun.Count > most ? toRun.Count - most : 0;
                toRun = toRun.Take(toRun.Count - left).ToList();
                List<JointOverrides> jointOverrides = null;
                // Overrides are resolved only when some override was given. The list is built
                // joint by joint, so index i belongs to toRun[i].
                if (overrides.Count > 0 || (pairOverrides?.Any(o => o is { Count: > 0 }) ?? false))
                {
                    var exposed = ExposedOf(raw, entry);
                    jointOverrides = new List<JointOverrides>();
                    foreach (var joint in toRun)
                    {
                        // When pairs were named, a pair's own overrides replace the shared list;
                        // when OwnOverrides returns null, the shared overrides apply.
                        var own = pairs == null ? null : OwnOverrides(joint, pairs, pairOverrides);
                        var resolved = OverridesFor(entry, exposed.Fields, exposed.Source, own ?? overrides, null, out var overrideProblem);
                        if (overrideProblem != null)
                        {
                            // One bad override refuses the whole run, not just that joint.
                            return Bulk(entry, recorded, rule, overrideProblem, where);
                        }
                        jointOverrides.Add(resolved);
                    }
                }

                // A hand-made joint's plan is placed by each joint's own frame, read here once.
                List<JointPlanTarget> planTargets = null;
                // For plan entries each joint's frame is read once, in toRun order, with one link
                // set shared across all joints.
                if (rule.Tool == "obdedor_run_plan")
                {
                    var links = JointPlanCapture.NewLinks();
                    planTargets = new List<JointPlanTarget>();
                    foreach (var joint in toRun)
                    {
                        try
                        {
                            planTargets.Add(JointPlanCapture.Target(raw, joint.Primary.Guid, joint.Secondary.Guid, null, links));
                        }
                        catch (ArgumentException ex)
                        {
                            // A single unreadable joint refuses the whole run, and the message
                            // names that joint.
                            return Bulk(entry, recorded, rule, "The joint " + JointName(joint) + " could not be read: " + ex.Message, where);
                        }
                    }
                }

                // The plan carries the run list, the skipped joints, the ambiguous and ignored
                // objects, the per-joint overrides and frames, the count left over by the limit,
                // and the search's kept, reused and miss state.
                return new BulkPlan(entry, rule, recorded, null, where, mode, fromSelection, search.Found.JointsFound, toRun, skipped,
                    search.Found.Ambiguous, search.Found.Ignored, jointOverrides, null, planTargets, left, false, search.Kept,
                    search.Reused, search.Miss, null, 0, null, search.Found.NotSplices, 0, search.Found.NotGussets, search.Found.InPlaneTaken);
            });
        }

        /// <summary>A bulk plan that refuses the whole run with <paramref name="why"/>: nothing to run, skip or report.</summary>
        private static BulkPlan Bulk(ConnectionLibraryEntry entry, string path, LibraryToolRule rule, string why, IReadOnlyList<string> saved)
        {
            // The refused plan reports mode "members", zero joints found and empty lists, with the
            // reason passed as why.
            return new BulkPlan(entry, rule, path, why, saved, "members", false, 0, Array.Empty<FoundJointDto>(), Array.Empty<BulkSkippedJointDto>(), Array.Empty<AmbiguousJointDto>(), Array.Empty<IgnoredObjectDto>());
        }
    }
}
