/*
 * Turns joint facts (member roles, profiles, the approach kind, which end meets) into English
 * sentences about how two members meet, and decides which role each member of a joint takes. Role
 * choice goes through RoleWithSource, which prefers a role from the structure read, then from a
 * truss, then from the joint, then from plain direction. JointRolesWithSources applies that to
 * both members and adds the purlin-on-top-chord rule. RoleOfDirection supplies the direction
 * fallback, and JointRuleRoles is a separate name-and-profile heuristic for rafters and purlins.
 * All members are static and keep no shared state.
 */
using System;

namespace TeklaMcpServer.Structure {
    public static class StructureWording {
        /// <summary>
        /// These five tags are the provenance values that RoleWithSource and JointRolesWithSources
        /// return and that RoleSourceWords turns into words; of the code here, only RoleSourceWords
        /// reads RoleFromNeighbours.
        /// </summary>
        public const string RoleFromStructure = "structure";
        public const string RoleFromTruss = "truss";
        public const string RoleFromDirection = "direction";
        public const string RoleFromJoint = "joint";
        public const string RoleFromNeighbours = "neighbours";

        // ---- sentences from facts ----------------------------------------
        // One function per sentence family over primitive, testable facts:
        // roles and profiles as strings, the EndWords facts already passed in,
        // the identifiers and modelled file that feed them. No Tekla types,
        // no catalogs, no units: callers resolve those.

        public static string JointName(string type, StructureNode secondary, StructureNode primary, string at) {
            // The primary is dereferenced without a check, so it must not be null; a null
            // secondary picks the single-member wording below.
            string pm = Member(primary.Role, primary.Profile);
            string sm = secondary == null ? string.Empty : Member(secondary.Role, secondary.Profile);
            string core;
            if (secondary == null) {
                // With no secondary, an unlisted type still reads as the type followed by "on" and
                // the primary member.
                core = type switch {
                    "column base" => "base of " + pm,
                    "column top" => "top of " + pm,
                    "free beam end" or "free brace end" => "free end of " + pm,
                    "cantilever end" => "cantilever end of " + pm,
                    "on concrete" => pm + " bearing on concrete",
                    _ => type + " on " + pm,
                };
            } else {
                // Most arms put the secondary first, but "column top under beam", "corner" and the
                // splice and twin-column arms lead with the primary. An unlisted type ending " or
                // corner" reads end to end; any other unlisted type reads as the secondary going
                // into the primary.
                core = type switch {
                    "beam to column flange" => sm + " into the flange of " + pm,
                    "beam to column web" or "beam to beam web" =>
                        sm + " into the web of " + pm,
                    "beam to column (skewed)" => sm + " into " + pm + " at an angle",
                    "beam on beam" => sm + " on top of " + pm,
                    "resting on" => sm + " resting on " + pm,
                    "crossing" => sm + " crossing " + pm,
                    "column on beam" => sm + " standing on " + pm,
                    "column top under beam" => pm + " on top of " + sm,
                    "brace end" => sm + " end at " + pm,
                    "brace splice" or "beam splice" or "column splice" =>
                        type + " between " + pm + " and " + sm,
                    "corner" => "corner of " + pm + " and " + sm,
                    "twin columns on one base" =>
                        pm + " and " + sm + " side by side on one base",
                    _ => type.EndsWith(" or corner", StringComparison.Ordinal)
                        ? pm + " end to end with " + sm
                        : sm + " into " + pm,
                };
            }
            // The location is added only when it is non-blank, so an empty or whitespace-only at
            // leaves the sentence bare.
            return string.IsNullOrWhiteSpace(at) ? core : core + " at " + at;
        }

        /// <summary>
        /// The connection sentence for a joint: what the two members are and,
        /// from the classified approach, how they meet.
        /// </summary>
        public static string ApproachName(string approach, string secondaryRole, string secondaryProfile,
                                          string primaryRole, string primaryProfile, bool primaryIsI,
                                          double angleDegrees, string at) =>
            ApproachName(approach, secondaryRole, secondaryProfile, primaryRole, primaryProfile,
                primaryIsI, angleDegrees, at, false);

        /// <summary>
        /// The shorter overload calls this one with secondaryEndIsUpper false, so a column in that
        /// form always reads as standing on the primary.
        /// </summary>
        public static string ApproachName(string approach, string secondaryRole, string secondaryProfile,
                                          string primaryRole, string primaryProfile, bool primaryIsI,
                                          double angleDegrees, string at, bool secondaryEndIsUpper) {
            string sm = Member(secondaryRole, secondaryProfile);
            string pm = Member(primaryRole, primaryProfile);
            // A column meeting a non-column's face or web bears on it or stands on it.
            bool columnFacesWide = secondaryRole == "column" && primaryRole != "column" &&
                (approach == "flange-face" || approach == "web-side");
            // Arm order matters: the two column guards come first, so a column meeting a
            // non-column's flange-face or web-side reads as standing or bearing, never as "into
            // the flange". A skewed angle is printed in whole degrees with the invariant culture
            // (37.6 gives "38 degrees"); an unknown approach falls back to "at".
            string core = approach switch {
                _ when columnFacesWide && secondaryEndIsUpper => pm + " bearing on top of " + sm,
                _ when columnFacesWide => sm + " standing on " + pm,
                "web-side" when primaryIsI => sm + " into the web of " + pm,
                "web-side" => sm + " into the side of " + pm,
                "flange-face" when primaryRole == "column" => sm + " into the flange of " + pm,
                "flange-face" => sm + " onto the flange of " + pm,
                "axial" or "end-to-end" => sm + " end to end with " + pm,
                "resting-on" => sm + " resting on " + pm,
                "skewed" => sm + " into " + pm + " at " +
                    angleDegrees.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " degrees",
                _ => sm + " at " + pm,
            };
            return string.IsNullOrWhiteSpace(at) ? core : core + " at " + at;
        }

        /// <summary>
        /// A member bearing on another, or against its side face, as its own
        /// sentence instead of being merged into "crossing".
        /// </summary>
        public static string RestingName(string secondaryRole, string secondaryProfile,
                                         string primaryRole, string primaryProfile,
                                         bool sideFace, string at) {
            // sideFace only switches the word between "against" and "on"; the location rule
            // matches JointName's.
            string core = Member(secondaryRole, secondaryProfile) + " resting " +
                (sideFace ? "against" : "on") + " " + Member(primaryRole, primaryProfile);
            return string.IsNullOrWhiteSpace(at) ? core : core + " at " + at;
        }

        public static string EndPhrase(string role, string end, bool endIsUpper) {
            // A column's end is named by height (top or bottom), whatever its modelled start or
            // end is; other roles use the modelled end.
            if (role == "column") return endIsUpper ? "top" : "bottom";
            return EndPhrase(end);
        }

        /// <summary>
        /// The comparison ignores case: "start" gives "start end" and "end" gives "far end"; any
        /// other word is kept and followed by " end".
        /// </summary>
        public static string EndPhrase(string end) => string.Equals(end, "start", StringComparison.OrdinalIgnoreCase)
            ? "start end" : string.Equals(end, "end", StringComparison.OrdinalIgnoreCase) ? "far end" : end + " end";

        public static string PrimarySentence(string primaryProfile, string primaryRole,
                                              string secondaryProfile, string secondaryRole,
                                              string end, bool secondaryEndIsUpper, string approach) {
            // Both profiles are trimmed directly, so neither may be null.
            string ps = primaryProfile.Trim();
            string ss = secondaryProfile.Trim();
            // This is the same column-on-a-face test ApproachName uses, so this sentence and the
            // connection sentence tell the same story.
            bool wide = secondaryRole == "column" && primaryRole != "column" &&
                (approach == "flange-face" || approach == "web-side");
            return wide
                ? (secondaryEndIsUpper
                    ? $"The {ss} carries the {ps} on its top: the {ps} bears on the column (it is listed as primary only because the column's end meets its face)."
                    : $"The {ps} is the primary member; the {ss} stands on it at its bottom.")
                : $"The {ps} is the primary member and the {ss} frames into it at its {EndPhrase(secondaryRole, end, secondaryEndIsUpper)}.";
        }

        /// <summary>
        /// For a dz of -500, the start end is upper and the far end is not; a dz of zero makes
        /// neither end upper.
        /// </summary>
        public static bool EndIsUpper(string end, double dz) =>
            string.Equals(end, "start", StringComparison.OrdinalIgnoreCase) ? dz < 0 : dz > 0;

        /// <summary>
        /// A blank role leaves the profile alone; otherwise, for example, role "beam" and profile "
        /// IPE300 " give "beam IPE300".
        /// </summary>
        static string Member(string role, string profile) =>
            string.IsNullOrWhiteSpace(role) ? profile.Trim() : (role + " " + profile.Trim()).Trim();

        /// <summary>
        /// Both RunsOn overloads build the same member phrase and hand it to EndAtFace.Words with
        /// the distance and direction unchanged.
        /// </summary>
        public static string RunsOn(StructureNode primary, double runsOnMm, bool upwards) =>
            TeklaMcpServer.Learn.EndAtFace.Words(Member(primary.Role, primary.Profile), runsOnMm, upwards);

        public static string RunsOn(string primaryRole, string primaryProfile, double runsOnMm, bool upwards) =>
            TeklaMcpServer.Learn.EndAtFace.Words(Member(primaryRole, primaryProfile), runsOnMm, upwards);

        /// <summary>From two member roles and their directions, who is which.</summary>
        public static (string Primary, string Secondary, string Source) JointRoles(
            string primaryDirection, string secondaryDirection,
            string primaryKnown, string secondaryKnown,
            string primaryTruss, string secondaryTruss, string type)
        {
            // Joint roles are passed as null, so the joint tier never applies here except through
            // the purlin rule; the per-member sources are dropped.
            var r = JointRolesWithSources(primaryDirection, secondaryDirection,
                primaryKnown, secondaryKnown, primaryTruss, secondaryTruss, null, null, type);
            return (r.Primary, r.Secondary, r.Source);
        }

        /// <summary>Both roles of a joint, each with where it came from, and the joint's overall source.</summary>
        public static JointRoleNames JointRolesWithSources(
            string primaryDirection, string secondaryDirection,
            string primaryKnown, string secondaryKnown,
            string primaryTruss, string secondaryTruss,
            string primaryJoint, string secondaryJoint, string type) {
            // Each member is resolved on its own; neither member's role affects the other's until
            // the purlin rule below.
            var (primaryRole, primarySource) = RoleWithSource(primaryDirection, primaryKnown, primaryTruss, primaryJoint);
            var (secondaryRole, secondarySource) = RoleWithSource(secondaryDirection, secondaryKnown, secondaryTruss, secondaryJoint);
            // A beam resting on a top chord is a purlin.
            if (secondaryRole == "beam" && primaryRole == "top chord" && type == "resting-on") {
                // This overrides a "beam" from any tier, even a role read from the structure, and
                // marks the secondary's source as the joint.
                secondaryRole = "purlin";
                secondarySource = RoleFromJoint;
            }
            // The overall source ranks by which inputs were supplied, not by the resolved sources.
            // A known role on either member makes the whole joint "structure" even when the other
            // member fell back to direction, and even after the purlin rule changed a role.
            string source = primaryKnown != null || secondaryKnown != null ? RoleFromStructure
                : primaryTruss != null || secondaryTruss != null ? RoleFromTruss
                : primarySource == RoleFromJoint || secondarySource == RoleFromJoint ? RoleFromJoint
                : RoleFromDirection;
            return new JointRoleNames(primaryRole, secondaryRole, source, primarySource, secondarySource);
        }

        /// <summary>Words for the roles' provenance.</summary>
        public static string RoleSourceWords(string source) => source switch {
            RoleFromStructure => "the last structure read",
            RoleFromTruss => "its truss assembly",
            RoleFromJoint => "how the two members meet (this joint alone; obdedor_describe_structure reads the whole load path)",
            RoleFromNeighbours => "the members around the joint (within 1 m of it or of a short member's other end; obdedor_describe_structure reads the whole load path)",
            _ => "its direction alone",
        };

        /// <summary>Plan-view direction, as the member is modelled.</summary>
        public static string RoleOfDirection(double dx, double dy, double dz) {
            // A zero-length vector has no direction and is taken as a beam.
            double d = Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (d < 1e-9) return "beam";
            // This is the angle of the member above the horizontal plane. Min(1, ...) stops
            // rounding from pushing the ratio past 1, where Asin would give NaN.
            double fromVertical = Math.Asin(Math.Min(1, Math.Abs(dz) / d)) * 180.0 / Math.PI;
            // For example, (1000, 0, 1000) gives 45 degrees and so a brace; 85 degrees and up is a
            // column, 5 and below is a beam.
            return fromVertical >= 85 ? "column" : fromVertical <= 5 ? "beam" : "brace";
        }

        /// <summary>
        /// The first non-null role wins, in this order: structure, truss, joint, direction.
        /// </summary>
        internal static (string Role, string Source) RoleWithSource(string direction, string known, string truss, string joint)
            => known != null ? (known, RoleFromStructure)
            : truss != null ? (truss, RoleFromTruss)
            : joint != null ? (joint, RoleFromJoint)
            : (direction, RoleFromDirection);
        /// <summary>
        /// The match is a case-insensitive substring, so "Roof purlin 3" contains "PURLIN"; a null
        /// name is treated as empty.
        /// </summary>
        internal static bool NameHas(string name, string word) =>
            (name ?? string.Empty).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
        internal static bool IsIProfileType(string profileType) {
            string p = (profileType ?? string.Empty).Trim().ToUpperInvariant();
            return p == "I" || p == "H" || p == "U";
        }
        /// <summary>
        /// A beam named with PURLIN becomes a purlin. A brace becomes a rafter when its name has
        /// RAFTER, or when it has an I/H/U profile and a slope of at most 30. Anything else gives
        /// null, so the caller falls back to other roles.
        /// </summary>
        internal static string RuleRole(string direction, string name, string profileType, double slope) =>
            direction == "beam" && NameHas(name, "PURLIN") ? "purlin"
            : direction == "brace" && (NameHas(name, "RAFTER") || (IsIProfileType(profileType) && slope <= 30)) ? "rafter"
            : null;

        public static (string Primary, string Secondary) JointRuleRoles(
            string primaryDirection, string primaryName, string primaryProfileType, double primarySlope,
            string secondaryDirection, string secondaryName, string secondaryProfileType, double secondarySlope,
            string type) {
            string primaryRole = RuleRole(primaryDirection, primaryName, primaryProfileType, primarySlope);
            string secondaryRole = RuleRole(secondaryDirection, secondaryName, secondaryProfileType, secondarySlope);
            // These extra rules apply only to a horizontal secondary resting on a beam or brace;
            // they never replace a role RuleRole already gave the secondary.
            if (type == "resting-on" && secondaryDirection == "beam" && (primaryDirection == "beam" || primaryDirection == "brace")) {
                // An unnamed sloping member with an I/H/U profile on the roof line is a rafter.
                if (primaryRole == null && primaryDirection == "brace" && IsIProfileType(primaryProfileType)) primaryRole = "rafter";
                // A horizontal member sitting on the roof line is the purlin.
                if (primaryDirection == "brace" || primaryRole == "rafter" || NameHas(primaryName, "RAFTER") ||
                    IsPurlinSection(secondaryProfileType))
                    secondaryRole = secondaryRole ?? "purlin";
            }
            // Either role may be null when no rule applied.
            return (primaryRole, secondaryRole);
        }

        /// <summary>Purlin section shapes for the roof-line role heuristics: C and Z sections, unlike the I/H/U set IsIProfileType() names.</summary>
        public static bool IsPurlinSection(string profileType) {
            // Only Z and C count; the type is trimmed and upper-cased first, so " c " also
            // matches.
            string prof = (profileType ?? string.Empty).Trim().ToUpperInvariant();
            return prof == "Z" || prof == "C";
        }
    }
}
