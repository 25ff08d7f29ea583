/*
 * Lists the differences between two profiles, section by section, for each section both profiles
 * recorded. List sections go through the local Diff, which reports values only one side used, up
 * to a cap per side, and a differing first-listed value. Connection rules are paired by roles and
 * profiles and compared by their first component. Joint recipes are grouped by kind through ByKind
 * and compared in JointRecipeDifferences, which caps its own output. Every difference is appended
 * to one list, in the order the sections are visited.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Learn
{
	public static partial class DesignProfileAdvisor
	{
		/// <summary>Side by side differences between two profiles: values one used and the other never did, and a different most used value.</summary>
		public static List<ProfileDifferenceDto> Compare(DesignProfile a, DesignProfile b, string nameA, string nameB)
		{
			var diffs = new List<ProfileDifferenceDto>();
			// Bolt assemblies become labelled values counted by bolt groups, so they can be
			// compared as plain text.
			static List<ValueCount> Assemblies(BoltsSection bolts) => bolts.Assemblies.Select(x => new ValueCount { Value = DesignRules.BoltLabel(x.Size, x.Standard), Count = x.Groups }).ToList();
			static List<ValueCount> Types(ComponentsSection components) => components.Types.Select(t => new ValueCount { Value = DesignRules.ComponentLabel(t.Name, t.Number), Count = t.Count }).ToList();
			void Diff(string section, string what, IReadOnlyList<ValueCount> left, IReadOnlyList<ValueCount> right, int max = 8)
			{
				// Keys are upper-cased invariantly, so values differing only in case count as the
				// same value on both sides.
				var rightKeys = new HashSet<string>(right.Select(v => v.Value.ToUpperInvariant()), StringComparer.Ordinal);
				var leftKeys = new HashSet<string>(left.Select(v => v.Value.ToUpperInvariant()), StringComparer.Ordinal);
				// At most max values used only by profile A are reported, each with B's count as
				// 0; the next line does the same for B.
				foreach (var only in left.Where(v => !rightKeys.Contains(v.Value.ToUpperInvariant())).Take(max)) diffs.Add(new ProfileDifferenceDto(section, only.Value, what + ' ' + only.Value + ": " + nameA + ' ' + only.Count + ", " + nameB + " none.", only.Count, 0));
				foreach (var only in right.Where(v => !leftKeys.Contains(v.Value.ToUpperInvariant())).Take(max)) diffs.Add(new ProfileDifferenceDto(section, only.Value, what + ' ' + only.Value + ": " + nameA + " none, " + nameB + ' ' + only.Count + '.', 0, only.Count));
				// The same value used by both, but as the main thing
				var topA = left.FirstOrDefault(); var topB = right.FirstOrDefault();
				// The first entries are taken as the most used values; a difference is reported
				// only when both lists have one and they differ ignoring case.
				if (topA is not null && topB is not null && !string.Equals(topA.Value, topB.Value, StringComparison.OrdinalIgnoreCase)) diffs.Add(new ProfileDifferenceDto(section, "most used", "Most used " + what + ": " + nameA + ' ' + topA.Value + " (" + topA.Count + "), " + nameB + ' ' + topB.Value + " (" + topB.Count + ").", topA.Count, topB.Count));
			}
			// Members, role by role: profiles and materials
			if (a.Members is not null && b.Members is not null)
				foreach (var role in a.Members.Roles.Select(r => r.Role).Union(b.Members.Roles.Select(r => r.Role)))
				{
					// Roles are matched by exact name; a role absent on one side yields an empty
					// list, so each of the other side's values is reported up to the cap.
					var (left, right) = (a.Members.Roles.FirstOrDefault(r => r.Role == role), b.Members.Roles.FirstOrDefault(r => r.Role == role));
					const string g = "members";
					string profile = role + " profile";
					Diff(g, profile, (left is null ? null : left.Profiles.Select(p => new ValueCount { Value = p.Profile, Count = p.Count }).ToList()) ?? new List<ValueCount>(), (right is null ? null : right.Profiles.Select(p => new ValueCount { Value = p.Profile, Count = p.Count }).ToList()) ?? new List<ValueCount>());
					// Materials are capped at four per side, profiles at the default eight.
					Diff(g, role + " material", left?.Materials ?? new List<ValueCount>(), right?.Materials ?? new List<ValueCount>(), 4);
				}
			if (a.Plates is not null && b.Plates is not null)
			{
				// Thicknesses are compared by their formatted text, so two values F prints alike
				// count as one.
				Diff("plates", "plate thickness", a.Plates.Thicknesses.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), b.Plates.Thicknesses.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList());
				Diff("plates", "plate material", a.Plates.Materials, b.Plates.Materials, 4);
			}
			if (a.Bolts is not null && b.Bolts is not null)
			{
				Diff("bolts", "bolts", Assemblies(a.Bolts), Assemblies(b.Bolts));
				Diff("bolts", "hole tolerance", a.Bolts.Tolerances.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), b.Bolts.Tolerances.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), 4);
			}
			if (a.Welds is not null && b.Welds is not null) Diff("welds", "weld", a.Welds.TypeAndSize, b.Welds.TypeAndSize, 6);
			if (a.Components is not null && b.Components is not null) Diff("components", "component", Types(a.Components), Types(b.Components), 10);
			// A connection rule shared by both with a different component: which hardware each profile uses for the same joint
			if (a.ConnectionRules is not null && b.ConnectionRules is not null)
				foreach (var ra in a.ConnectionRules.Rules.Where(r => r.Components.Count > 0 && r.SecondaryRole.Length > 0))
				{
					// Only A's rules with a secondary role and at least one component are looked
					// up; B's first rule with the same roles and profiles is its counterpart.
					var rb = b.ConnectionRules.Rules.FirstOrDefault(r => r.PrimaryRole == ra.PrimaryRole && r.SecondaryRole == ra.SecondaryRole && DesignRules.SameProfile(r.PrimaryProfile, ra.PrimaryProfile) && DesignRules.SameProfile(r.SecondaryProfile, ra.SecondaryProfile));
					if (rb is null || rb.Components.Count == 0) continue;
					var ca = ra.Components[0]; var cb = rb.Components[0];
					// The pair is reported only when the first components differ by ComponentKey.
					if (DesignRules.ComponentKey(ca.Name, ca.Number) != DesignRules.ComponentKey(cb.Name, cb.Number)) diffs.Add(new ProfileDifferenceDto("connectionRules", ra.PrimaryProfile + '-' + ra.SecondaryProfile, DesignRules.Capital(ra.PrimaryRole) + ' ' + ra.PrimaryProfile + " - " + ra.SecondaryRole + ' ' + ra.SecondaryProfile + ": " + nameA + " uses " + DesignRules.ComponentLabel(ca.Name, ca.Number) + " (" + ca.Count + "), " + nameB + ' ' + DesignRules.ComponentLabel(cb.Name, cb.Number) + " (" + cb.Count + ").", ca.Count, cb.Count));
				}
			if (a.Levels is not null && b.Levels is not null) Diff("levels", "storey height", a.Levels.StoreyHeights.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), b.Levels.StoreyHeights.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), 4);
			if (a.Grids is not null && b.Grids is not null) Diff("grids", "grid spacing", a.Grids.Spacings.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), b.Grids.Spacings.Select(x => new ValueCount { Value = DesignRules.F(x.Value) + " mm", Count = x.Count }).ToList(), 4);
			// The joint recipes, kind by kind
			if (a.JointRecipes is not null && b.JointRecipes is not null) JointRecipeDifferences(a.JointRecipes, b.JointRecipes, nameA, nameB, diffs);
			return diffs;
		}

		static void JointRecipeDifferences(JointRecipesSection a, JointRecipesSection b, string nameA, string nameB, List<ProfileDifferenceDto> diffs)
		{
			// Both sides are grouped by joint kind, so each kind appears once with its label,
			// total and methods.
			var left = ByKind(a); var right = ByKind(b);
			int emitted = 0;
			// Kinds are visited by the larger of the two connected totals, then by key, so when
			// the cap is hit the largest kinds have been kept.
			foreach (var kind in left.Keys.Union(right.Keys).OrderByDescending(k => System.Math.Max(left.TryGetValue(k, out var l) ? l.Connected : 0, right.TryGetValue(k, out var r) ? r.Connected : 0)).ThenBy(k => k, StringComparer.Ordinal))
			{
				// A kind missing on one side leaves the default tuple, whose null Label marks it
				// as absent.
				left.TryGetValue(kind, out var l);
				right.TryGetValue(kind, out var r);
				// A kind only one side has, or a different most used method; "nothing" is never named as a method
				if (l.Label is not null || r.Label is not null)
				{
					string? note = null;
					if (l.Label is null || r.Label is null)
					{
						// Takes the one side that has the kind and names the other as having none.
						var (label, total, methods) = l.Label is not null ? (l.Label, l.Connected, l.Methods) : (r.Label, r.Connected, r.Methods);
						string owner = l.Label is not null ? nameA : nameB;
						string other = l.Label is not null ? nameB : nameA;
						// The first method other than "nothing"; when there is none the default
						// tuple's Method is null and "mostly" is left out.
						var best = methods.FirstOrDefault(m => m.Method != "nothing");
						note = "Joint kind " + label + ": " + owner + ' ' + total + (best.Method is null ? string.Empty : " (mostly " + best.Method + ')') + ", " + other + " none.";
					}
					else
					{
						var connectedL = l.Methods.Where(m => m.Method != "nothing").ToList(); var connectedR = r.Methods.Where(m => m.Method != "nothing").ToList();
						// A kind both sides have is reported only when both have a connecting
						// method and their top ones differ ignoring case; each count is shown
						// against the side's Connected total.
						if (connectedL.Count > 0 && connectedR.Count > 0 && !string.Equals(connectedL[0].Method, connectedR[0].Method, StringComparison.OrdinalIgnoreCase)) note = "Joint kind " + l.Label + ": " + nameA + " mostly " + connectedL[0].Method + " (" + connectedL[0].Count + " of " + l.Connected + "), " + nameB + ' ' + connectedR[0].Method + " (" + connectedR[0].Count + " of " + r.Connected + ").";
					}
					// The counter grows only when a note is made, and the method returns on the
					// thirteenth, so at most twelve differences are added.
					if (note is not null) { if (++emitted > MaxJointKindDifferences) return; diffs.Add(new ProfileDifferenceDto("jointRecipes", l.Label ?? r.Label, note, l.Label is null ? 0 : l.Connected, r.Label is null ? 0 : r.Connected)); }
				}
			}
		}

		/// <summary>Formats an interpolated string with the invariant culture.</summary>
		internal static string Inv(FormattableString s) => s.ToString(System.Globalization.CultureInfo.InvariantCulture);
	}
}
