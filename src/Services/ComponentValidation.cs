/*
 * Checks and normalizes the arguments of component tool calls without touching a model, throwing
 * ModelEditValidationException at the first problem. BuildInsertSpec is the insert entry point: it
 * resolves kind, name, number and attribute file, parses attribute values with ParseAttributes and
 * TryIntValue, then branches by kind. Components go through ParseComponentInputs, details and
 * connections get normalized primaries, and connections also get distinct secondaries. The result
 * is a ComponentInsertSpec. RefuseForKind rejects parameters that belong to another kind, and
 * separate helpers build refusal wording for removal and boolean cut calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
	// Validation of obdedor_create_component and related component tools.
	// Pure logic (no model handles), so it can be tested without a live Tekla session.
	//   - number == -100000 is the plug-in ("Any Component") form.
	public static class ComponentValidation
	{
		/// <summary>
		/// Caps primaryGuid/primaryGuids in BuildInsertSpec, where it is passed to NormalizeGuids
		/// and quoted in the error text.
		/// </summary>
		public const int MaxInsertTargets = 100;
		/// <summary>
		/// Default cap of ParseAttributes when no larger limit is passed.
		/// </summary>
		public const int MaxAttributes = 200;
		// Inserting a component may carry more attribute values than other calls.
		public const int MaxInsertAttributes = 1000;
		/// <summary>
		/// Applies only to string-typed attributes. Int and double values are bounded by their
		/// parsers instead.
		/// </summary>
		public const int MaxStringAttributeLength = 4000; // sanity cap on inline string values
		/// <summary>
		/// Checked in BuildInsertSpec before secondaries are normalized, so an oversized list is
		/// refused before any duplicate check.
		/// </summary>
		public const int MaxSecondaries = 10;
		/// <summary>
		/// Enforced by ParseComponentInputs for kind "component" only.
		/// </summary>
		public const int MaxInputItems = 10; // a component input: 1-10 items
		/// <summary>
		/// Enforced separately for each points input in ParseComponentInputs.
		/// </summary>
		public const int MaxInputPolygonPoints = 99; // a polygon part: 1-99 points
		public const int MaxListObjects = 500;       // per obdedor_list_components call
		public const int MaxComponentsPerObject = 200;
		public const int MaxListedComponents = 2000;
		public const int MaxRemovals = 10000;        // per obdedor_remove_components call
		public const int MaxCutTargets = 500;        // per obdedor_boolean_cut call

		// number == -1 is the "Custom Component" number; a standard component/connection/detail
		// carries a positive number.
		public const int CustomComponentNumber = -1;
		// -100000 is the plug-in number.
		public const int PluginComponentNumber = -100000;

		/// <summary>
		/// Kept lowercase because BuildInsertSpec compares the resolved kind against "component"
		/// and "detail" with exact string equality.
		/// </summary>
		public static readonly string[] Kinds = { "component", "detail", "connection" };

		/// <summary>
		/// The canonical casing returned by OptionalEnum is what the switch in ParseAttributes
		/// matches. "string" reaches the default branch.
		/// </summary>
		public static readonly string[] AttributeTypes = { "string", "int", "double" };

		/// <summary>
		/// Canonical casing returned for positionType. It is refused for kind "component".
		/// </summary>
		public static readonly string[] PositionTypeValues =
		{
			"MIDDLE_PLANE", "BOX_PLANE", "COLLISION_PLANE", "END_END_PLANE", "GUSSET_PLANE",
		};

		/// <summary>
		/// Canonical casing returned for autoDirectionType. It is refused for kind "component".
		/// </summary>
		public static readonly string[] AutoDirectionTypeValues =
		{
			"AUTODIR_NA", "AUTODIR_BASIC", "AUTODIR_DIAGONAL", "AUTODIR_SPLICE",
			"AUTODIR_DETAIL", "AUTODIR_GLOBAL_Z", "AUTODIR_SEATING", "AUTODIR_PRIMARY_X",
			"AUTODIR_FROM_ATTRIBUTE_FILE",
		};

		/// <summary>
		/// Accepted only for kind "detail". Both other kinds refuse it.
		/// </summary>
		public static readonly string[] DetailTypeValues = { "END", "INTERMEDIATE", "INTERMEDIATE_REVERSE" };

		// ---- wording ----

		// Refusal when guids are given for removal without a component name.
		public static string GuidsWithoutNameRefusal(
			int given,
			IReadOnlyList<string> componentIds,
			IReadOnlyList<string> componentsDescribed,
			int others,
			IReadOnlyList<string> missing)
		{
			// Shows at most ten descriptions. With 13 descriptions the text lists the first ten,
			// then "; ...and 3 more".
			string parts = string.Join("; ", componentsDescribed.Take(10).ToArray())
				+ (componentsDescribed.Count > 10 ? "; ...and " + (componentsDescribed.Count - 10).ToString(CultureInfo.InvariantCulture) + " more" : string.Empty);
			// Renders the ids as the parameter name followed by a bracketed list of quoted values.
			// Beyond ten ids it ends with ", ...".
			string ids = "componentIdentifiers=["
				+ string.Join(", ", componentIds.Take(10).Select(i => "\"" + i + "\"").ToArray())
				+ (componentIds.Count > 10 ? ", ..." : string.Empty) + "]";
			// Empty when nothing was missing, so no "Not found" sentence is added.
			string notFound = missing.Count == 0 ? string.Empty
				: " Not found: " + string.Join(", ", missing.Take(10).ToArray()) + (missing.Count > 10 ? ", ..." : string.Empty) + ".";

			// Every given guid turned out to be a component. The message points to
			// componentIdentifiers and does not append the not-found list.
			if (componentIds.Count > 0 && componentIds.Count == given)
			{
				return "guids holds " + Count(componentIds.Count, "component") + ", not parts: " + parts + ". "
					+ "guids (with name) removes the components ATTACHED to parts; to remove these components themselves pass them as " + ids + " (dryRun=true to review, then confirm=true). Nothing was removed.";
			}

			// Mixed input: some guids are components and the rest are parts or were not found.
			if (componentIds.Count > 0)
			{
				return "name is required with guids, and " + componentIds.Count.ToString(CultureInfo.InvariantCulture) + " of the " + given.ToString(CultureInfo.InvariantCulture) + " guids are components, not parts: " + parts + ". "
					+ "Remove components themselves with " + ids + "; remove the components attached to parts with guids (the parts only) and name (and optionally number)." + notFound + " Nothing was removed.";
			}

			// No guid was a component. The count of other objects is pluralized by Count.
			return "name is required with guids: give the name (and optionally number) of the components attached to these " + Count(others, "object") + " to remove, or pass component GUIDs in componentIdentifiers (obdedor_list_components lists them)." + notFound + " Nothing was removed.";
		}

		/// <summary>
		/// Appends "s" unless n is exactly 1, so 0 gives "0 components" and 1 gives "1 component".
		/// </summary>
		private static string Count(int n, string what) => n.ToString(CultureInfo.InvariantCulture) + " " + what + (n == 1 ? string.Empty : "s");

		// The confirm=true self-guard wording for obdedor_boolean_cut.
		public static string BooleanCutRefusal(bool deleteCutter) =>
			deleteCutter
				? "Refusing to cut (with deleteCutter=true) without confirm=true: the cuts permanently subtract material from every target and the cutter part would also be deleted afterwards. Review with dryRun=true, then call again with confirm=true."
				: "Refusing to cut without confirm=true: the cuts permanently subtract material from every target part; commit=false only leaves them pending (not yet drawn), it does NOT undo them. Review with dryRun=true, then call again with confirm=true.";

		// Attribute / option int parser: accepts an int, a numeric string, or - for on/off
		// fields - yes/no / true/false / on/off / y / n. Culture-independent.
		public static bool TryIntValue(string raw, bool yesNoWords, out int value)
		{
			// Null is treated as empty text. Empty text fails every branch, so the result is false
			// with value 0.
			string trimmed = (raw ?? string.Empty).Trim();
			// Only a leading sign is allowed, so "-5" gives -5, while "1,000" fails here and in
			// the double branch.
			if (int.TryParse(trimmed, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value))
			{
				return true;
			}

			double d;
			// Accepts whole-valued decimal or exponent forms: "3.0" gives 3 and "1e3" gives 1000,
			// but "2.5" fails the 1e-9 tolerance. The magnitude bound keeps the cast within int
			// range.
			if (double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
				&& !double.IsNaN(d) && !double.IsInfinity(d)
				&& Math.Abs(d - Math.Round(d)) < 1e-9
				&& Math.Abs(d) <= int.MaxValue)
			{
				// Rounding rather than truncating, so 2.9999999999 becomes 3, not 2.
				value = (int)Math.Round(d);
				return true;
			}

			// Word forms are accepted only when requested. ParseAttributes requests them for every
			// int attribute.
			if (yesNoWords)
			{
				// Lowercased invariantly, so "YES", "On" and "N" all match.
				switch (trimmed.ToLowerInvariant())
				{
					case "yes": case "true": case "on": case "y": value = 1; return true;
					case "off": case "no": case "false": case "n": value = 0; return true;
				}
			}

			// Gives value a defined 0 on every failure path.
			value = 0;
			return false;
		}

		// ---- validators ----

		public static string ParseKind(string kind)
		{
			// OptionalEnum returns null only for blank input and throws on unknown values, so null
			// here means kind was omitted.
			string validated = OptionalEnum(kind, Kinds, "kind");
			if (validated == null)
			{
				throw new ModelEditValidationException("kind is required: one of " + string.Join(", ", Kinds) + ".");
			}
			// The candidates in Kinds are already lowercase, so this leaves the canonical value
			// unchanged.
			return validated.ToLowerInvariant();
		}

		// A positive number is a standard system component/connection/detail; -1 is the
		// "Custom Component"; -100000 is the plug-in form.
		public static void ValidateNumber(int number)
		{
			// Accepts 1 and above, -1 and -100000. Zero and every other negative, such as -2, fall
			// through to the exception.
			if (number > 0 || number == CustomComponentNumber || number == PluginComponentNumber)
			{
				return;
			}

			throw new ModelEditValidationException(
				"number " + number + " is not valid: use the positive number of a system component/connection/detail, " + CustomComponentNumber
				+ " for a custom component, or " + PluginComponentNumber + " for a plug-in.");
		}

		// Case-insensitive match against the canonical allowed values -> canonical casing.
		public static string OptionalEnum(string value, string[] allowed, string name)
		{
			// Blank or whitespace-only input counts as "not given" and is not treated as an error.
			if (string.IsNullOrWhiteSpace(value))
			{
				return null;
			}

			string trimmed = value.Trim();
			foreach (string candidate in allowed)
			{
				// Returns the array's own casing, so " box_plane " becomes "BOX_PLANE" after
				// trimming.
				if (string.Equals(candidate, trimmed, StringComparison.OrdinalIgnoreCase))
				{
					return candidate;
				}
			}

			throw new ModelEditValidationException("Invalid " + name + " '" + trimmed + "'. Allowed values: " + string.Join(", ", allowed) + ".");
		}

		// ---- attributes ----

		public static List<ParsedComponentAttribute> ParseAttributes(IReadOnlyList<ComponentAttributeDto> attributes, int max = MaxAttributes)
		{
			// A null list gives an empty result rather than an error. An empty list also returns
			// empty, because the loop never runs.
			List<ParsedComponentAttribute> parsed = new List<ParsedComponentAttribute>();
			if (attributes == null)
			{
				return parsed;
			}

			// The count is checked before any item is parsed.
			if (attributes.Count > max)
			{
				throw new ModelEditValidationException("At most " + max + " attributes per call (got " + attributes.Count + ").");
			}

			// Names are compared ordinally after trimming, so " a" and "a" collide but "A" and "a"
			// are both accepted.
			HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
			for (int i = 0; i < attributes.Count; i++)
			{
				ComponentAttributeDto raw = attributes[i];
				if (raw == null)
				{
					throw new ModelEditValidationException("attributes[" + i + "] is null.");
				}

				string name = raw.Name == null ? null : raw.Name.Trim();
				if (string.IsNullOrEmpty(name))
				{
					throw new ModelEditValidationException("attributes[" + i + "].name must not be empty.");
				}
				if (!seen.Add(name))
				{
					throw new ModelEditValidationException("Attribute '" + name + "' is given more than once.");
				}

				// Checked here because OptionalEnum would return null for a blank type, and the
				// switch default would then silently treat the value as a string.
				if (string.IsNullOrWhiteSpace(raw.Type))
				{
					throw new ModelEditValidationException("attributes[" + i + "] ('" + name + "'): type is required: string, int or double.");
				}
				string type = OptionalEnum(raw.Type, AttributeTypes, "attributes[" + i + "].type ('" + name + "')");

				// The raw value stays untrimmed. Only the int and double parsers trim it, and
				// string values keep their whitespace.
				string value = raw.Value;
				if (value == null)
				{
					// Null is refused but "" is allowed, so an empty string attribute can still be
					// set.
					throw new ModelEditValidationException("attributes[" + i + "] ('" + name + "'): value is required (use \"\" for an empty string).");
				}

				switch (type)
				{
					case "int":
						int intValue;
						// Word forms are enabled, so "yes" stores 1 and "off" stores 0 alongside
						// the original text.
						if (!TryIntValue(value, true, out intValue))
						{
							throw new ModelEditValidationException("attributes[" + i + "] ('" + name + "'): '" + value + "' is not a valid int (a whole number, or yes/no, true/false for an on/off field).");
						}
						parsed.Add(new ParsedComponentAttribute(name, type, value, null, intValue, 0));
						break;

					case "double":
						double doubleValue;
						// Invariant culture: "1.5" parses, "1,5" does not. "NaN" and "Infinity"
						// parse but are then refused.
						if (!double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue)
							|| double.IsNaN(doubleValue) || double.IsInfinity(doubleValue))
						{
							throw new ModelEditValidationException("attributes[" + i + "] ('" + name + "'): '" + value + "' is not a valid finite double (use '.' as decimal separator).");
						}
						parsed.Add(new ParsedComponentAttribute(name, type, value, null, 0, doubleValue));
						break;

					default:
						// Length is counted on the untrimmed value in UTF-16 characters.
						if (value.Length > MaxStringAttributeLength)
						{
							throw new ModelEditValidationException("attributes[" + i + "] ('" + name + "'): string value is longer than " + MaxStringAttributeLength + " characters.");
						}
						parsed.Add(new ParsedComponentAttribute(name, type, value, value, 0, 0));
						break;
				}
			}

			return parsed;
		}

		// ---- targets / secondaries ----

		// Identifiers normalized like the insert targets, then refused on duplicates.
		public static List<string> RequireDistinctGuids(IReadOnlyList<string> guids, string name)
		{
			// Duplicates are compared case-insensitively after normalization. Guid "D" format is
			// lowercase hyphenated, so braced or uppercase spellings of the same GUID collide.
			HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			List<string> normalized = new List<string>();
			for (int i = 0; i < guids.Count; i++)
			{
				string id = NormalizeIdentifier(guids[i], name + "[" + i + "]");
				if (!seen.Add(id))
				{
					throw new ModelEditValidationException(name + "[" + i + "] " + id + " is listed more than once.");
				}
				normalized.Add(id);
			}
			return normalized;
		}

		// Object-id digits normalize to the decimal string, anything else to the hyphenated GUID form.
		private static string NormalizeIdentifier(string identifier, string name)
		{
			// Object ids are checked before Guid.Parse so that numeric ids keep their decimal
			// form. Any other text must parse as a GUID, or Guid.Parse throws FormatException.
			string trimmed = ModelEditValidation.RequireIdentifier(identifier, name);
			int objectId;
			return ModelEditValidation.IsObjectId(trimmed, out objectId)
				? objectId.ToString(CultureInfo.InvariantCulture)
				: Guid.Parse(trimmed).ToString("D");
		}

		// ---- inputs (components, obdedor_create_component kind="component") ----

		public static List<ComponentInputDto> ParseComponentInputs(IReadOnlyList<ComponentInputDto> inputs)
		{
			// Unlike ParseAttributes, a null or empty list is refused, because a component needs
			// at least one input.
			if (inputs == null || inputs.Count <= 0)
			{
				throw new ModelEditValidationException(
					"A component needs inputs: an ordered list of {\"guid\": \"...\"} or {\"points\": [{x, y, z}, ...]} items (1 to " + MaxInputItems + ").");
			}

			if (inputs.Count > MaxInputItems)
			{
				throw new ModelEditValidationException("A component input may have at most " + MaxInputItems + " items (got " + inputs.Count + ").");
			}

			List<ComponentInputDto> normalized = new List<ComponentInputDto>();
			for (int i = 0; i < inputs.Count; i++)
			{
				ComponentInputDto raw = inputs[i] ?? throw new ModelEditValidationException("inputs[" + i + "] is null.");

				// The tests are for null, not blank, so an empty guid string still counts as a
				// guid and goes to NormalizeIdentifier.
				bool isGuid = raw.Guid != null;
				bool isPoints = raw.Points != null;
				// Refuses both items being present and neither being present.
				if (isGuid == isPoints)
				{
					throw new ModelEditValidationException("inputs[" + i + "] must have exactly one of guid or points.");
				}

				if (isGuid)
				{
					normalized.Add(new ComponentInputDto(NormalizeIdentifier(raw.Guid, "inputs[" + i + "].guid"), null));
					continue;
				}

				IReadOnlyList<PointDto> points = raw.Points;
				// For example, 100 points or an empty points list is refused.
				if (points.Count < 1 || points.Count > MaxInputPolygonPoints)
				{
					throw new ModelEditValidationException("inputs[" + i + "].points must have 1 to " + MaxInputPolygonPoints + " points (1 point, 2 points, or a polygon of 3 or more); got " + points.Count + ".");
				}

				// The points go into a new list, so the result does not hold the caller's list
				// object. The PointDto elements themselves are the same references.
				List<PointDto> validated = new List<PointDto>();
				for (int p = 0; p < points.Count; p++)
				{
					ModelEditValidation.RequirePoint(points[p], "inputs[" + i + "].points[" + p + "]");
					validated.Add(points[p]);
				}

				normalized.Add(new ComponentInputDto(null, validated));
			}

			return normalized;
		}

		// ---- the whole call ----

		// Validates a full obdedor_create_component request and returns the normalized spec:
		// everything checkable without the live Tekla model.
		public static ComponentInsertSpec BuildInsertSpec(
			string kind,
			string name,
			int number,
			string attributesFile,
			IReadOnlyList<ComponentAttributeDto> attributes,
			IReadOnlyList<ComponentInputDto> inputs,
			string primaryGuid,
			IReadOnlyList<string> primaryGuids,
			IReadOnlyList<string> secondaryGuids,
			PointDto referencePoint,
			string positionType,
			string autoDirectionType,
			string detailType,
			PointDto upVector)
		{
			// Kind, name and number are checked first, so a bad kind is reported before a bad
			// name.
			string resolvedKind = ParseKind(kind);
			string resolvedName = ModelEditValidation.RequireText(name, "name");
			ValidateNumber(number);

			// A blank attributesFile defaults to "standard" before the file-name check runs.
			string resolvedFile = ModelEditValidation.OptionalText(attributesFile) ?? "standard";
			OutputPathValidation.RequireSimpleFileName(resolvedFile, "attributesFile");
			// Uses the larger insert cap of 1000 instead of the default 200.
			List<ParsedComponentAttribute> values = ParseAttributes(attributes, MaxInsertAttributes);

			// An empty list or blank text counts as absent, consistent with OptionalEnum's
			// handling of blanks.
			bool hasInputs = inputs != null && inputs.Count > 0;
			bool hasPrimaries = primaryGuids != null && primaryGuids.Count > 0;
			bool hasPrimary = !string.IsNullOrWhiteSpace(primaryGuid);
			bool hasSecondaries = secondaryGuids != null && secondaryGuids.Count > 0;
			// Enum values are validated before the kind branch, so an invalid value is reported
			// even when the kind would also refuse it.
			string normalizedPositionType = OptionalEnum(positionType, PositionTypeValues, "positionType");
			string normalizedAutoDirection = OptionalEnum(autoDirectionType, AutoDirectionTypeValues, "autoDirectionType");
			string normalizedDetailType = OptionalEnum(detailType, DetailTypeValues, "detailType");
			if (upVector != null)
			{
				ModelEditValidation.RequirePoint(upVector, "upVector");
			}

			// Branches that don't fill these lists leave them empty, so the spec never carries
			// null lists.
			List<ComponentInputDto> normalizedInputs = new List<ComponentInputDto>();
			List<string> normalizedTargets = new List<string>();
			List<string> normalizedSecondaries = new List<string>();
			if (resolvedKind == "component")
			{
				// Parameters for the other kinds are refused rather than silently ignored.
				RefuseForKind(resolvedKind,
					new ValueTuple<string, bool>("primaryGuid", hasPrimary),
					new ValueTuple<string, bool>("primaryGuids", hasPrimaries),
					new ValueTuple<string, bool>("secondaryGuids", hasSecondaries),
					new ValueTuple<string, bool>("referencePoint", referencePoint != null),
					new ValueTuple<string, bool>("positionType", normalizedPositionType != null),
					new ValueTuple<string, bool>("autoDirectionType", normalizedAutoDirection != null),
					new ValueTuple<string, bool>("detailType", normalizedDetailType != null),
					new ValueTuple<string, bool>("upVector", upVector != null));

				normalizedInputs = ParseComponentInputs(inputs);
			}
			else
			{
				// Detail and connection both take primaries instead of inputs.
				RefuseForKind(resolvedKind, new ValueTuple<string, bool>("inputs", hasInputs));

				// Refuses both primaryGuid and primaryGuids, and also neither.
				if (hasPrimary == hasPrimaries)
				{
					throw new ModelEditValidationException(
						"A " + resolvedKind + " needs exactly one of primaryGuid (one " + resolvedKind + ") or primaryGuids (one " + resolvedKind + " per primary part, max " + MaxInsertTargets + ").");
				}

				// A single primary is wrapped in an array so that it gets the same normalization
				// and cap as a list.
				normalizedTargets = hasPrimary
					? ModelEditValidation.NormalizeGuids(new string[] { primaryGuid }, MaxInsertTargets)
					: ModelEditValidation.NormalizeGuids(primaryGuids, MaxInsertTargets);

				if (resolvedKind == "detail")
				{
					RefuseForKind(resolvedKind, new ValueTuple<string, bool>("secondaryGuids", hasSecondaries));
					// With several primaries, the referencePoint is refused before the point
					// itself is validated.
					if (referencePoint != null)
					{
						if (normalizedTargets.Count > 1)
						{
							throw new ModelEditValidationException("referencePoint can only be given for a single primary; with several primaryGuids each detail uses its primary's coordinate system origin.");
						}
						ModelEditValidation.RequirePoint(referencePoint, "referencePoint");
					}
				}
				else
				{
					// A connection still allows positionType, autoDirectionType and upVector.
					RefuseForKind(resolvedKind,
						new ValueTuple<string, bool>("referencePoint", referencePoint != null),
						new ValueTuple<string, bool>("detailType", normalizedDetailType != null));

					// A null or empty secondaryGuids list lands here.
					if (!hasSecondaries)
					{
						throw new ModelEditValidationException("A connection needs secondaryGuids (1 to " + MaxSecondaries + " parts).");
					}
					if (secondaryGuids.Count > MaxSecondaries)
					{
						throw new ModelEditValidationException("A connection may have at most " + MaxSecondaries + " secondary parts (got " + secondaryGuids.Count + ").");
					}

					normalizedSecondaries = RequireDistinctGuids(secondaryGuids, "secondaryGuids");

					// Returns the first primary also listed as a secondary, using a
					// case-insensitive comparison. For example, primary "12" with secondaries
					// ["12","34"] names part 12.
					string overlap = normalizedTargets.FirstOrDefault(p => normalizedSecondaries.Contains(p, StringComparer.OrdinalIgnoreCase));
					if (overlap != null)
					{
						throw new ModelEditValidationException("Part " + overlap + " is both a primary and a secondary; a part cannot be connected to itself.");
					}
				}
			}

			// Carries the original number, referencePoint and upVector objects along with the
			// normalized values.
			return new ComponentInsertSpec(
				resolvedKind, resolvedName, number, resolvedFile, values,
				normalizedInputs, normalizedTargets, normalizedSecondaries,
				referencePoint, normalizedPositionType, normalizedAutoDirection, normalizedDetailType, upVector);
		}

		private static void RefuseForKind(string kind, params ValueTuple<string, bool>[] parameters)
		{
			// Collects every offending name, so one error can read "primaryGuid, upVector cannot
			// be used with kind 'component'."
			List<string> provided = parameters.Where(p => p.Item2).Select(p => p.Item1).ToList();
			if (provided.Count > 0)
			{
				throw new ModelEditValidationException(string.Join(", ", provided) + " cannot be used with kind '" + kind + "'.");
			}
		}
	}
}
