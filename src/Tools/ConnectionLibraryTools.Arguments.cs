using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools;

public sealed partial class ConnectionLibraryTools
{
    /// <summary>
    /// Adds the applied connection's details to a tool result as "libraryConnection": into the first text block that
    /// holds a JSON object (or a new text block when none does) and into an object-valued structured content.
    /// </summary>
    private static ModelContextProtocol.Protocol.CallToolResult Merge(
        ModelContextProtocol.Protocol.CallToolResult result, AppliedConnectionDto info)
    {
        JsonNode? payload = JsonSerializer.SerializeToNode(info, ResultJson);

        List<ModelContextProtocol.Protocol.ContentBlock> content = result.Content.ToList();
        bool merged = false;
        // Only the first text block holding a JSON object gets the details; later blocks are left
        // untouched even when they are objects too.
        for (int i = 0; i < content.Count && !merged; i++)
        {
            if (content[i] is not ModelContextProtocol.Protocol.TextContentBlock t) continue;
            JsonObject? o = TryObject(t.Text);
            if (o is null) continue;
            // Each target gets its own DeepClone because a JsonNode can belong to only one parent;
            // reusing payload here and again in structured content would throw.
            o["libraryConnection"] = payload?.DeepClone();
            content[i] = new ModelContextProtocol.Protocol.TextContentBlock { Text = o.ToJsonString(ToolJson.Options) };
            merged = true;
        }

        // When no text block parses as a JSON object (plain text or error messages), the details
        // go into a new text block so they still reach the caller.
        if (!merged)
        {
            content.Add(new ModelContextProtocol.Protocol.TextContentBlock
            {
                Text = new JsonObject { ["libraryConnection"] = payload?.DeepClone() }.ToJsonString(ToolJson.Options),
            });
        }

        JsonElement? structured = result.StructuredContent;
        // Structured content that is missing, or is not an object (an array, say), is passed
        // through unchanged.
        if (structured is { ValueKind: JsonValueKind.Object })
        {
            if (JsonNode.Parse(structured.Value.GetRawText()) is JsonObject so)
            {
                so["libraryConnection"] = payload?.DeepClone();
                structured = JsonSerializer.SerializeToElement(so);
            }
        }

        // A new result is built rather than the old one changed in place; IsError is copied so a
        // failed insert still reads as failed.
        return new ModelContextProtocol.Protocol.CallToolResult
        {
            Content = content,
            StructuredContent = structured,
            IsError = result.IsError,
        };
    }

    /// <summary>
    /// Returns null both for text that is not JSON and for JSON that is not an object, so a caller
    /// can skip either kind the same way.
    /// </summary>
    private static JsonObject? TryObject(string text)
    {
        try
        {
            return JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static JsonElement ArgumentsFrom(ComponentLibrarySnapshot snapshot, ConnectionLibraryEntry entry, List<string> notes)
    {
        if (string.IsNullOrWhiteSpace(snapshot.Name))
        {
            throw new ArgumentException(
                $"The component {snapshot.Id} has no name, so it could not be inserted again by name.");
        }

        // The 1000 limit matches the cap passed to ParseAttributes below, so an entry that is
        // saved can also be inserted.
        if (snapshot.Attributes.Count > 1000)
        {
            throw new ArgumentException(
                $"The connection stores {snapshot.Attributes.Count} attributes; obdedor_insert_component takes at most " +
                $"{1000}. " +
                "Save its settings in Tekla's dialog as an attribute file, then save the entry with tool " +
                "obdedor_insert_component and that attributesFile.");
        }

        // These checks run before anything is put in args, so a snapshot with a bad number,
        // attribute or up vector fails with the validator's message, not at apply.
        ComponentValidation.ValidateNumber(snapshot.Number);

        // `standard` inserts the component's own default attribute file, so the entry saves only the attributes the
        // connection holds and leaves the rest to come from the component itself.
        OutputPathValidation.RequireSimpleFileName("standard", "attributesFile");
        ComponentValidation.ParseAttributes(snapshot.Attributes, 1000);

        if (snapshot.UpVector is not null)
        {
            ModelEditValidation.RequirePoint(snapshot.UpVector, "upVector");
        }

        Dictionary<string, object?> args = new(StringComparer.Ordinal)
        {
            ["name"] = snapshot.Name,
            ["number"] = snapshot.Number,
            ["attributesFile"] = "standard",
            ["attributes"] = snapshot.Attributes.Select(a => new Dictionary<string, string>
            {
                ["name"] = a.Name,
                ["value"] = a.Value,
                ["type"] = a.Type,
            }).ToList(),
        };

        if (snapshot.PositionType is not null) args["positionType"] = snapshot.PositionType;
        if (snapshot.AutoDirectionType is not null) args["autoDirectionType"] = snapshot.AutoDirectionType;
        if (snapshot.UpVector is not null)
        {
            args["upVector"] = new Dictionary<string, double>
            {
                ["x"] = snapshot.UpVector.X,
                ["y"] = snapshot.UpVector.Y,
                ["z"] = snapshot.UpVector.Z,
            };
        }

        notes.Add(
            "attributesFile is 'standard': attributes the connection does not store (still at the component default) come " +
            "from the component's 'standard' settings on insert, as when it is applied from its dialog.");

        // The imported profiles are what each joint's profiles are checked against on apply. A profile the caller gave
        // explicitly wins.
        if (entry.PrimaryProfile is null && !string.IsNullOrWhiteSpace(snapshot.PrimaryProfile))
        {
            // A profile the caller gave wins, even an empty one, because the test is for null
            // rather than for blank text.
            entry.PrimaryProfile = snapshot.PrimaryProfile.Trim();
        }

        List<string> secondaryProfiles = snapshot.SecondaryProfiles
            .Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p.Trim()).ToList();
        if (entry.SecondaryProfile is null && secondaryProfiles.Count > 0)
        {
            // One secondary profile is recorded only when every secondary matches the first under
            // SameProfile; for example, two identical profiles give one value, while two different
            // ones give none and a note.
            if (secondaryProfiles.All(p => ConnectionLibrary.SameProfile(p, secondaryProfiles[0])))
            {
                entry.SecondaryProfile = secondaryProfiles[0];
            }
            else
            {
                notes.Add(
                    "Its secondary members have different profiles (" + string.Join(", ", secondaryProfiles) +
                    "), so no secondary profile was recorded and apply will not check it; pass secondaryProfile to set one.");
            }
        }

        string kind = snapshot.Component?.Kind ?? "connection";
        // Only an object of kind "connection" gets this note; a detail or a component is inserted
        // with all of its inputs at once.
        if (kind == "connection" && snapshot.SecondaryGuids.Count > 1)
        {
            notes.Add(
                $"The connection joins {snapshot.SecondaryGuids.Count} secondary members; applied with allJoints or joints it gets ONE " +
                "secondary per joint.");
        }

        // The description names the object and, for a detail, where it sits on its member.
        entry.Source ??= $"component {snapshot.Guid} ('{snapshot.Name}', number {snapshot.Number.ToString(CultureInfo.InvariantCulture)})";
        // ??= keeps a source or description the caller gave; these texts are built only when none
        // was given.
        entry.Description ??= snapshot.Name + " (number " + snapshot.Number.ToString(CultureInfo.InvariantCulture) + "), saved from the placed " +
                              kind + " " + snapshot.Id.ToString(CultureInfo.InvariantCulture) +
                              (snapshot.Component?.Detail is { } d ? ", " + d.Describe() + " of its member." : ".");

        return JsonSerializer.SerializeToElement(args);
    }

    /// <summary>
    /// The saved connection's stored arguments, checked against the rule's tool before anything is written: an unknown
    /// name, a reserved key or a missing required parameter is refused at save time rather than at the first apply. A
    /// tool that is not registered on this server is refused too.
    /// </summary>
    private Dictionary<string, JsonElement> CheckArguments(LibraryToolRule rule, JsonElement arguments)
    {
        return CheckArguments(_registry, rule, arguments);
    }

    /// <summary>
    /// The check, as a static member, reading the tool off the given registry, so it can run without the server's own
    /// instance.
    /// </summary>
    internal static Dictionary<string, JsonElement> CheckArguments(
        ToolGroupRegistry registry, LibraryToolRule rule, JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException("arguments must be a JSON object of the tool's parameter names to values.");
        }

        // The tool is resolved before any other check, so an unregistered tool is refused even
        // when its arguments are empty.
        if (!registry.TryGetTool(rule.Tool, out McpServerTool target, out _, out _))
        {
            throw new InvalidOperationException(
                $"{rule.Tool} is not registered on this server.");
        }

        Dictionary<string, JsonElement> clone = new(StringComparer.Ordinal);
        foreach (JsonProperty property in arguments.EnumerateObject())
        {
            // Clone detaches each value from the caller's JsonDocument, so the stored entry stays
            // valid after that document is disposed.
            clone[property.Name] = property.Value.Clone();
        }

        // Reserved keys are refused at save time rather than silently dropped; BuildArguments
        // still strips any that are present in older entries.
        List<string> reserved = clone.Keys.Where(k => ConnectionLibrary.IsReservedKey(rule, k)).ToList();
        if (reserved.Count > 0)
        {
            throw new ArgumentException(
                "Leave out " + string.Join(", ", reserved.Select(k => $"'{k}'")) +
                ": a saved connection holds only the connection's own numbers. obdedor_apply_connection supplies the " +
                "members and the dryRun/commit/confirm flags each time it is applied.");
        }

        // Unknown names are checked against the target tool's schema after reserved keys have been
        // refused, so one error message covers one kind of fault.
        string? unknown = ToolArgumentCheck.FindUnknown(target, clone.Keys);
        if (unknown is not null) throw new ArgumentException(unknown);

        CheckBoltOptions(clone);
        if (rule.Tool == "obdedor_build_beam_to_beam_connection") SidePlateAtPrimaryEnd.CheckSaved(clone);
        if (rule.Tool == "obdedor_build_end_plate_connection")
        {
            EndPlateSidePlate.CheckSaved(clone);
            SlopedEndPlate.CheckSaved(clone);
        }

        if (rule.Tool == "obdedor_build_plate_connection") PurlinCleatPlanner.CheckSaved(clone);
        if (rule.Tool is "obdedor_build_end_plate_connection" or "obdedor_build_beam_to_beam_connection") ChannelEndPlate.CheckSavedSeat(clone);

        // A required parameter is met by the saved arguments, the joint's members, a fixed rule value or a run flag.
        JsonElement schema = target.ProtocolTool.InputSchema;
        if (schema.ValueKind == JsonValueKind.Object &&
            schema.TryGetProperty("required", out JsonElement required) && required.ValueKind == JsonValueKind.Array)
        {
            // A required name counts as met when the saved arguments, the rule's member keys, its
            // fixed values or the run flags supply it; empty or non-string entries in "required"
            // are ignored.
            List<string> missing = required.EnumerateArray()
                .Select(r => r.GetString() ?? string.Empty)
                .Where(r => r.Length > 0 && !clone.ContainsKey(r) && !rule.MemberKeys.Contains(r) &&
                            !rule.FixedArguments.ContainsKey(r) && !ConnectionLibrary.RunKeys.Contains(r))
                .ToList();
            if (missing.Count > 0)
            {
                throw new ArgumentException(
                    $"{rule.Tool} needs {string.Join(", ", missing)}; the saved connection would be incomplete.");
            }
        }

        return clone;
    }

    /// <summary>
    /// Checks every bolt override a saved connection would carry - at the top level, under flangePlates, webPlates,
    /// anchorRods and bolts - the moment the entry is stored rather than on every apply.
    /// </summary>
    private static void CheckBoltOptions(Dictionary<string, JsonElement> arguments)
    {
        void One(JsonElement element, string label)
        {
            // A null or absent boltOptions means no override and is accepted.
            if (element.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined) return;

            BoltOptionsDto options;
            try
            {
                // Thrown as a JsonException so that a non-object value gets the same message and
                // list of allowed keys as one that fails to deserialize.
                if (element.ValueKind != JsonValueKind.Object)
                {
                    throw new JsonException("it must be an object");
                }

                options = JsonSerializer.Deserialize<BoltOptionsDto>(element, BoltOptionsJson)!;
            }
            catch (JsonException ex)
            {
                throw new ArgumentException(
                    $"{label} is not valid ({ex.Message}). Allowed keys: tolerance, cutLength, extraLength, " +
                    "threadInMaterial, nut1, nut2, washer1, washer2, washer3.");
            }

            List<string> problems = BoltSettings.Problems(options, label);
            // Every problem is reported in one message, joined with " | ", rather than stopping at
            // the first.
            if (problems.Count > 0) throw new ArgumentException(string.Join(" | ", problems));
        }

        if (arguments.TryGetValue("boltOptions", out JsonElement top))
        {
            One(top, "boltOptions");
        }

        foreach (string member in new[] { "flangePlates", "webPlates" })
        {
            if (arguments.TryGetValue(member, out JsonElement m) && m.ValueKind == JsonValueKind.Object &&
                m.TryGetProperty("boltOptions", out JsonElement bo))
            {
                One(bo, $"{member}.boltOptions");
            }
        }

        if (arguments.TryGetValue("anchorRods", out JsonElement rods) && rods.ValueKind == JsonValueKind.Object &&
            rods.TryGetProperty("boltOptions", out JsonElement rodBolts))
        {
            One(rodBolts, "anchorRods.boltOptions");
        }

        // "bolts" may be an object with one boltOptions or an array of groups with their own; both
        // shapes are checked, and array labels carry the index, for example bolts[2].boltOptions.
        if (arguments.TryGetValue("bolts", out JsonElement group) && group.ValueKind == JsonValueKind.Object &&
            group.TryGetProperty("boltOptions", out JsonElement groupBolts))
        {
            One(groupBolts, "bolts.boltOptions");
        }

        if (arguments.TryGetValue("bolts", out JsonElement group1) && group1.ValueKind == JsonValueKind.Array)
        {
            int i = 0;
            foreach (JsonElement own in group1.EnumerateArray())
            {
                if (own.ValueKind == JsonValueKind.Object && own.TryGetProperty("boltOptions", out JsonElement bolts))
                {
                    One(bolts, $"bolts[{i}].boltOptions");
                }

                i++;
            }
        }
    }

    /// <summary>
    /// The tool arguments for one joint, from the entry's saved ones: the reserved keys are taken out (the joint and this
    /// call supply them), the fixed rule values are set, and the members and the mode from this call are put in their
    /// place. A saved plan is bound to the joint's members instead.
    /// </summary>
    private static Dictionary<string, JsonElement> BuildArguments(
        ConnectionLibraryEntry entry, LibraryToolRule rule, LibraryJoint joint, McpServerTool target,
        bool dryRun, bool confirm, bool commit, string? commitMessage, bool allowExisting, bool preview,
        JointOverrides? overrides = null, PointDto? referencePoint = null,
        JointPlanTarget? planTarget = null, string side = "same", List<string>? notes = null)
    {
        // A plan tool skips the stripping and member mapping below; the plan is bound to the joint
        // instead, always with onError stop and rollbackCreated true.
        if (rule.Tool == "obdedor_run_plan")
        {
            // A saved plan is bound to the joint's own members.
            Dictionary<string, JsonElement> plan = new(
                JointPlans.BindSeveral(entry.Arguments, entry.Plan!, planTarget!.Frame,
                    joint.Primary.Guid, joint.Secondaries[0].Guid, side, notes ?? [], planTarget.Others),
                StringComparer.Ordinal)
            {
                ["mode"] = Json(dryRun ? "dryRun" : "run"),
                ["confirm"] = Json(confirm),
                ["commit"] = Json(commit),
                ["onError"] = Json("stop"),
                ["rollbackCreated"] = Json(true),
            };

            // The commit message is passed only when the plan commits.
            if (commit)
            {
                // A blank commit message falls back to one built from the entry's name.
                plan["commitMessage"] = Json(string.IsNullOrWhiteSpace(commitMessage)
                    ? "MCP: apply connection " + entry.Name : commitMessage.Trim());
            }

            return plan;
        }

        // Copies the saved arguments so that removing reserved keys and setting this joint's
        // members never changes the entry itself.
        Dictionary<string, JsonElement> args = new(entry.Arguments, StringComparer.Ordinal);

        List<string>? stripped = ConnectionLibrary.StripReserved(rule, args);
        if (stripped is { Count: > 0 })
        {
            notes?.Add("The saved connection '" + entry.Name + "' holds " +
                       string.Join(", ", stripped.Select(k => $"'{k}'")) + ", which apply sets itself; they were ignored.");
        }

        // A call's attribute overrides replace the saved attributes block rather than merging into it.
        if (overrides is not null) args["attributes"] = overrides.Attributes;

        // The rule's fixed values always win over the saved ones.
        foreach (KeyValuePair<string, string> fixedArg in rule.FixedArguments)
        {
            // Fixed values are set after the attribute overrides and before the members, so they
            // override saved values but never the members this call sets.
            args[fixedArg.Key] = Json(fixedArg.Value);
        }

        List<string> members = joint.Secondaries.Select(s => s.Guid).ToList();
        switch (rule.Tool)
        {
            case "obdedor_build_beam_to_beam_connection":
            case "obdedor_build_fin_plate_connection":
            case "obdedor_build_plate_connection":
                args["primary"] = Json(joint.Primary.Guid);
                // These tools take one secondary, so only the first secondary guid is used and any
                // others are dropped; members must not be empty here.
                args["secondary"] = Json(members[0]);
                break;
            case "obdedor_build_gusset_connection":
                args["primary"] = Json(joint.Primary.Guid);
                args["brace"] = Json(members[0]);
                break;
            case "obdedor_build_splice_connection":
                args["first"] = Json(joint.Primary.Guid);
                args["second"] = Json(members[0]);
                break;
            case "obdedor_build_end_plate_connection":
                // The column is the joint's primary, the beams its secondaries.
                args["column"] = Json(joint.Primary.Guid);
                args["beams"] = Json(members);
                break;
            case "obdedor_build_base_plate_connection":
                args["column"] = Json(joint.Primary.Guid);
                break;
            default:
                InsertMembers(args, entry, joint, members, referencePoint);
                break;
        }

        // When the schema has no "properties", Has always returns false, so only dryRun and commit
        // are added.
        JsonElement properties = target.ProtocolTool.InputSchema.TryGetProperty("properties", out JsonElement p)
            ? p
            : default;
        bool Has(string key) =>
            properties.ValueKind == JsonValueKind.Object && properties.TryGetProperty(key, out _);

        // This apply's primary-end choice goes only to a tool that takes it.
        if (rule.Tool == "obdedor_build_beam_to_beam_connection" &&
            ApplyRunOptions.AtPrimaryEnd is { } atPrimaryEnd && Has("atPrimaryEnd"))
        {
            args["atPrimaryEnd"] = Json(atPrimaryEnd);
        }

        args["dryRun"] = Json(dryRun);
        args["commit"] = Json(commit);
        if (Has("confirm")) args["confirm"] = Json(confirm);
        if (allowExisting && Has("allowExisting")) args["allowExisting"] = Json(true);
        // preview is passed only on a dry run, never on a run that writes to the model.
        if (preview && dryRun && Has("preview")) args["preview"] = Json(true);
        if (!string.IsNullOrWhiteSpace(commitMessage) && Has("commitMessage")) args["commitMessage"] = Json(commitMessage.Trim());

        return args;
    }

    /// <summary>
    /// How the insert tool gets the joint's members: a detail by its primary member (with the reference point and the
    /// detail type when known), a component by its ordered inputs, and otherwise by primary and secondary guids.
    /// </summary>
    private static void InsertMembers(
        Dictionary<string, JsonElement> args, ConnectionLibraryEntry entry, LibraryJoint joint,
        List<string> secondaryGuids, PointDto? referencePoint)
    {
        switch (entry.Component?.Kind)
        {
            case "detail":
                args["primaryGuid"] = Json(joint.Primary.Guid);

                if (referencePoint is { } point)
                {
                    args["referencePoint"] = Json(new Dictionary<string, double>
                    {
                        ["x"] = point.X,
                        ["y"] = point.Y,
                        ["z"] = point.Z,
                    });
                }

                if (entry.Component.Detail?.DetailType is { } detailType)
                {
                    args["detailType"] = Json(detailType);
                }

                break;
            case "component":
                // A component's inputs are ordered: the primary first, then the secondaries in
                // joint order.
                args["inputs"] = Json(
                    new[] { joint.Primary.Guid }.Concat(secondaryGuids)
                        .Select(g => new Dictionary<string, string> { ["guid"] = g }).ToList());
                break;
            default:
                args["primaryGuid"] = Json(joint.Primary.Guid);
                args["secondaryGuids"] = Json(secondaryGuids);
                break;
        }
    }

    private static string JointProfiles(LibraryJoint joint)
    {
        return string.Join("/", new[] { joint.Primary.Profile }.Concat(joint.Secondaries.Select(s => s.Profile)));
    }

    /// <summary>The profiles the entry was saved for: the main member, then the secondary.</summary>
    private static string? EntryProfiles(ConnectionLibraryEntry entry)
    {
        // A secondary profile without a primary one gives null, because the pair is keyed on the
        // primary.
        return entry.PrimaryProfile is not null
            ? entry.SecondaryProfile is not null ? entry.PrimaryProfile + "/" + entry.SecondaryProfile : entry.PrimaryProfile
            : null;
    }

    /// <summary>The overridden attributes as name=value texts, or null when there are none.</summary>
    private static IReadOnlyList<string>? OverrideTexts(JointOverrides? overrides)
    {
        return overrides?.Overrides is { Count: > 0 } o ? o.Select(a => a.Name + "=" + a.Value).ToList() : null;
    }

    /// <summary>
    /// Reads the inserted object back and compares it with the saved one. Skipped when the insert itself failed or when
    /// the result does not let the object be found again - a report, never an error.
    /// </summary>
    private ComponentVerificationDto? VerifyInserted(
        ConnectionLibraryEntry entry, JsonObject result, string? targetProfiles, IReadOnlyList<string>? overrides)
    {
        if (entry.Tool != "obdedor_insert_component" ||
            Prop(result, "results") is not JsonArray results || results.Count == 0 ||
            results[0] is not JsonObject first) return null;
        // Only an explicit success false skips the check; a missing or non-boolean success still
        // goes on to verification.
        if (Prop(first, "success") is JsonValue s && s.TryGetValue(out bool ok) && !ok) return null;

        (int? id, string? guid) = InsertedComponent(first);
        // With neither id nor guid the component cannot be found again, so a warning is logged and
        // no report is returned.
        if (id is null && guid is null)
        {
            _logger.LogWarning("obdedor_apply_connection: the insert result names no component ({IdField}/{GuidField}), so it was not verified.",
                InsertedIdField, InsertedGuidField);
            return null;
        }

        try
        {
            return ExecuteVerify(id, guid, entry.Component?.ReferenceChildren, targetProfiles, EntryProfiles(entry), overrides);
        }
        catch (Exception ex)
        {
            _logger.LogInformation("obdedor_apply_connection: the inserted component was not read back: {Message}", ex.Message);
            // A read-back failure becomes a failed report with the message instead of an
            // exception, so the apply result is still returned.
            return new ComponentVerificationDto(guid, id, null, null, entry.Component?.ReferenceChildren, false,
                ["reading it back failed: " + ex.Message], "CHECK IT: the inserted component could not be read back.");
        }
    }
}
