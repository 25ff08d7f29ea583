using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One through-plate between the sheet's primary member and the part a title names as running
    /// into it, welded or bolted to each of them.
    /// </summary>
    internal sealed record LinkedPlate(int Id, string Guid, string Profile, string ToPrimary, string ToSecondary);

    /// <summary>
    /// The through-plates between the sheet's primary member and the part a title names as running
    /// into it, and whether the two members are also joined directly.
    /// </summary>
    internal sealed record ThroughLink(IReadOnlyList<LinkedPlate> Plates, bool Direct)
    {
        /// <summary>
        /// Lists each plate with how it is fixed to the primary and to the secondary member, or states
        /// that the members are joined directly when there is no plate.
        /// </summary>
        public string Text
        {
            get
            {
                if (Plates.Count == 0)
                {
                    return "welded or bolted to each other directly";
                }
                return string.Join("; ", Plates.Select(p => p.Profile + " (id " +
                    p.Id.ToString(CultureInfo.InvariantCulture) + "): " + p.ToPrimary + " to the primary, " +
                    p.ToSecondary + " to the secondary"));
            }
        }

        /// <summary>The plates were drawn from the secondary member's assembly</summary>
        public const string SecondaryAssembly = "secondary";

        /// <summary>The plates were drawn from the primary member's assembly</summary>
        public const string PrimaryAssembly = "primary";

        /// <summary>
        /// Names the joint in words: the secondary member, how it is joined, the primary member and,
        /// when given, where.
        /// </summary>
        public static string Name(string secondaryRole, string secondaryProfile, string primaryRole,
            string primaryProfile, ThroughLink link, string at)
        {
            string Member(string role, string profile)
            {
                // A blank role leaves just the trimmed profile; the outer Trim also drops a
                // trailing space when the profile is blank.
                return string.IsNullOrWhiteSpace(role)
                    ? profile.Trim()
                    : (role + " " + profile.Trim()).Trim();
            }

            // Going without plates takes precedence over an assembly, and the brace wording
            // applies only to plates found between the members themselves.
            string how = link.Plates.Count == 0
                ? "welded or bolted directly to"
                : link.AssemblyOf != null
                    ? "joined through its assembly to"
                    : secondaryRole == "brace" ? "gusseted to" : "connected through a plate to";

            string text = Member(secondaryRole, secondaryProfile) + " " + how + " " +
                Member(primaryRole, primaryProfile);
            // A blank location is left off rather than ending in a bare "at".
            return string.IsNullOrWhiteSpace(at) ? text : text + " at " + at;
        }

        /// <summary>
        /// Set when the plates were drawn from an assembly rather than found between the two members
        /// themselves; names which member's assembly it was.
        /// </summary>
        public string AssemblyOf { get; init; }

        /// <summary>
        /// The link in words the way a detailer marks it up: each plate with how it is fixed to the
        /// secondary and the primary member, and whether the members are also joined directly.
        /// </summary>
        public string HandWords(string primaryProfile, string secondaryProfile)
        {
            string primary = primaryProfile.Trim();
            string secondary = secondaryProfile.Trim();
            string also = " (and the " + secondary + " is also welded or bolted to the " + primary + " directly)";

            if (Plates.Count == 0)
            {
                return "the " + secondary + " is welded or bolted directly to the " + primary;
            }

            // For the first plate of an assembly, a leg reached only through another part is left out.
            string reach = string.Join(", ", Plates.Select((plate, index) =>
            {
                // Only the first plate drawn from an assembly may drop legs; with no assembly, or
                // from the second plate on, both legs are always listed.
                bool secondaryDrawn = AssemblyOf == null || index > 0;
                var legs = new List<string>();
                // The secondary leg comes first here, while Text lists the primary first.
                if (secondaryDrawn || !Contained(plate.ToSecondary))
                {
                    legs.Add(To(plate.ToSecondary, secondary));
                }
                if (secondaryDrawn || !Contained(plate.ToPrimary))
                {
                    legs.Add(To(plate.ToPrimary, primary));
                }
                string name = plate.Profile + " (id " + plate.Id.ToString(CultureInfo.InvariantCulture) + ")";
                // When both legs are left out, the plate is named on its own, with no fixing
                // words.
                return legs.Count == 0 ? name : name + " " + string.Join(" and ", legs);
            }));
            string within = AssemblyOf;
            // An assembly other than the primary's is named by the secondary profile, so any value
            // but "primary" reads as the secondary's assembly.
            return (within != null
                    ? "through the other parts of the " +
                        (within == PrimaryAssembly ? primary : secondary) + "'s assembly: " + reach
                    : "through " + reach) +
                (Direct ? also : string.Empty);
        }

        /// <summary>The plates as rows.</summary>
        public IReadOnlyList<ThroughPlateDto> Rows()
        {
            return Plates.Select(p => new ThroughPlateDto(p.Guid, p.Id, p.Profile, p.ToPrimary, p.ToSecondary))
                .ToList();
        }

        internal static bool Contained(string how)
        {
            // Ordinal and case-sensitive, so "Via " is read as a direct fixing.
            return how.StartsWith("via ", StringComparison.Ordinal);
        }

        /// <summary>How a plate is fixed to MEMBER, in words.</summary>
        internal static string To(string how, string member)
        {
            if (!Contained(how))
            {
                // A direct fixing loses its same-assembly remark before the member is named.
                return how.Replace(" (the same assembly)", string.Empty).Trim() + " to the " + member;
            }
            // Skips the four characters of "via " that Contained has already checked for.
            string carrier = how.Substring(4).Trim();
            int open = carrier.LastIndexOf(" (", StringComparison.Ordinal);
            // With no trailing parenthesised fixing, or one that starts the text, the whole
            // carrier is named instead of being split.
            if (open <= 0 || !carrier.EndsWith(")", StringComparison.Ordinal))
            {
                return "fixed to the " + carrier;
            }
            // Splits "via CARRIER (HOW)" into the fixing and the carrier: for "via cleat (bolted)"
            // the carrier is "cleat (bolted)", open is 5, and the result is "bolted to the cleat";
            // the 3 drops the space, the parenthesis and the closing bracket.
            return carrier.Substring(open + 2, carrier.Length - open - 3) + " to the " + carrier.Substring(0, open);
        }
    }
}
