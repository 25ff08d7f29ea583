/*
 * Maps retired tool names to the consolidated tool that replaced each one and explains how the old
 * arguments are given there. Lookups go through one static case-insensitive dictionary that is
 * built once and never modified. A caller resolves a name with TryGet and passes the resulting
 * entry to Refusal, which builds the message returned in place of running anything. NoteForQuery
 * scans free search text for any retired name and turns each hit into a short redirect note. Names
 * exposes the full set of retired keys.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Tools
{
    /// <summary>Tools removed during the consolidation: each retired name maps to the tool that replaced
    /// it and how its old arguments are given there.</summary>
    public static class RetiredTools
    {
        /// <summary>
        /// Appended after the per-type hint of the three part-creation entries (beam, column,
        /// contour plate), so their shared fields are written once. Editing it changes the refusal
        /// text and query notes of all three. It ends with a full stop, like every hint in the
        /// table, which the sentence joins in Refusal rely on.
        /// </summary>
        private const string PartDefaults =
            "Same fields as before in each part: profile, material, partClass, name, finish, " +
            "position {plane, planeOffset, rotation, rotationOffset, depth, depthOffset}; " +
            "skipCatalogCheck, dryRun, commit and commitMessage stay top-level arguments.";

        /// <summary>Retired name to its consolidated form (action / kind / mode argument and the rest).</summary>
        private static readonly Dictionary<string, Entry> Map = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase)
        {
            ["obdedor_create_beam"] = new Entry("obdedor_create_parts", "parts: [{type: \"beam\", points: [{x,y,z}, {x,y,z}] (start, end), " +
                "profile, material, ...}]. " + PartDefaults),
            ["obdedor_create_column"] = new Entry("obdedor_create_parts", "parts: [{type: \"column\", points: [{x,y,z}] (base), height, " +
                "profile, material, ...}] (or two points instead of point + height). " + PartDefaults),
            ["obdedor_create_contour_plate"] = new Entry("obdedor_create_parts", "parts: [{type: \"plate\", points: [3 to 200 outline points " +
                "in order], profile: \"PL10\", material, ...}] (type \"slab\" for a concrete slab whose outline is its top surface). " +
                PartDefaults),
            ["obdedor_update_drawings"] = new Entry("obdedor_update_or_issue_drawings", "action: \"update\", drawingHandles, dryRun, " +
                "confirm, includeIssuedOrLocked."),
            ["obdedor_issue_drawings"] = new Entry("obdedor_update_or_issue_drawings", "action: \"issue\", drawingHandles, dryRun, confirm."),
            ["obdedor_unissue_drawings"] = new Entry("obdedor_update_or_issue_drawings", "action: \"unissue\", drawingHandles, dryRun, confirm."),
            ["obdedor_create_part_drawing"] = new Entry("obdedor_create_drawing", "kind: \"part\", partGuid, attributes, openAfterCreate."),
            ["obdedor_create_assembly_drawing"] = new Entry("obdedor_create_drawing", "kind: \"assembly\", assemblyGuid or partGuid, " +
                "attributes, openAfterCreate."),
            ["obdedor_create_cast_unit_drawing"] = new Entry("obdedor_create_drawing", "kind: \"castUnit\", assemblyGuid or partGuid, " +
                "attributes, openAfterCreate, castUnitById."),
            ["obdedor_set_user_property"] = new Entry("obdedor_set_user_properties", "guids: [guid], properties: [{name, value}] (value as " +
                "text; the type comes from the model's UDA catalog). A name the catalog does not define is refused unless " +
                "allowUndefined=true with type \"string\". commit=true commits."),
            ["obdedor_get_drawings"] = new Entry("obdedor_find_drawings", "call it with no filters to list every drawing (maxResults up " +
                "to 1000); it also filters by name, mark, type and status."),
            ["obdedor_zoom_to_object"] = new Entry("obdedor_visualize_objects", "action: \"zoom\", guids: [guid] (one object is fine; " +
                "assemblies are resolved to their parts), viewName."),
            ["obdedor_get_objects_by_type"] = new Entry("obdedor_get_objects", "typeName: \"BEAM\" (and/or name), maxResults."),
            ["obdedor_get_objects_by_name"] = new Entry("obdedor_get_objects", "name: \"text\" (and/or typeName), exactMatch, maxResults."),
            ["obdedor_export_ifc"] = new Entry("obdedor_export", "kind: \"ifc\", outputFile, scope, viewType, version, overwrite, " +
                "includeBolts, includeWelds, includeRebars, includeAssemblyHierarchy, includeGrids, includeSurfaces, " +
                "locationFrom (the same names as before)."),
            ["obdedor_create_nc_files"] = new Entry("obdedor_export", "kind: \"nc\", ncSettingsName, destinationFolder, scope, dxf, " +
                "dxfSettings, dxfFolder (the same names as before)."),
            ["obdedor_export_plate_dxf"] = new Entry("obdedor_export", "kind: \"plateDxf\", destinationFolder, guids (omitted: the " +
                "selection) or wholeModel, includeText (the same names as before)."),
            ["obdedor_create_report"] = new Entry("obdedor_export", "kind: \"report\", templateName, outputFile, overwrite, scope, " +
                "title1, title2, title3 (the same names as before)."),
            ["obdedor_color_objects"] = new Entry("obdedor_visualize_objects", "action: \"color\", guids, red, green, blue, " +
                "includeChildren."),
            ["obdedor_set_objects_visibility"] = new Entry("obdedor_visualize_objects", "action: \"visibility\", guids, mode, " +
                "includeChildren."),
            ["obdedor_show_only_objects"] = new Entry("obdedor_visualize_objects", "action: \"showOnly\", guids."),
            ["obdedor_zoom_to_objects"] = new Entry("obdedor_visualize_objects", "action: \"zoom\", guids, viewName."),
            ["obdedor_add_cut_plane"] = new Entry("obdedor_add_fitting", "mode: \"cut\", guids, origin, axisX, axisY (the same plane; " +
                "the cut keeps the side its normal axisX x axisY points away from), dryRun, commit."),
            ["obdedor_list_selection_filters"] = new Entry("obdedor_list_filters", "kind: \"selection\" (the default), nameContains, " +
                "includeSourceFolders."),
            ["obdedor_list_view_filters"] = new Entry("obdedor_list_filters", "kind: \"view\", nameContains, includeSourceFolders."),
            ["obdedor_get_part_outline"] = new Entry("obdedor_get_part_geometry", "guid, outline: true, includeCuts, solid, maxPoints."),
            ["obdedor_list_component_settings"] = new Entry("obdedor_describe_component_type", "number, name, settings: true."),
            ["obdedor_get_project_info"] = new Entry("obdedor_get_model_info", "project: true."),
            ["obdedor_build_hollow_splice_connection"] = new Entry("obdedor_build_splice_connection", "the same arguments (plateThickness, " +
                "bolts, first, second, plateWidth, plateHeight, plateOffset, jointPlane, gap, maxGap, maxFit, maxAngle, haunches, " +
                "weldSize, plateMaterial, plateName, haunchName, ...): plateThickness and bolts choose the hollow-section " +
                "end-plate splice, flangePlates/webPlates the I/H cover-plate one."),
            ["obdedor_clear_user_properties"] = new Entry("obdedor_set_user_properties", "clear: [names] (was names), or clearAll: true " +
                "with confirm: true (was names omitted), guids, dryRun, commit, commitMessage."),
            ["obdedor_set_numbering"] = new Entry("obdedor_modify_parts", "guids, partPrefix, partStartNumber, assemblyPrefix, " +
                "assemblyStartNumber (the same names; an assembly takes the assembly fields), dryRun, commit."),
            ["obdedor_create_model_view"] = new Entry("obdedor_manage_model_views", "action: \"create\", kind, name and the other " +
                "arguments as before (level, gridLine, lookFrom, through, normal, guids, direction, margin, depthUp, depthDown, " +
                "representation, filter, replace, show, dryRun)."),
            ["obdedor_delete_model_views"] = new Entry("obdedor_manage_model_views", "action: \"delete\", names, confirm (dryRun lists " +
                "what would be deleted)."),
            ["obdedor_define_custom_component"] = new Entry("obdedor_custom_component", "action: \"define\", name, primary, " +
                "secondaries, objects or fromJoint, includeComponentObjects, type, description, identifier, exportUel, " +
                "dryRun, confirm."),
            ["obdedor_export_custom_component"] = new Entry("obdedor_custom_component", "action: \"export\", name, overwrite."),
            ["obdedor_import_custom_component"] = new Entry("obdedor_custom_component", "action: \"import\", file or name (with " +
                "fromModel), dryRun, confirm."),
            ["obdedor_learn_design"] = new Entry("obdedor_design_profile", "action: \"learn\", guids/selection/phases/filter/gridBox, " +
                "sections, maxParts, timeBudgetSeconds, save, saveAs (was saveAsLibrary), part, replace, maxFindings, pictures, " +
                "maxPictures."),
            ["obdedor_add_drawing_text"] = new Entry("obdedor_drawing_text", "action: \"add\", text, position, leaderTo, frame, color, " +
                "textHeightPaperMm, angleDeg, settings, drawingHandle, dryRun, save."),
            ["obdedor_set_drawing_text"] = new Entry("obdedor_drawing_text", "action: \"set\", text (the selected Text objects), " +
                "drawingHandle, dryRun, save."),
            ["obdedor_add_part_marks"] = new Entry("obdedor_part_marks", "action: \"add\", parts or wholeDrawing, viewId, onlyMissing, " +
                "markSettings, fields, separator, text, placing, offsetXPaperMm, offsetYPaperMm, maxMarks, selectCreated, " +
                "drawingHandle, dryRun, save."),
            ["obdedor_set_mark_content"] = new Entry("obdedor_part_marks", "action: \"setContent\", fields (with separator) or elements, " +
                "font (the selected part marks), drawingHandle, dryRun, save."),
            ["obdedor_get_active_drawing"] = new Entry("obdedor_active_drawing", "action: \"get\"."),
            ["obdedor_open_drawing"] = new Entry("obdedor_active_drawing", "action: \"open\", drawingHandle, showDrawing."),
            ["obdedor_close_active_drawing"] = new Entry("obdedor_active_drawing", "action: \"close\", save, confirm (save=false discards unsaved changes)."),
            ["obdedor_save_active_drawing"] = new Entry("obdedor_active_drawing", "action: \"save\"."),
            ["obdedor_get_drawing_user_properties"] = new Entry("obdedor_drawing_properties", "action: \"get\", names, drawingHandle."),
            ["obdedor_set_drawing_user_properties"] = new Entry("obdedor_drawing_properties", "action: \"set\", properties, drawingHandle, " +
                "allowUndefined, dryRun, save (the same names as before)."),
            ["obdedor_set_drawing_properties"] = new Entry("obdedor_drawing_properties", "action: \"set\", drawings (rows {handle, name, " +
                "title1, title2, title3}), dryRun, confirm, includeIssued (the same names as before)."),
            ["obdedor_find_orphan_drawings"] = new Entry("obdedor_find_drawings", "orphans: true, drawingType, maxResults (no other " +
                "filter applies)."),
            ["obdedor_get_selected_drawing_objects"] = new Entry("obdedor_get_drawing_objects", "selected: true, maxResults, " +
                "includeGeometry, resolveModelObjects (objectType and offset do not apply; a drawingHandle must name the open " +
                "drawing)."),
            ["obdedor_set_bolt_representation"] = new Entry("obdedor_drawing_display", "action: \"bolts\", representation, onlySelected, " +
                "drawingHandle, dryRun, save (the same names as before)."),
            ["obdedor_set_drawing_object_visibility"] = new Entry("obdedor_drawing_display", "action: \"hide\" (was hidden=true) or " +
                "\"show\" (was hidden=false), ids, showHidden (show only), wholeDrawing, drawingHandle, dryRun, save."),
            ["obdedor_get_bounding_box"] = new Entry("obdedor_get_part_geometry", "box: true, guid or guids (max 100; the same answer: " +
                "minPoint, maxPoint, orientedBox, hint; with several guids parts and notFound)."),
            ["obdedor_draw_labels"] = new Entry("obdedor_visualize_objects", "action: \"label\", guids, label, reportPropertyName, " +
                "red, green, blue (the same names as before)."),
            ["obdedor_clear_temporary_visuals"] = new Entry("obdedor_visualize_objects", "action: \"clear\", graphicIds."),
            ["obdedor_redraw_views"] = new Entry("obdedor_visualize_objects", "action: \"redraw\", scope (active or visible)."),
            ["obdedor_get_cut_parts_summary"] = new Entry("obdedor_get_part_cuts", "summary: true, guids (parts or assemblies, max 1000; " +
                "omitted: the selection)."),
            ["obdedor_get_saved_tool"] = new Entry("obdedor_list_saved_tools", "name, scope (all, the default, finds project, then user, " +
                "office, company)."),
            ["obdedor_get_numbering_and_phase"] = new Entry("obdedor_get_object_properties", "numbering: true, guids (max 1000; omitted: " +
                "the selection)."),
        };

        /// <summary>
        /// Returns the dictionary's own key collection, with keys in the casing written in the
        /// table. Dictionary enumeration order is not specified, so callers should not rely on the
        /// order of the names.
        /// </summary>
        public static IReadOnlyCollection<string> Names { get { return Map.Keys; } }

        /// <summary>
        /// Returns false for a null, empty or whitespace-only name without consulting the map. On
        /// false, entry is null despite its non-nullable type, so callers must check the result
        /// before passing entry to Refusal.
        /// </summary>
        public static bool TryGet(string name, out Entry entry)
        {
            // An out parameter must be assigned on every path. This covers the short-circuit where
            // the whitespace check fails and TryGetValue is never called; the null-forgiving
            // operator silences the nullable warning.
            entry = null!;
            // Trimmed and matched case-insensitively, so " OBDEDOR_CREATE_BEAM " still hits
            // obdedor_create_beam.
            return !string.IsNullOrWhiteSpace(name) && Map.TryGetValue(name.Trim(), out entry!);
        }

        /// <summary>The refusal text returned by a retired name: its replacement and its arguments.</summary>
        public static string Refusal(string name, Entry entry)
        {
            // Echoes the caller's trimmed spelling, not the table key. A call with "
            // OBDEDOR_CREATE_BEAM " therefore reports 'OBDEDOR_CREATE_BEAM', while the replacement
            // and hint come from the entry. name must be non-null because Trim is called on it.
            // Each hint ends with a full stop, so " Nothing was run." starts a new sentence. The
            // closing pointer to obdedor_call_tool with describe=true lets a client fetch the
            // replacement's schema when the tool is not listed.
            return "'" + name.Trim() + "' was retired: it is now " + entry.Replacement + ". Arguments: " + entry.Hint +
                   " Nothing was run. Call obdedor_call_tool(tool='" + entry.Replacement + "', describe=true) for the schema " +
                   "if it is not in your tool list.";
        }

        /// <summary>A search may name a retired tool; the rows then show the tool that replaced it and
        /// the arguments of its old shape.</summary>
        public static string? NoteForQuery(string query)
        {
            // Holds one note per retired name found in the query, in the dictionary's enumeration
            // order.
            var hits = new List<string>();
            // Walks every entry rather than looking the query up, because the query is free text
            // that may contain a retired name anywhere, or several of them.
            foreach (var pair in Map)
            {
                // A case-insensitive substring test, not a whole-word one. For example, a query
                // holding "obdedor_zoom_to_objects" also contains "obdedor_zoom_to_object", so
                // both entries produce a note. query must be non-null because IndexOf is called on
                // it.
                if (query.IndexOf(pair.Key, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Uses the table key, not the query's spelling. Each note reads 'name' was
                // retired; use replacement (hint), with the hint's full stop inside the
                // parentheses.
                hits.Add("'" + pair.Key + "' was retired; use " + pair.Value.Replacement + " (" + pair.Value.Hint + ")");
            }

            // Null rather than an empty string signals that nothing matched. Otherwise the notes
            // are joined with single spaces into one line.
            return hits.Count == 0 ? null : string.Join(" ", hits);
        }

        /// <param name="Replacement">The tool to use instead.</param>
        /// <param name="Hint">How the old arguments map to it.</param>
        public sealed record Entry(string Replacement, string Hint);
    }
}
