/*
 * Compares a target model read for learning against a learned reference profile and returns
 * findings, per-kind counts and explanatory notes, never changing either side. Check walks the
 * sections in a fixed order: member profiles and materials by role, plate thicknesses, bolts
 * through CheckBolts, component types, connection pairs, then joints through CheckJoints. A
 * section is compared only when the reference recorded it; otherwise a note says so. Every finding
 * passes through the local Add, which is also handed to the helpers, so all kinds share one
 * per-kind cap and one counts table. ByKind groups joint recipes by kind for the profile
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Learn
{
	public static partial class DesignProfileAdvisor
	{
		/// <summary>
		/// Only this many findings are kept per kind, but every one is still counted, so with 45
		/// unknown profile groups Findings holds 30 and Counts["profileNotInReference"] is 45.
		/// </summary>
		const int MaxCheckFindingsPerKind = 30;
		/// <summary>
		/// The joint-kind differences loop returns as soon as a thirteenth note is made, so at most
		/// twelve are added.
		/// </summary>
		const int MaxJointKindDifferences = 12;

		/// <summary>Each part read from the target model against a reference profile: profiles, materials, plate thicknesses, bolts, components, connections and joints the reference never used are reported. Never applied: the findings are for an engineer to decide on.</summary>
		public static (List<ConsistencyFinding> Findings, Dictionary<string, int> Counts, List<string> Notes) Check(DesignProfile reference, LearnInput target, string referenceName = null)
		{
			var findings = new List<ConsistencyFinding>();
			var counts = new Dictionary<string, int>(StringComparer.Ordinal);
			var notes = new List<string>();
			// With no name given, the reference's Model text is used when non-empty, else a
			// generic phrase; Model itself must not be null here.
			string refName = referenceName ?? (reference.Model.Length > 0 ? reference.Model : "the reference");

			void Add(string kind, string sentence, IEnumerable<int> ids, int count)
			{
				// The count goes up before the cap test, so Counts keeps the true total of each
				// kind, including findings that were not kept.
				counts[kind] = counts.TryGetValue(kind, out var n) ? n + 1 : 1;
				// Object ids are cut to 50 while Count keeps the full number of objects, so a
				// finding may name fewer ids than it counts.
				if (counts[kind] <= MaxCheckFindingsPerKind) findings.Add(new ConsistencyFinding { Kind = kind, Sentence = sentence, ObjectIds = ids.Take(50).ToList(), Count = count });
			}

			// Design role per part, named as the profile names its own groups
			var roles = new Dictionary<int, string>();
			// Each part's role is worked out once and looked up by id in every later section; with
			// duplicate ids the last part's role wins.
			foreach (var part in target.Parts) roles[part.Id] = PartRoles.RoleOf(part);

			// Alias pairs already noted, keyed by both squashed upper-case names, so one pair is
			// noted once however many role groups meet it.
			var seenProfileNotes = new HashSet<string>(StringComparer.Ordinal);
			if (reference.Members is { } members)
			{
				// Non-plate parts grouped by role and by squashed upper-case profile, so spellings
				// Squash folds together form one group; the text shows the first part's own
				// spelling.
				foreach (var g in target.Parts.Where(p => roles[p.Id] != "plate").GroupBy(p => (roles[p.Id], DesignRules.Squash(p.Profile).ToUpperInvariant())))
				{
					// A null result means the reference has no stats for this role: the whole
					// group is reported once and its profile is not checked further.
					var rs = LearnRoles.Combined(members, g.Key.Item1);
					if (rs is null) { Add("roleNotInReference", g.Count() + " " + DesignRules.Plural(g.Key.Item1, g.Count()) + " (" + g.First().Profile + "): " + refName + " has no " + DesignRules.Plural(g.Key.Item1, 2) + " at all.", g.Select(p => p.Id), g.Count()); continue; }
					string name = g.First().Profile;
					// Only when no reference profile of the role matches by SameProfile does the
					// shape check below run.
					if (!rs.Profiles.Any(p => DesignRules.SameProfile(p.Profile, g.Key.Item2)))
					{
						// The same section under another name is noted once, not reported
						var sibling = rs.Profiles.FirstOrDefault(p => SectionShape.Same(p.Profile, name));
						// A match by section shape turns the finding into a note; only an
						// unmatched profile is reported, with NearestText adding the closest
						// alternative.
						if (sibling is not null) { if (seenProfileNotes.Add(DesignRules.Squash(name).ToUpperInvariant() + "|" + DesignRules.Squash(sibling.Profile).ToUpperInvariant())) notes.Add(name + " here is " + sibling.Profile + " in " + refName + ": the same section under another name, counted as used."); }
						else Add("profileNotInReference", g.Count() + " " + DesignRules.Plural(g.Key.Item1, g.Count()) + ' ' + (g.Count() == 1 ? "uses" : "use") + ' ' + name + ", which " + refName + " never used for a " + g.Key.Item1 + NearestText(name, rs, refName) + " Intended?", g.Select(p => p.Id), g.Count());
					}
				}
				// Parts with blank material are skipped; grouping uses the trimmed text as is,
				// while the match below ignores case.
				foreach (var g in target.Parts.Where(p => roles[p.Id] != "plate" && p.Material.Trim().Length > 0).GroupBy(p => (roles[p.Id], p.Material.Trim())))
				{
					var rs = LearnRoles.Combined(members, g.Key.Item1);
					// A role whose reference materials list is empty never yields material
					// findings; the text names at most three of its materials.
					if (rs is { Materials.Count: > 0 } && !rs.Materials.Any(m => string.Equals(m.Value, g.Key.Item2, StringComparison.OrdinalIgnoreCase))) Add("materialNotInReference", g.Count() + " " + DesignRules.Plural(g.Key.Item1, g.Count()) + ' ' + (g.Count() == 1 ? "is" : "are") + ' ' + g.Key.Item2 + "; " + refName + "'s " + DesignRules.Plural(g.Key.Item1, 2) + " are " + string.Join(", ", rs.Materials.Take(3).Select(m => m.Value)) + ". Intended?", g.Select(p => p.Id), g.Count());
				}
			}
			else notes.Add("The reference has no members section; member profiles and materials were not compared.");

			if (reference.Plates is { Count: > 0 } plates)
			{
				// Thicknesses are matched by exact double equality, so 10 and 10.0001 count as
				// different values.
				var seen = new HashSet<double>(plates.Thicknesses.Select(t => t.Value));
				// Every plate-role part must give a thickness, since the grouping key takes
				// PlateThickness as non-null.
				foreach (var g in target.Parts.Where(p => roles[p.Id] == "plate").GroupBy(p => DesignRules.PlateThickness(p)!.Value))
				{
					if (!seen.Contains(g.Key)) Add("plateThicknessNotInReference", g.Count() + " plate(s) are " + DesignRules.F(g.Key) + " mm thick, a thickness " + refName + " never used (it used " + string.Join(", ", plates.Thicknesses.Take(6).Select(t => DesignRules.F(t.Value))) + " mm).", g.Select(p => p.Id), g.Count());
				}
			}
			// Bolts are compared only when the reference has at least one bolt group.
			if (reference.Bolts is { Groups: > 0 } bolts) CheckBolts(bolts, target, refName, Add, notes);

			// Components the reference never used, then connections that differ from its rules
			if (reference.Components is { Count: > 0 } comp)
			{
				// Target components and reference types are both keyed by ComponentKey, so the
				// membership test below compares like with like.
				foreach (var byType in target.Components.GroupBy(c => DesignRules.ComponentKey(c.Name, c.Number)))
				{
					var first = byType.First();
					if (!comp.Types.Any(t => DesignRules.ComponentKey(t.Name, t.Number) == byType.Key)) Add("componentNotInReference", byType.Count() + " " + DesignRules.ComponentLabel(first.Name, first.Number) + " component(s): " + refName + " never used this component.", byType.Select(c => c.Id), byType.Count());
				}
			}
			if (reference.ConnectionRules is { } rules)
			{
				// ToDictionary needs unique part ids in the target.
				var parts = target.Parts.ToDictionary(p => p.Id);
				// Only components whose inputs were read and whose primary is a known part take
				// part; each secondary must also be a known part.
				foreach (var c in target.Components.Where(c => c.InputsRead && c.PrimaryId is int pid && parts.ContainsKey(pid)))
				{
					foreach (int secondaryId in c.SecondaryIds.Where(parts.ContainsKey))
					{
						var p = parts[c.PrimaryId.Value]; var sp = parts[secondaryId];
						// The first rule in the reference's order with the same roles and section
						// shapes on both sides decides the pair.
						var rule = rules.Rules.FirstOrDefault(r => r.PrimaryRole == roles[p.Id] && r.SecondaryRole == roles[sp.Id] && SectionShape.Same(r.PrimaryProfile, p.Profile) && SectionShape.Same(r.SecondaryProfile, sp.Profile));
						// Pairs with no such rule, or whose rule used no component, are not
						// judged.
						if (rule is null || rule.Components.Count == 0) continue;
						string key = DesignRules.ComponentKey(c.Name, c.Number);
						if (!rule.Components.Any(rc => DesignRules.ComponentKey(rc.Name, rc.Number) == key))
						{
							// The rule's first component is named as the reference's choice for
							// the pair.
							var top = rule.Components[0];
							// Findings are per pair, so one component joining three secondaries
							// can yield three findings, each with count 1 and ids for component,
							// primary and secondary.
							Add("connectionDiffersFromReference", DesignRules.ComponentLabel(c.Name, c.Number) + " id " + c.Id + " joins " + roles[sp.Id] + ' ' + sp.Profile + " to " + roles[p.Id] + ' ' + p.Profile + "; " + refName + " joined that pair with " + DesignRules.ComponentLabel(top.Name, top.Number) + " (" + top.Count + " time(s)). Intended?", new[] { c.Id, p.Id, sp.Id }, 1);
						}
					}
				}
			}
			// Joints are always passed on; CheckJoints writes its own note when it cannot compare
			// them.
			CheckJoints(reference, target, refName, Add, notes);
			// Plates, bolts and components each get a note when the reference lacks them; members
			// and joints have their own notes above and in CheckJoints.
			foreach (var (label, absent) in new[] { ("plates", reference.Plates is null || reference.Plates.Count == 0), ("bolts", reference.Bolts is null || reference.Bolts.Groups == 0), ("components", reference.Components is null || reference.Components.Count == 0) })
				if (absent) notes.Add("The reference has no " + label + " (not learned, or none in its scope), so " + label + " were not compared.");

			notes.Add("Only what the reference recorded is compared: a value it never saw is reported; a value it used rarely is not.");
			return (findings, counts, notes);
		}

		/// <summary>The nearest profile of the same family the reference used for the role, else the profiles it did use.</summary>
		static string NearestText(string profile, RoleStats role, string refName)
		{
			// Builds the text placed before " Intended?": the nearest same-family profile with its
			// count, else up to three most used profiles, else a bare full stop.
			string family = SectionShape.FamilyOf(profile);
			string nearest = SectionShape.NearestInFamily(profile, role.Profiles.Select(p => p.Profile));
			if (nearest is not null)
			{
				// The stats entry is found by exact name, since nearest is drawn from this same
				// list of names.
				var profileStats = role.Profiles.First(p => string.Equals(p.Profile, nearest, StringComparison.Ordinal));
				return " (nearest " + family + " there: " + nearest + ", " + profileStats.Count + ").";
			}
			// An empty profile list gives only the closing full stop.
			return role.Profiles.Count == 0 ? "." : " (" + refName + " used no " + family + " for a " + role.Role + "; its " + DesignRules.Plural(role.Role, 2) + " are " + string.Join(", ", role.Profiles.OrderByDescending(p => p.Count).Take(3).Select(p => p.Profile + " (" + p.Count + ")")) + ").";
		}

		/// <summary>
		/// Splits target bolt groups into anchor rods and connection bolts and compares each set
		/// only with the reference's matching set, reporting through the add delegate from Check.
		/// </summary>
		static void CheckBolts(BoltsSection bolts, LearnInput target, string refName, Action<string, string, IEnumerable<int>, int> add, List<string> notes)
		{
			// Anchor rods are compared with the reference's anchor rods, never with its connection bolts
			var anchorIds = AnchorRods.Find(target);
			// Each target bolt group falls in exactly one of the two lists.
			var anchor = target.Bolts.Where(b => anchorIds.Contains(b.Id)).ToList();
			var connection = target.Bolts.Where(b => !anchorIds.Contains(b.Id)).ToList();
			// Standards match after trimming and ignoring case; sizes match within 0.01, so 20 and
			// 20.005 match but 20 and 20.02 do not.
			bool Has(IEnumerable<BoltAssemblyStats> list, string standard, double size) => list.Any(j => string.Equals(j.Standard.Trim(), standard, StringComparison.OrdinalIgnoreCase) && Math.Abs(j.Size - size) < 0.01);
			string Labels(IEnumerable<BoltAssemblyStats> list) => string.Join(", ", list.Take(3).Select(j => DesignRules.BoltLabel(j.Size, j.Standard) + " (" + j.Groups + " group(s))"));

			// The first entry of this list is what the message calls the size the reference mostly
			// used.
			var expected = AnchorRods.ConnectionBolts(bolts);
			foreach (var g in connection.GroupBy(b => (Standard: b.Standard.Trim(), b.Size)))
			{
				if (Has(expected, g.Key.Standard, g.Key.Size)) continue;
				var mostUsed = expected.FirstOrDefault();
				add("boltsNotInReference", g.Count() + " bolt group(s) use " + DesignRules.BoltLabel(g.Key.Size, g.Key.Standard) + ", which " + refName + " never used for connection bolts" + (mostUsed is null ? "." : " (it mostly used " + DesignRules.BoltLabel(mostUsed.Size, mostUsed.Standard) + ").") + " Intended?", g.Select(b => b.Id), g.Count());
			}

			// With no anchor rods in the target, nothing more is compared or noted.
			if (anchor.Count == 0) return;
			// A reference without anchor rod stats leaves the target's anchor rods uncompared,
			// with a note asking to learn it again.
			if (bolts.AnchorRods is not { } anchorStats) { notes.Add(anchor.Count + " bolt group(s) here are anchor rods; " + refName + "'s profile does not record which of its bolts were anchor rods " + "(learned before 2026-10-14), so the anchor rods were not compared. Learn the reference again to compare them."); return; }
			notes.Add(anchor.Count + " bolt group(s) were taken as anchor rods (into concrete, an anchor standard, or through a plate at a column foot) " + "and compared with the reference's anchor rods only.");
			foreach (var g in anchor.GroupBy(b => (Standard: b.Standard.Trim(), b.Size)))
			{
				if (Has(anchorStats, g.Key.Standard, g.Key.Size)) continue;
				// An empty anchor rod list in the reference still reports every target anchor
				// group, with its own wording.
				add("anchorRodsNotInReference", g.Count() + " anchor rod group(s) use " + DesignRules.BoltLabel(g.Key.Size, g.Key.Standard) + "; " + (anchorStats.Count == 0 ? refName + " has no anchor rods to compare with." : refName + "'s anchor rods were " + Labels(anchorStats) + ".") + " Intended?", g.Select(b => b.Id), g.Count());
			}
		}

		/// <summary>The reference's joint recipes against the joints read from the target, compared by kind: joint type, member roles and section shapes.</summary>
		static void CheckJoints(DesignProfile reference, LearnInput target, string refName, Action<string, string, IEnumerable<int>, int> add, List<string> notes)
		{
			// Joints are compared only when the reference holds at least one recipe.
			if (reference.JointRecipes is { Recipes.Count: > 0 } recipes)
			{
				var analysis = target.JointScan;
				// Without a joint scan of the target nothing can be analysed; a note explains and
				// the method ends.
				if (analysis is null) { notes.Add("The joints of the checked parts were not read, so joints were not compared."); return; }
				var joints = JointRecipeBuilder.Analyse(target, analysis, notes, true, true);
				// A rod standing vertically is not a column: joints at such rods are left out
				var verticalRods = new HashSet<int>(target.Parts.Where(p => PartRoles.RoleOf(p) == "rod" && DesignRules.RoleOf(p) == "column").Select(p => p.Id));
				if (verticalRods.Count > 0)
				{
					int dropped = joints.Count;
					// A joint is dropped when its primary, or its secondary if it has one, is such
					// a rod.
					joints = joints.Where(o => !verticalRods.Contains(o.PrimaryId) && !(o.SecondaryId is int s && verticalRods.Contains(s))).ToList();
					// The note appears only when something was dropped, e.g. 10 joints of which 3
					// touch rods leaves 7 and notes 3.
					if (joints.Count < dropped) notes.Add((dropped - joints.Count) + " joint(s) at " + verticalRods.Count + " vertical rod(s) (anchor rods or ties modelled as parts) were not compared: a rod is not a column.");
				}
				// When the scan read fewer joints than it found, the note gives both numbers and
				// the per-group cap.
				if (analysis.JointsAnalysed < analysis.JointsFound) notes.Add(analysis.JointsAnalysed + " of " + analysis.JointsFound + " joints were read in full (at most " + analysis.CapPerGroup + " per member pair kind, learn.jointsPerGroup); " + "the joint counts in the prompts are of those.");
				if (!analysis.Complete) notes.Add("The time ran out while the joints were read; only the joints read were compared.");
				// JointCheck findings go through add, so they share the per-kind caps and counts
				// with the other sections.
				foreach (var f in JointCheck.Compare(reference.JointRecipes.Recipes, joints, refName, notes, method => JointRecipeAdvisor.ComponentFlag(reference, method))) add(f.Kind, f.Sentence, f.ObjectIds, f.Count);
				// Then the comparisons by group and by detail
				foreach (var extra in JointCheck.CompareGroups(reference.JointRecipes, joints, refName, notes).Concat(JointCheck.CompareDetails(reference.JointRecipes.Recipes, joints, refName))) add(extra.Kind, extra.Sentence, extra.ObjectIds, extra.Count);
				notes.Add("Joints were compared by kind (joint type, member roles and section shapes) with " + reference.JointRecipes.Recipes.Count + " recipe(s) of " + refName + ": " + "a joint counts as connected when a component, detail part, bolt or weld was found at it.");
			}
			else notes.Add("The reference has no joint recipes (learned without the joints section, or before it existed), so joints were not compared.");
		}

		/// <summary>One recipe section by joint kind: its label, how many joints, and the methods with their counts, most used first.</summary>
		internal static Dictionary<string, (string Label, int Connected, List<(string Method, int Count)> Methods)> ByKind(JointRecipesSection section) => section.Recipes
			.GroupBy(JointCheck.KindKey, StringComparer.Ordinal)
			.ToDictionary(g => g.Key, g =>
			{
				// The label comes from the group's first recipe; the secondary family is left
				// empty when that recipe has no secondary role.
				var first = g.First();
				string label = JointRecipeBuilder.JointLabel(first.JointType, first.PrimaryRole, SectionShape.FamilyOf(first.PrimaryProfile), first.SecondaryRole, first.SecondaryRole.Length == 0 ? string.Empty : SectionShape.FamilyOf(first.SecondaryProfile));
				// Methods differing only in case merge under the first spelling with summed
				// counts, e.g. "Bolted" 3 and "bolted" 2 give "Bolted" 5, then sort by count and
				// by name.
				var methods = g.Select(r => (Method: JointCheck.Method(r), r.Count)).GroupBy(m => m.Method, StringComparer.OrdinalIgnoreCase).Select(m => (Method: m.First().Method, Count: m.Sum(x => x.Count))).OrderByDescending(m => m.Count).ThenBy(m => m.Method, StringComparer.Ordinal).ToList();
				// Connected sums every recipe of the kind, including those whose method is
				// "nothing".
				return (label, g.Sum(r => r.Count), methods);
			}, StringComparer.Ordinal);
	}
}
