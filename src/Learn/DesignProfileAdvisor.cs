/*
 * Answers questions from one loaded design profile without changing it. Trimming serialises the
 * profile to a JSON tree, keeps the sections a caller names, drops the largest unnamed sections
 * until the text fits a character budget, then shortens the longest lists inside named sections
 * and records how much of each was kept. The suggestion methods read the connection rules, members
 * or bolts sections, throw InvalidOperationException when that section is missing, and return a
 * DTO with a sentence for the user. Apart from the static name tables, the methods share no state
 * and need no call order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Tools;

namespace TeklaMcpServer.Learn
{
	/// <summary>Answers learned about one profile: trim it for the prompt, suggest a connection, a member and bolts, check a model against it, compare two. Read-only arithmetic over a loaded profile.</summary>
	public static partial class DesignProfileAdvisor
	{
		/// <summary>Sections a caller may name.</summary>
		public static readonly string[] GetSections = new[]
		{
			"members", "plates", "bolts", "welds", "components", "connectionRules", "grids", "levels", "numbering", "assemblies", "udas",
			"findings", "jointRecipes", "memberPatterns", "assemblyPatterns"
		};

		/// <summary>
		/// Maps caller section names, case-insensitively, to the profile's JSON property names;
		/// "findings" maps to consistencyFindings, and only properties with these names are ever
		/// removed.
		/// </summary>
		static readonly Dictionary<string, string> JsonNames = new(StringComparer.OrdinalIgnoreCase)
		{
			["members"] = "members", ["plates"] = "plates", ["bolts"] = "bolts", ["welds"] = "welds", ["components"] = "components",
			["connectionRules"] = "connectionRules", ["grids"] = "grids", ["levels"] = "levels", ["numbering"] = "numbering",
			["assemblies"] = "assemblies", ["udas"] = "udas", ["findings"] = "consistencyFindings", ["jointRecipes"] = "jointRecipes", ["memberPatterns"] = "memberPatterns", ["assemblyPatterns"] = "assemblyPatterns"
		};

		/// <summary>Drops whole sections the caller did not name, largest first, until the JSON fits <paramref name="maxChars"/>, then cuts the longest lists of the named sections.</summary>
		/// <returns>The trimmed profile, and the sections dropped whole.</returns>
		public static (JsonElement Document, List<string> Notes) Trim(DesignProfile profile, IReadOnlyCollection<string> sections, int maxChars)
		{
			// Same as TrimNoted without the list of cut lists.
			var (doc, notes, _) = TrimNoted(profile, sections, maxChars);
			return (doc, notes);
		}

		/// <summary>When components are learned but not returned, say how many and which names, so a refinement can name the section instead of guessing at a broken lookup.</summary>
		public static string ComponentsOmittedNote(DesignProfile profile, IReadOnlyCollection<string> omitted, IEnumerable<string> sections)
		{
			ComponentsSection comp = profile.Components;
			// A profile without components, or with a count of zero, gets no note.
			if (comp is null || comp.Count <= 0) return string.Empty;
			List<string> named = sections?.ToList();
			// The note is needed when components were dropped whole, or when the caller named
			// sections and components was not among them.
			bool components = omitted.Contains("components", StringComparer.OrdinalIgnoreCase) || named is not null && !named.Contains("components", StringComparer.OrdinalIgnoreCase);
			if (!components) return string.Empty;
			// Up to four types, most instances first, each with its origin and count.
			List<string> top = comp.Types.OrderByDescending(t => t.Count).Take(4).Select(t => t.Name.Trim() + " (" + ComponentInventory.Origin(t.Number) + ", " + t.Count.ToString(CultureInfo.InvariantCulture) + ')').ToList();
			return " The components section is not in this answer: " + comp.Count.ToString(CultureInfo.InvariantCulture) + " component(s) of " + comp.Types.Count.ToString(CultureInfo.InvariantCulture) + " type(s)" + (top.Count > 0 ? ", most " + string.Join(", ", top) : string.Empty)
				+ "; ask for it with sections [\"components\"] (it brings connectionRules too), or read the open model with obdedor_list_components wholeModel=true.";
		}

		public static (JsonElement Document, List<string> Notes, List<string> NoView) TrimNoted(DesignProfile profile, IReadOnlyCollection<string> sections, int maxChars)
		{
			// Serialised with the store's options and parsed back into a mutable tree, so sections
			// can be removed as nodes.
			var node = JsonNode.Parse(System.Text.Json.JsonSerializer.Serialize(profile, DesignProfileStore.Options))!.AsObject();
			var notes = new List<string>();
			var noView = new List<string>();
			var named = new HashSet<string>(StringComparer.Ordinal);
			if (sections != null)
			{
				// Each named section must be a key of JsonNames, since the indexer has no fallback
				// for an unknown name.
				var keep = new HashSet<string>(sections.Select(s => JsonNames[s]), StringComparer.Ordinal);
				// Components always bring connectionRules with them, and findingCounts goes with
				// the findings below.
				if (keep.Contains("components")) keep.Add("connectionRules");
				foreach (var remove in JsonNames.Values.Where(n => !keep.Contains(n) && node.ContainsKey(n)).ToList()) node.Remove(remove);
				if (!keep.Contains("consistencyFindings")) node.Remove("findingCounts");
				// With sections null, named stays empty: any section may be dropped whole and no
				// list is ever shortened.
				named.UnionWith(keep);
			}
			// Sections nobody named go whole, largest first
			while (node.ToJsonString(ToolJson.Options).Length > maxChars)
			{
				// The largest unnamed section by serialised length is dropped next; ties keep
				// JsonNames order.
				string biggest = JsonNames.Values.Where(n => node.ContainsKey(n) && !named.Contains(n)).OrderByDescending(n => node[n]?.ToJsonString(ToolJson.Options).Length ?? 0).FirstOrDefault();
				// Once only named sections are left the loop stops, even if the text is still over
				// the budget.
				if (biggest is null) break;
				node.Remove(biggest);
				// The caller-facing section name is recorded, e.g. "findings" rather than
				// consistencyFindings.
				notes.Add(JsonNames.First(kv => kv.Value == biggest).Key);
			}

			// List cutting runs at most 200 passes, and only when the caller named sections.
			int steps = 0;
			while (named.Count > 0 && node.ToJsonString(ToolJson.Options).Length > maxChars && steps++ < 200)
			{
				var longest = LongestList(node, named);
				if (longest is null) break;
				var (section, path, list) = longest.Value;
				int all = list.Count;
				int over = node.ToJsonString(ToolJson.Options).Length - maxChars;
				// Keeps the share of the list that removing the excess would leave, e.g. 10 items
				// in 1000 characters with 300 over keeps 7; at least one item is kept, at least
				// one is removed, and never more than 90 percent is removed at once.
				int keepCount = Math.Max(1, Math.Min(all - 1, (int)Math.Floor(all * (1 - Math.Min(0.9, over / (double)Math.Max(1, list.ToJsonString(ToolJson.Options).Length))))));
				// Items are removed from the end, so the leading items of each list survive.
				for (int i = all - 1; i >= keepCount; i--) list.RemoveAt(i);
				string label = section + '.' + path;
				string note = label + ": " + keepCount.ToString(CultureInfo.InvariantCulture) + " of " + all.ToString(CultureInfo.InvariantCulture) + " kept";
				// When the same list is cut again its entry is rewritten, keeping the first total,
				// e.g. "7 of 10 kept" cut to 4 becomes "4 of 10 kept".
				int at = noView.FindIndex(c => c.StartsWith(label + ": ", StringComparison.Ordinal));
				if (at >= 0)
				{
					string original = noView[at].Substring(noView[at].IndexOf(" of ", StringComparison.Ordinal) + 4).Split(' ')[0];
					noView[at] = label + ": " + keepCount.ToString(CultureInfo.InvariantCulture) + " of " + original + " kept";
				}
				else noView.Add(note);
			}

			// Re-serialised and re-parsed, so the caller's result never shares nodes with the tree built above
			using var final = JsonDocument.Parse(node.ToJsonString(ToolJson.Options));
			// The root is cloned because the JsonDocument is disposed when the method returns.
			return (final.RootElement.Clone(), notes, noView);
		}

		/// <summary>The longest list anywhere in a named section's subtree that still holds more than one item, with its dotted path.</summary>
		static (string Section, string Path, JsonArray List)? LongestList(JsonObject root, HashSet<string> sections)
		{
			(string Section, string Path, JsonArray List)? best = null;
			// Only a strictly longer list replaces the best, so ties keep the first found, with
			// sections visited in ordinal order.
			int bestLength = 0;
			foreach (string name in sections.Where(root.ContainsKey).OrderBy(n => n, StringComparer.Ordinal))
			{
				void Walk(JsonNode n, string path)
				{
					// The walk descends only through objects; lists nested inside lists are not
					// searched.
					if (n is JsonObject o) { foreach (var child in o) Walk(child.Value, path.Length == 0 ? child.Key : path + '.' + child.Key); return; }
					if (n is JsonArray a && a.Count > 1)
					{
						int length = a.ToJsonString(ToolJson.Options).Length;
						// A section that is itself a list is reported with the path "(list)".
						if (length > bestLength) { bestLength = length; best = (name, path.Length == 0 ? "(list)" : path, a); }
					}
				}
				Walk(root[name], string.Empty);
			}
			return best;
		}

		/// <summary>An empty wanted role matches any role.</summary>
		internal static bool RoleMatches(string want, string have) => string.IsNullOrWhiteSpace(want) || string.Equals(want, have, StringComparison.OrdinalIgnoreCase);

		/// <summary>Suggests the connection for a pair of members by their section families, from a profile's learned connection rules. Never invents one the model does not show: with no near joint it says so and names what to do instead.</summary>
		public static (LearnedConnectionSuggestionDto Suggestion, string Sentence) SuggestConnection(DesignProfile profile, string primaryProfile, string secondaryProfile, string primaryRole, string secondaryRole)
		{
			// Without connection rules there is nothing to suggest from, so the call throws.
			List<ConnectionRule> all = profile.ConnectionRules?.Rules ?? throw new InvalidOperationException("This profile has no connectionRules (its components section was not learned). Learn the model again with sections including components.");
			// Keeps rules with a secondary role, at least one joint and matching roles, scored by
			// the sum of both profile distances.
			var rules = all.Where(r => r.SecondaryRole.Length > 0 && r.Joints > 0 && RoleMatches(primaryRole, r.PrimaryRole) && RoleMatches(secondaryRole, r.SecondaryRole)).Select(r => (Rule: r, Distance: DesignRules.ProfileDistance(primaryProfile, r.PrimaryProfile) + DesignRules.ProfileDistance(secondaryProfile, r.SecondaryProfile))).ToList();
			var exact = rules.Where(c => c.Distance == 0).ToList();
			string closeness = exact.Count > 0 ? "exact" : "nearest";
			// With exact matches all of them are used; otherwise up to five with distance under
			// 10, closest then most joints; either set is then ordered by total component uses, so
			// best[0] is not always the closest rule.
			List<(ConnectionRule Rule, double Distance)> best = (exact.Count > 0
				? exact
				: rules.Where(c => c.Distance < 10).OrderBy(c => c.Distance).ThenByDescending(c => c.Rule.Joints).Take(5).ToList())
				.OrderByDescending(c => c.Rule.Components.Sum(x => x.Count)).ThenByDescending(c => c.Rule.Joints).ToList();
			if (best.Count == 0) closeness = "none";
			// Each rule's components are enriched with up to 25 labelled shared attributes of the
			// profile's component type with the same key.
			Models.SuggestedRuleDto MakeRule((ConnectionRule Rule, double Distance) c) => new(c.Rule.PrimaryRole, c.Rule.PrimaryProfile, c.Rule.SecondaryRole, c.Rule.SecondaryProfile, DesignRules.Round(c.Distance, 3), c.Rule.Joints, c.Rule.WithoutComponent, c.Rule.Components.Select(rc =>
			{
				var t = profile.Components?.Types.FirstOrDefault(t => DesignRules.ComponentKey(t.Name, t.Number) == DesignRules.ComponentKey(rc.Name, rc.Number));
				return new SuggestedComponentDto(rc.Name, rc.Number, rc.Count, rc.ExampleIds, rc.PlateThickness, rc.Bolts, t?.SharedAttributes.Where(a => a.Label is not null).Take(25).ToList() ?? new List<SharedAttribute>());
			}).ToList());
			// The same pair the other way round: the secondary member as the primary
			var reversed = all.Where(r => r.SecondaryRole.Length > 0 && r.Joints > 0 && RoleMatches(primaryRole, r.SecondaryRole) && RoleMatches(secondaryRole, r.PrimaryRole) && DesignRules.ProfileDistance(primaryProfile, r.SecondaryProfile) == 0 && DesignRules.ProfileDistance(secondaryProfile, r.PrimaryProfile) == 0 && !exact.Any(e => e.Rule == r)).OrderByDescending(r => r.Components.Sum(x => x.Count)).ThenByDescending(r => r.Joints).Select(r => MakeRule((r, 0))).ToList();
			// The joint recipes of this very pair, in either order, by the component they used
			List<(string Name, int Count)> recipes = (profile.JointRecipes?.Recipes ?? new List<JointRecipe>())
				.Where(r => r.SecondaryRole.Length > 0 && !r.Component.StartsWith("none", StringComparison.Ordinal) && r.Component.Length > 0 && (DesignRules.ProfileDistance(primaryProfile, r.PrimaryProfile) == 0 && DesignRules.ProfileDistance(secondaryProfile, r.SecondaryProfile) == 0 || DesignRules.ProfileDistance(primaryProfile, r.SecondaryProfile) == 0 && DesignRules.ProfileDistance(secondaryProfile, r.PrimaryProfile) == 0))
				.GroupBy(r => r.Component, StringComparer.Ordinal).Select(g => (Name: g.Key, Count: g.Sum(r => r.Count))).OrderByDescending(x => x.Count).ToList();

			// Reads the rule's first component, so it is called only when the top rule has one.
			string Describe((ConnectionRule Rule, double Distance) c)
			{
				string parts = string.Format(", mostly with {0} ({1})", DesignRules.ComponentLabel(c.Rule.Components[0].Name, c.Rule.Components[0].Number), c.Rule.Components[0].Count);
				if (c.Rule.Components[0].PlateThickness is double plate) parts += ", " + DesignRules.F(plate) + " mm plate";
				if (c.Rule.Components[0].Bolts is string bolts) parts += ", " + bolts;
				return parts + ".";
			}
			string sentence;
			// No candidate rule at all gives a sentence pointing to other tools and an empty rule
			// list.
			if (closeness == "none")
			{
				sentence = "The profile has no joint of " + primaryProfile + " with " + secondaryProfile + ", and none of the same profile families. Search the installation's components with obdedor_find_component_types, or obdedor_suggest_connection on the joint.";
			}
			else
			{
				SuggestedRuleDto top = MakeRule(best[0]);
				SuggestedComponentDto first = top.Components.FirstOrDefault();
				SuggestedRuleDto other = reversed.FirstOrDefault(r => r.Components.Count > 0);
				string how;
				// The explanation falls back in order: the top rule's own component, a reversed
				// rule with components, the joint recipes of these members, then none.
				if (first is not null) how = Describe(best[0]);
				else if (closeness == "exact" && other is not null) how = ", without a component in that order. The other way round (" + other.PrimaryProfile + " as the primary, the " + other.SecondaryProfile + "'s end at it; " + other.Joints + " joint(s)) it used " + string.Join(", ", other.Components.Take(3).Select(c => DesignRules.ComponentLabel(c.Name, c.Number) + " (" + c.Count + ')')) + (other.WithoutComponent > 0 ? " and nothing at " + other.WithoutComponent : string.Empty) + ".";
				else if (closeness == "exact" && recipes.Count > 0) how = ", without a component by the connection rules, but the joint recipes of these members used " + string.Join(", ", recipes.Take(3).Select(c => c.Name + " (" + c.Count + ')')) + ".";
				else how = ", never with a component.";
				// The components whose notes are looked up come from the top rule, else from the
				// reversed rule.
				IReadOnlyList<SuggestedComponentDto> components = first is not null ? top.Components : (other?.Components ?? Array.Empty<SuggestedComponentDto>());
				// A non-null ComponentNote for any of these components or recipe components
				// switches the ending to the rebuild advice.
				List<string> notes = components.Select(c => DesignRules.ComponentLabel(c.Name, c.Number)).Concat(recipes.Select(c => c.Name)).Distinct(StringComparer.Ordinal).Select(n => JointRecipeAdvisor.ComponentNote(profile, n, null)).Where(n => n is not null).Distinct(StringComparer.Ordinal).ToList();
				// Recipe profiles come from the reversed rule only when the top rule has no
				// component and a reversed rule exists.
				string recipeName = first is not null || other is null ? top.PrimaryProfile : other.PrimaryProfile;
				string recipeSecondary = first is not null || other is null ? top.SecondaryProfile : other.SecondaryProfile;
				sentence = (closeness == "exact" ? string.Format("This office connected {0} with {1} {2} time(s)", primaryProfile, secondaryProfile, top.Joints) : string.Format("No joint of exactly {0} with {1}; the nearest pair is {2} with {3} ({4} joint(s))", primaryProfile, secondaryProfile, top.PrimaryProfile, top.SecondaryProfile, top.Joints)) + how + (notes.Count > 0 ? " " + string.Join("; ", notes) + ": " + (notes.Count == 1 ? "it cannot be inserted where it does" : "they cannot be inserted where they do") + " not exist; obdedor_design_profile suggest kind=joint primaryProfile=" + recipeName + " secondaryProfile=" + recipeSecondary + " drafts how to rebuild the joint with this server's builders." : " typicalSettings are the attribute values most of those instances share; obdedor_insert_component takes them as attributes, or save one placed instance with obdedor_save_connection fromComponent and apply it.")
					+ (closeness == "nearest" ? " The sizes differ, so check plate sizes and bolt rows for the new section." : string.Empty);
			}
			// Reversed rules are set only when there are some, else left null.
			var dto = new LearnedConnectionSuggestionDto(closeness, primaryProfile, secondaryProfile, best.Select(MakeRule).ToList()) { ReversedRules = reversed.Count > 0 ? reversed : null };
			return (dto, sentence);
		}

		/// <summary>For a member's task, the profile this model used: the item rule against the task's span, else the widest section the role has.</summary>
		public static (ProfileSuggestionDto Suggestion, string Sentence) SuggestProfile(DesignProfile profile, string role, double spanMm, string family)
		{
			// Without a members section there is nothing to suggest from, so the call throws.
			List<RoleStats> all = profile.Members?.Roles ?? throw new InvalidOperationException("This profile has no members section. Learn the model again with sections including members.");
			// An exact role name match is preferred; otherwise the combined stats for the role are
			// used.
			RoleStats roleStats = all.FirstOrDefault(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase)) ?? LearnRoles.Combined(profile.Members, role);
			// An unknown role returns an empty suggestion listing the roles that were learned.
			if (roleStats is null) return (new ProfileSuggestionDto(role, spanMm, family, Array.Empty<ProfileCandidateDto>(), null), "The profile has no " + role + " members (roles learned: " + string.Join(", ", all.Select(r => r.Role)) + ").");

			// The span band is plus or minus 15 percent, e.g. 6000 mm gives 5100 to 6900; a
			// histogram bucket at 5000 counts because 5000 + 250 exceeds 5100.
			double low = spanMm * 0.85, high = spanMm * 1.15;
			// Family first, then how many fall near the span, then most used
			var candidates = roleStats.Profiles
				.Where(p => family is null || string.Equals(p.Family, family, StringComparison.OrdinalIgnoreCase) || p.Profile.StartsWith(family, StringComparison.OrdinalIgnoreCase))
				.Select(p => { int inRange = p.LengthHistogram.Where(b => b.Value + 250 > low && b.Value <= high).Sum(b => b.Count); bool spans = p.MaxLengthMm is double max && max >= spanMm * 0.95; return (p, inRange, spans, note: inRange > 0 ? inRange + " of " + p.Count + " at " + DesignRules.Length(low) + '-' + DesignRules.Length(high) : spans ? "used up to " + DesignRules.Length(p.MaxLengthMm.Value) + ", none near this span" : "only up to " + DesignRules.Length(p.MaxLengthMm ?? 0)); })
				.Where(x => x.inRange > 0 || x.spans)
				.OrderByDescending(x => x.inRange).ThenByDescending(x => x.p.Count).Take(8)
				.Select(x => new ProfileCandidateDto(x.p.Profile, x.p.Count, x.inRange, x.p.MinLengthMm, x.p.MaxLengthMm, x.p.HeightMm, x.p.MedianSpanToDepth, x.p.Materials.Take(3).ToList(), x.p.ExampleIds, x.note))
				.ToList();

			// The slenderness the model keeps: the median span/depth, weighted by count
			double? pooled = DesignRules.Quantile(roleStats.Profiles.Where(p => p.MedianSpanToDepth is > 0).SelectMany(p => Enumerable.Repeat(p.MedianSpanToDepth!.Value, p.Count)).OrderBy(r => r).ToList(), 0.5);
			// Depth is suggested only for beams with a positive pooled ratio, e.g. span 6000 at a
			// median of 20 gives 300 mm.
			double? depthForSpan = role == "beam" && pooled is > 0 ? (double?)DesignRules.Round(spanMm / pooled.Value, 0) : null;
			// With no candidate the sentence names the longest length the role's profiles reached
			// instead.
			string sentence = candidates.Count == 0
				? "No " + role + " profile in this model is used at " + DesignRules.Length(spanMm) + " or longer" + (roleStats.Profiles.Count > 0 ? " (the longest is " + DesignRules.Length(roleStats.Profiles.Max(p => p.MaxLengthMm ?? 0)) + ")." : ".")
				: "For a " + role + " of " + DesignRules.Length(spanMm) + " this model used " + candidates[0].Profile + " (" + candidates[0].Note + ")" + (candidates.Count > 1 ? "; also " + string.Join(", ", candidates.Skip(1).Take(3).Select(c => c.Profile + " (" + c.Note + ")")) : string.Empty) + ".";
			if (depthForSpan is not null) sentence += " The model's beams run at a median span/depth of " + DesignRules.F(DesignRules.Round(pooled!.Value, 1)) + ", which gives about " + DesignRules.F(depthForSpan.Value) + " mm depth for this span.";
			sentence += " This is what the office used, not a design check: the engineer sizes members from loads.";
			return (new ProfileSuggestionDto(role, spanMm, family, candidates, depthForSpan), sentence);
		}

		public static (BoltSuggestionDto Suggestion, string Sentence) SuggestBolts(DesignProfile profile)
		{
			BoltsSection bolts = profile.Bolts ?? throw new InvalidOperationException("This profile has no bolts section. Learn the model again with sections including bolts.");
			// The first assembly is taken as the most used one.
			BoltAssemblyStats main = bolts.Assemblies.FirstOrDefault();
			// No assembly or no bolt groups returns a null suggestion with a sentence.
			if (main is null || bolts.Groups == 0) return (null, "The profile has no bolt groups.");
			// The main assembly's share of all groups, e.g. 30 of 40 is 0.75, shown as 75 percent.
			double share = DesignRules.Round(main.Groups / (double)bolts.Groups, 2);
			double? tolerance = main.Tolerances.FirstOrDefault()?.Value;
			// Ties between site and shop counts go to site.
			string type = main.Site >= main.Shop ? "site" : "shop";
			// Up to five assemblies after the main one are listed as alternatives.
			var dto = new BoltSuggestionDto(main.Standard, main.Size, main.Groups, share, tolerance, main.HoleTypes.FirstOrDefault()?.Value, type, bolts.Assemblies.Skip(1).Take(5).ToList());
			string sentence = string.Format("{0} in {1} of {2} bolt groups ({3}%)", DesignRules.BoltLabel(main.Size, main.Standard), main.Groups, bolts.Groups, (int)Math.Round(share * 100))
				+ (tolerance is null ? string.Empty : ", hole tolerance " + DesignRules.F(tolerance.Value) + " mm")
				+ ", mostly " + type + " bolts. Set them once for this project with obdedor_project_standards(action=set, standards: {boltStandard: \"" + main.Standard + "\", boltSize: " + DesignRules.F(main.Size) + (tolerance is null ? string.Empty : ", boltTolerance: " + DesignRules.F(tolerance.Value)) + "}) so the builders use them; the user decides.";
			return (dto, sentence);
		}
	}
}
