/*
 * Holds the server's tool groups in one ordered table and turns a list of group names into a
 * ToolGroupSelection that says which groups, types and registration actions to use. Each group
 * pairs the tool types it owns with a lambda that registers them on an IMcpServerBuilder, a
 * summary, and the names of tools it advertises that another group owns. Resolve reads names from
 * an environment value or from configuration, with All as the shortcut for everything, and both
 * finish in Select. ToolNameToGroup and Catalog find tools by reflecting over each group's types
 * for McpServerTool attributes. ToolNameToExtraGroups checks every advertised name against
 * ToolNameToGroup, so a stale entry throws rather than being silently ignored.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using ModelContextProtocol.Server;
using Microsoft.Extensions.DependencyInjection;

namespace TeklaMcpServer.Tools
{
    public static class ToolGroups
    {
        /// <summary>
        /// Resolve names this variable in its warnings whenever a non-blank environment value was
        /// passed in, because that value then replaces the configured list entirely.
        /// </summary>
        public const string EnvironmentVariable = "TEKLA_MCP_TOOL_GROUPS";
        /// <summary>On/off: wins over tools.dynamic in config.json.</summary>
        public const string DynamicVariable = "TEKLA_MCP_TOOL_DYNAMIC";
        /// <summary>
        /// Matched after trimming and without regard to case, anywhere in the list: "bogus,ALL"
        /// returns every group with one warning for "bogus", because the warning is recorded before
        /// "ALL" is reached.
        /// </summary>
        public const string AllGroupsKeyword = "all";
        /// <summary>
        /// Used with an exact, case-sensitive comparison against the group names in Definitions, so
        /// it must stay spelled exactly like the "connection" definition below.
        /// </summary>
        public const string MinimalGroup = "connection";
        /// <summary>
        /// Compared exactly against picked group names in Resolve to decide whether to warn that
        /// the drawing-edit tools are left out.
        /// </summary>
        private const string DrawingsGroup = "drawings";
        private const string DrawingEditGroup = "drawingedit";

        /// <summary>
        /// The builder tool names that the builders group advertises without owning them; each must
        /// match the McpServerTool Name of a method in some other group's type, or
        /// ToolNameToExtraGroups throws.
        /// </summary>
        private static class BuilderToolNames
        {
            public const string EndPlate = "obdedor_build_end_plate_connection";
            public const string BeamToBeam = "obdedor_build_beam_to_beam_connection";
            public const string FinPlate = "obdedor_build_fin_plate_connection";
            public const string Plate = "obdedor_build_plate_connection";
        }
        /// <summary>
        /// Advertised by the connection group; ToolNameToExtraGroups checks that the group
        /// declaring each name is not the one that owns it.
        /// </summary>
        private static class SavedToolNames
        {
            public const string List = "obdedor_list_saved_tools";
            public const string Run = "obdedor_run_saved_tool";
        }

        /// <summary>
        /// The four names that the fabrication group lists as extra tools; the same ownership check
        /// applies to each.
        /// </summary>
        private static class FabricationToolNames
        {
            public const string CreateWeld = "obdedor_create_weld";
            public const string Chamfers = "obdedor_set_plate_corner_chamfers";
            public const string Notches = "obdedor_add_grid_axis_notches";
            public const string BooleanCut = "obdedor_add_boolean_cut";
        }
        /// <summary>
        /// Named as an extra tool of the connection group.
        /// </summary>
        private static class StructureToolNames
        {
            public const string Describe = "obdedor_describe_structure";
        }

        /// <summary>
        /// Advertised by the editing group; a typo in any of these surfaces as an
        /// InvalidOperationException from ToolNameToExtraGroups, not at registration.
        /// </summary>
        private static class UdaToolNames
        {
            public const string Find = "obdedor_find_udas";
            public const string Get = "obdedor_get_user_properties";
            public const string Set = "obdedor_set_user_properties";
            public const string ManagePhases = "obdedor_manage_phases";
        }

        /// <summary>
        /// One tool group: its name, the tool types it owns, how they are registered, a summary,
        /// and the tools it advertises that another group owns.
        /// </summary>
        private sealed record GroupDefinition(
            string Name,
            Type[] Types,
            Action<IMcpServerBuilder> Register,
            string Summary,
            string[]? extraTools = null)
        {
            /// <summary>
            /// A null or omitted extraTools becomes an empty list, so ExtraToolsOf and
            /// ToolNameToExtraGroups can iterate without a null check.
            /// </summary>
            public IReadOnlyList<string> ExtraTools { get; } = extraTools ?? Array.Empty<string>();
        }

        // The groups in order. ExtraTools names the tools a group advertises that another group owns.
        private static readonly GroupDefinition[] Definitions =
        {
            new GroupDefinition("connection",
                new[]
                {
                    typeof(ConnectionTools),
                    typeof(JointTools),
                    typeof(ConnectionLibraryTools),
                    typeof(ConnectionEditTools),
                    typeof(ProjectStandardsTools),
                    typeof(FinPlateConnectionTools),
                    typeof(PlateConnectionTools),
                    typeof(ProfileTools),
                    typeof(KnowledgeTools)
                },
                b =>
                {
                    // Each group lists its types twice: Types feeds the reflection scans and
                    // Select's type list, while this lambda does the actual registration. A type
                    // added to one place must also be added to the other, or it is either
                    // registered without being catalogued or catalogued without being registered.
                    b.WithTeklaTools<ConnectionTools>();
                    b.WithTeklaTools<JointTools>();
                    b.WithTeklaTools<ConnectionLibraryTools>();
                    b.WithTeklaTools<ConnectionEditTools>();
                    b.WithTeklaTools<ProjectStandardsTools>();
                    b.WithTeklaTools<FinPlateConnectionTools>();
                    b.WithTeklaTools<PlateConnectionTools>();
                    b.WithTeklaTools<ProfileTools>();
                    b.WithTeklaTools<KnowledgeTools>();
                },
                "connection status, model and project info, the current selection, commit, profile dimensions and section properties, real profile names found by family and size, how two selected members meet and what a connection drawing's dimensions mean, the project's saved connection types (list, save, edit, apply) and office standards (bolt standard, notes), a fin plate (shear tab) connection and a general plate connection built from plates anchored to member faces; the detailing knowledge base (bolts, welds, fabrication, erection, drawings, numbering, geometry traps, the tools' own topics); also lists and runs saved tools (owned by savedtools), describes the structure in words and draws a sketch (owned by queries) and reads a reference drawing's DXF file (owned by drawings). The other connection builders are in builders",
                new[]
                {
                    SavedToolNames.List, SavedToolNames.Run, StructureToolNames.Describe,
                    "obdedor_sketch", "obdedor_read_dxf", "obdedor_shared_library"
                }),
            new GroupDefinition("builders",
                new[]
                {
                    typeof(BasePlateConnectionTools),
                    typeof(CapPlateConnectionTools),
                    typeof(GussetConnectionTools),
                    typeof(SpliceConnectionTools)
                },
                b =>
                {
                    // These four types are owned by builders; the end plate, beam-to-beam, fin
                    // plate and plate builders it also advertises come through ExtraTools, not
                    // through these calls.
                    b.WithTeklaTools<BasePlateConnectionTools>();
                    b.WithTeklaTools<CapPlateConnectionTools>();
                    b.WithTeklaTools<GussetConnectionTools>();
                    b.WithTeklaTools<SpliceConnectionTools>();
                },
                "the connection builders from basic parts: a column base plate with anchor rods, a column cap plate under a bearing beam or truss chord, a gusset plate for a slotted hollow-section brace, a bolted splice of two members end to end (flange and web cover plates on I/H sections, or end plates on RHS, SHS, CHS); also lists the end plate (beam into a column flange or web), beam-to-beam (owned by details), fin plate and general plate builders (owned by connection)",
                new[]
                {
                    BuilderToolNames.EndPlate, BuilderToolNames.BeamToBeam, BuilderToolNames.FinPlate, BuilderToolNames.Plate
                }),
            new GroupDefinition("selection",
                new[] { typeof(SelectionTools) },
                b => { b.WithTeklaTools<SelectionTools>(); },
                "set the model-view selection, objects by type and/or name"),
            new GroupDefinition("queries",
                new[]
                {
                    typeof(ModelQueryTools),
                    typeof(ClashCheckTools),
                    typeof(ModelAuditTools),
                    typeof(StructureTools),
                    typeof(SketchTools)
                },
                b =>
                {
                    // StructureTools and SketchTools are owned here, while the connection group
                    // lists the describe-structure and sketch tools as extras.
                    b.WithTeklaTools<ModelQueryTools>();
                    b.WithTeklaTools<ClashCheckTools>();
                    b.WithTeklaTools<ModelAuditTools>();
                    b.WithTeklaTools<StructureTools>();
                    b.WithTeklaTools<SketchTools>();
                },
                "filtering, quantity takeoff, bulk property reads, clash check, model audit (loose parts, bolts through one part, welds not touching, duplicates, stubs, missing data), the structure in words (grid, member lines, framing, stability, connections, what looks unfinished) and as a graph (what carries a member, what bears on it, paths), a picture (sketch) of part of the model: plan, elevation, section or 3D; also lists the bolt group search (count, list, select by size, standard, tolerance, site/workshop, holes; owned by details)",
                new[] { "obdedor_find_bolt_groups" }),
            new GroupDefinition("properties",
                new[] { typeof(PropertyTools), typeof(PropertyExtTools), typeof(UdaCatalogTools), typeof(GeometryTools) },
                b =>
                {
                    // The office catalog tool named in this group's ExtraTools must be declared by
                    // a type in another group; ToolNameToExtraGroups verifies that when it runs.
                    b.WithTeklaTools<PropertyTools>();
                    b.WithTeklaTools<PropertyExtTools>();
                    b.WithTeklaTools<UdaCatalogTools>();
                    b.WithTeklaTools<GeometryTools>();
                },
                "object properties, find, set and clear UDAs, run numbering, phases, cut parts, compare, real part geometry, outlines and sections, set the project properties (numbering series: obdedor_modify_parts in editing); the office catalog of materials, shapes, profiles and bolt standards (from plugins)",
                new[] { "obdedor_office_catalog" }),
            new GroupDefinition("views",
                new[] { typeof(ViewTools), typeof(ModelViewTools), typeof(ViewSnapshotTools) },
                b =>
                {
                    // The same Types-and-Register pairing applies to each single-purpose group
                    // that follows.
                    b.WithTeklaTools<ViewTools>();
                    b.WithTeklaTools<ModelViewTools>();
                    b.WithTeklaTools<ViewSnapshotTools>();
                },
                "list the model views, create plan, elevation, section, around-objects and 3D views, delete views, an image of a view or of given parts"),
            new GroupDefinition("visualization",
                new[] { typeof(VisualizationTools) },
                b => { b.WithTeklaTools<VisualizationTools>(); },
                "temporary colours, visibility and show-only, zoom to objects, labels and temporary geometry, a status-bar message"),
            new GroupDefinition("filters",
                new[] { typeof(SelectionFilterTools) },
                b => { b.WithTeklaTools<SelectionFilterTools>(); },
                "saved selection/view filters (list, select, apply), assembly resolution, advanced filter"),
            new GroupDefinition("editing",
                new[] { typeof(ModelEditTools), typeof(PartHandleTools), typeof(MemberSplitTools), typeof(PlanUndoTools) },
                b =>
                {
                    // PlanUndoTools is registered with the editing tools; the UDA and phase tools
                    // this group also lists come from its ExtraTools.
                    b.WithTeklaTools<ModelEditTools>();
                    b.WithTeklaTools<PartHandleTools>();
                    b.WithTeklaTools<MemberSplitTools>();
                    b.WithTeklaTools<PlanUndoTools>();
                },
                "create parts, one or many in one call (beams, columns, footings, panels, plates, slabs, polybeams), catalog checks, modify/move/copy/delete, edit part properties (profile, material, numbering series of parts and assemblies, position, UDAs), edit part handles in place (plate points and edges, gaps to other parts, beam ends), split beams and columns at points, grid lines or levels, combine two beams, undo a obdedor_run_plan run (obdedor_undo_plan); also the UDA tools (find, read, set and clear) and create/rename phases, shared with properties, and the profile name search by family and size (owned by connection)",
                new[]
                {
                    UdaToolNames.Find, UdaToolNames.Get, UdaToolNames.Set, UdaToolNames.ManagePhases,
                    "obdedor_find_profiles"
                }),
            new GroupDefinition("grids",
                new[] { typeof(GridTools), typeof(PointPickTools) },
                b =>
                {
                    // PointPickTools sits in the grids group, so leaving out "grids" also removes
                    // interactive point picking.
                    b.WithTeklaTools<GridTools>();
                    b.WithTeklaTools<PointPickTools>();
                },
                "create grids, list grid lines and levels, resolve grid references like A/1 to points, find the parts at a grid reference, ask the user to click a point interactively"),
            new GroupDefinition("details",
                new[]
                {
                    typeof(DetailTools),
                    typeof(BoltGroupEditTools),
                    typeof(BoltSearchTools),
                    typeof(BoltCatalogTools),
                    typeof(PlateCornerTools)
                },
                b =>
                {
                    // BoltSearchTools is owned here, and the queries group advertises the bolt
                    // group search as an extra tool.
                    b.WithTeklaTools<DetailTools>();
                    b.WithTeklaTools<BoltGroupEditTools>();
                    b.WithTeklaTools<BoltSearchTools>();
                    b.WithTeklaTools<BoltCatalogTools>();
                    b.WithTeklaTools<PlateCornerTools>();
                },
                "bolt groups (create, read, and edit existing ones in place, layout and holes included; count, list and select them over the whole model by size, standard, tolerance, site/workshop or holes), the bolt catalog (standards, sizes, lengths), welds, cut planes, fittings, plate corner chamfers, assemblies, which parts touch a part, end-plate beam-to-column and beam-to-beam connections built from a drawing"),
            new GroupDefinition("fabrication",
                new[] { typeof(WeldTools), typeof(CopeTools), typeof(StiffenerTools), typeof(SurfaceTreatmentTools) },
                b =>
                {
                    // Only existing-weld editing is owned here; the create-weld, chamfer, notch
                    // and boolean-cut names come through FabricationToolNames.
                    b.WithTeklaTools<WeldTools>();
                    b.WithTeklaTools<CopeTools>();
                    b.WithTeklaTools<StiffenerTools>();
                    b.WithTeklaTools<SurfaceTreatmentTools>();
                },
                "fabrication detailing: existing welds (list, edit size/type/shop-site), beam flange copes, web stiffeners, surface treatments (fire paint); also lists create weld, plate corner chamfers, grid-axis notches and boolean cuts, which details and components own",
                new[]
                {
                    FabricationToolNames.CreateWeld, FabricationToolNames.Chamfers, FabricationToolNames.Notches, FabricationToolNames.BooleanCut
                }),
            new GroupDefinition("components",
                new[] { typeof(ComponentTools), typeof(ComponentCatalogTools), typeof(CustomComponentTools) },
                b =>
                {
                    // ComponentTools, ComponentCatalogTools and CustomComponentTools are owned by
                    // components; the fabrication group's extra list may advertise tools that
                    // these types declare.
                    b.WithTeklaTools<ComponentTools>();
                    b.WithTeklaTools<ComponentCatalogTools>();
                    b.WithTeklaTools<CustomComponentTools>();
                },
                "find a component type and its parameters, saved settings, suggest a connection for a joint; insert, read, edit and remove components, connections and details; boolean cuts; define, export and import custom components"),
            new GroupDefinition("macros",
                new[] { typeof(MacroTools) },
                b => { b.WithTeklaTools<MacroTools>(); },
                "list and run allow-listed Tekla macros"),
            new GroupDefinition("drawings",
                new[]
                {
                    typeof(DrawingManagementTools),
                    typeof(GaDrawingTools),
                    typeof(DrawingPropertyTools),
                    typeof(DrawingSnapshotTools),
                    typeof(DxfTools)
                },
                b =>
                {
                    // DxfTools is registered only through this group; the connection group
                    // advertises a DXF reader name as an extra tool.
                    b.WithTeklaTools<DrawingManagementTools>();
                    b.WithTeklaTools<GaDrawingTools>();
                    b.WithTeklaTools<DrawingPropertyTools>();
                    b.WithTeklaTools<DrawingSnapshotTools>();
                    b.WithTeklaTools<DxfTools>();
                },
                "find, open, save, close, create (part, assembly, cast unit, GA), rename and set titles, update, issue, delete and export drawings; orphan drawings, saved drawing settings, drawing-level UDAs, read what is on a drawing and what is selected in it, an image of a sheet, view or region; read a reference drawing's DXF file (plate sizes, dimensions, blocks; also listed by connection); what finished drawings show and the practice they follow (obdedor_drawing_profile, owned by learn); select objects or their marks in the open drawing (obdedor_select_objects inDrawing, owned by selection)",
                new[] { "obdedor_drawing_profile", "obdedor_select_objects" }),
            new GroupDefinition("drawingedit",
                new[]
                {
                    typeof(DrawingViewTools),
                    typeof(DrawingViewEditTools),
                    typeof(DrawingEditTools),
                    typeof(MarkFieldTools),
                    typeof(DrawingAnnotationTools),
                    typeof(DrawingDimensionTools)
                },
                b =>
                {
                    // DrawingEditTools and MarkFieldTools, registered here, are the two types that
                    // MovedToDrawingEdit scans to list the tools that Resolve's warning names.
                    b.WithTeklaTools<DrawingViewTools>();
                    b.WithTeklaTools<DrawingViewEditTools>();
                    b.WithTeklaTools<DrawingEditTools>();
                    b.WithTeklaTools<MarkFieldTools>();
                    b.WithTeklaTools<DrawingAnnotationTools>();
                    b.WithTeklaTools<DrawingDimensionTools>();
                },
                "a drawing's views and coordinates (view ids, scale, sheet position, view/sheet point conversion); edit views (scale, shortening, move, arrange, add sections and details); add part marks, texts, dimensions and level marks; edit mark fields and texts, hide/show objects, bolt representation, resolve mark overlaps; delete annotations"),
            new GroupDefinition("api",
                new[] { typeof(ApiExplorerTools), typeof(ObjectInspectorTools), typeof(ObjectPropertyWriteTools), typeof(ScriptTools) },
                b =>
                {
                    // ScriptTools is registered with this group whatever the configuration;
                    // according to the summary, scripts are only usable when enabled.
                    b.WithTeklaTools<ApiExplorerTools>();
                    b.WithTeklaTools<ObjectInspectorTools>();
                    b.WithTeklaTools<ObjectPropertyWriteTools>();
                    b.WithTeklaTools<ScriptTools>();
                },
                "explore the Open API (types, members, enum values, docs) and live objects (every public property of a model object); generic, read-back property writes; C# scripts against the Open API (off unless enabled in config.json)"),
            new GroupDefinition("outputs",
                new[] { typeof(ModelOutputTools) },
                b => { b.WithTeklaTools<ModelOutputTools>(); },
                "exports: IFC, NC files (and DXF from them), exact plate DXF, reports; the location breakdown IFC names its site, building and storeys from"),
            new GroupDefinition("learn",
                new[] { typeof(DesignLearnTools), typeof(DrawingProfileTools) },
                b =>
                {
                    // DrawingProfileTools is owned by learn, and the drawings group advertises its
                    // drawing-profile tool as an extra.
                    b.WithTeklaTools<DesignLearnTools>();
                    b.WithTeklaTools<DrawingProfileTools>();
                },
                "learn a finished model's design (profiles per role and span, plates, bolts, welds, components and their usual settings, which component joins which profile pair, grids, levels, numbering) and the objects that break its pattern; answer from it, check a model against it, keep an office library of profiles; learn its drawing practice (sheets, scales, views, marks, dimensions per drawing family, and every GA sheet)"),
            new GroupDefinition("savedtools",
                new[] { typeof(SavedToolTools) },
                b => { b.WithTeklaTools<SavedToolTools>(); },
                "saved tools: save a working C# script as a named tool with typed inputs (approved automatically unless approvals.autoApprove is off), list, read, run and delete them; approved ones also appear as their own project_/user_ tools (scripts must be enabled)",
                new[] { "obdedor_shared_library" }),
            new GroupDefinition("plugins",
                new[] { typeof(ConnectionPluginTools), typeof(OfficeCatalogTools), typeof(SharedLibraryTools) },
                b =>
                {
                    // OfficeCatalogTools and SharedLibraryTools are owned here, while properties,
                    // connection and savedtools advertise tools that point back into this group.
                    b.WithTeklaTools<ConnectionPluginTools>();
                    b.WithTeklaTools<OfficeCatalogTools>();
                    b.WithTeklaTools<SharedLibraryTools>();
                },
                "connection plug-ins: write a parametric Tekla connection (C# against the engine) with a dialog and sketch, keep it in an office, user or project library with revisions, build, preview in the model, and install an approved revision (automatic unless approvals.autoApprove is off); the office catalog of materials, shapes, profiles and bolt standards (approved automatically unless approvals.autoApprove is off, added to the models that lack them)"),
        };

        /// <summary>
        /// Builds a new list in Definitions order on every access; Resolve's unknown-group warning
        /// lists the known groups from it.
        /// </summary>
        public static IReadOnlyList<string> Names =>
            Definitions.Select(d => d.Name).ToList();

        public static string SummaryOf(string group)
        {
            // The match ignores case, so "Views" finds "views".
            var definition = Definitions.FirstOrDefault(d =>
                string.Equals(d.Name, group, StringComparison.OrdinalIgnoreCase));
            // An unknown or null group name gives an empty string rather than throwing.
            return definition?.Summary ?? string.Empty;
        }

        /// <summary>
        /// Which group owns each tool, keyed by the name a client calls it by.
        /// Derived from the registered [McpServerTool] members of each group's types.
        /// </summary>
        public static IReadOnlyDictionary<string, string> ToolNameToGroup()
        {
            // The case-insensitive comparer lets a client's tool name be looked up regardless of
            // case.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            foreach (var definition in Definitions)
            {
                foreach (var type in definition.Types)
                {
                    // DeclaredOnly limits the scan to each type's own methods. A tool method
                    // inherited from a base class is not found here or in Catalog. Tools are public; a
                    // private helper is not read (under Mono that loads the host types it names).
                    foreach (var method in type.GetMethods(
                        BindingFlags.Public | BindingFlags.Instance |
                        BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        // Methods without the attribute, or whose attribute leaves Name null or
                        // empty, are skipped, so only explicitly named tools get an owner. If two
                        // methods share a name, the indexer overwrites the earlier entry, and the
                        // group later in Definitions wins.
                        var attribute = method.GetCustomAttribute<McpServerToolAttribute>();
                        if (!string.IsNullOrEmpty(attribute?.Name))
                            result[attribute.Name] = definition.Name;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// What each group advertises that it does not own.
        /// </summary>
        /// <remarks>
        /// Inverted from GroupDefinition.ExtraTools and validated on the way: a name that no group
        /// registers, or one a group names as one it already owns, throws. A tool advertised by
        /// several groups records all of them.
        /// </remarks>
        public static IReadOnlyDictionary<string, IReadOnlyList<string>> ToolNameToExtraGroups()
        {
            // Every call repeats the full reflection scan to build the owner map that each
            // advertised name is checked against.
            var owner = ToolNameToGroup();
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

            foreach (var definition in Definitions)
            {
                foreach (var tool in definition.ExtraTools)
                {
                    // The advertised name must be declared by some group's type; a misspelled name
                    // throws here, which is sooner than a client would notice.
                    if (!owner.TryGetValue(tool, out var owned))
                    {
                        throw new InvalidOperationException(
                            $"Tool group '{definition.Name}' lists '{tool}' as an extra tool, but no " +
                            "registered tool has that name.");
                    }
                    // A group may only advertise tools owned elsewhere; listing one of its own
                    // tools is treated as a table error.
                    if (string.Equals(owned, definition.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            $"Tool group '{definition.Name}' lists '{tool}' as an extra tool, but it " +
                            "already owns it.");
                    }
                    // The first group to mention a tool creates its list; later groups append in
                    // Definitions order.
                    if (!result.TryGetValue(tool, out var groups))
                        result[tool] = groups = new List<string>();
                    // Groups are added in Definitions order. With "connection" and "savedtools"
                    // both naming obdedor_shared_library, its list is [connection, savedtools].
                    groups.Add(definition.Name);
                }
            }

            // Re-typed into a dictionary of IReadOnlyList values with the same case-insensitive
            // comparer, so callers cannot add groups to a tool's list through the returned
            // interface.
            var snapshot = new Dictionary<string, IReadOnlyList<string>>(
                result.Count, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in result)
                snapshot[pair.Key] = pair.Value;
            return snapshot;
        }

        /// <summary>
        /// The tools one group advertises that it does not own, in name order.
        /// </summary>
        public static IReadOnlyList<string> ExtraToolsOf(string group)
        {
            // The lookup ignores case; this method does not validate the names, unlike
            // ToolNameToExtraGroups.
            var definition = Definitions.FirstOrDefault(d =>
                string.Equals(d.Name, group, StringComparison.OrdinalIgnoreCase));
            // Sorted ordinally, so upper-case letters come before lower-case; an unknown group
            // gives an empty list.
            return (definition?.ExtraTools ?? System.Array.Empty<string>())
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>
        /// Every registered tool with its owning group, first sentence, full description and
        /// search terms, sorted by name.
        /// </summary>
        public static IReadOnlyList<ToolCatalogEntry> Catalog()
        {
            // The scan is the same as in ToolNameToGroup, but every named tool becomes its own
            // entry, so a duplicated name appears twice here instead of being overwritten.
            var entries = new List<ToolCatalogEntry>();

            foreach (var definition in Definitions)
            {
                foreach (var type in definition.Types)
                {
                    foreach (var method in type.GetMethods(
                        BindingFlags.Public | BindingFlags.Instance |
                        BindingFlags.Static | BindingFlags.DeclaredOnly))
                    {
                        var attribute = method.GetCustomAttribute<McpServerToolAttribute>();
                        // A method without the attribute or a Name is not a catalogued tool.
                        if (string.IsNullOrEmpty(attribute?.Name))
                            continue;

                        // A missing Description or ToolSearchTerms attribute becomes an empty
                        // string, and FirstSentence then returns empty for it.
                        var description = method.GetCustomAttribute<DescriptionAttribute>()?.Description ?? string.Empty;
                        var terms = method.GetCustomAttribute<ToolSearchTermsAttribute>()?.Terms ?? string.Empty;

                        entries.Add(new ToolCatalogEntry(
                            attribute.Name,
                            definition.Name,
                            FirstSentence(description),
                            description,
                            terms));
                    }
                }
            }

            // CompareOrdinal gives a stable, culture-independent order by tool name.
            entries.Sort((a, b) => string.CompareOrdinal(a.Name, b.Name));
            return entries;
        }

        /// <summary>
        /// First sentence of a tool description, cut at a word boundary with an ellipsis when it
        /// is longer than 240 characters.
        /// </summary>
        private static string FirstSentence(string description)
        {
            // Null, empty and whitespace-only descriptions all give an empty first sentence.
            if (string.IsNullOrWhiteSpace(description))
                return string.Empty;

            var text = description.Trim();
            // The sentence ends at the first period followed by a space. In "Lists bolts. Use a
            // filter." that period is at index 11, so Substring(0, 12) keeps "Lists bolts.". A
            // text whose only period is the last character has no ". ", so it is kept whole.
            var end = text.IndexOf(". ", StringComparison.Ordinal);
            var sentence = end > 0 ? text.Substring(0, end + 1) : text;

            // Most descriptions stop here; only a first sentence longer than 240 characters is
            // shortened.
            if (sentence.Length <= 240)
                return sentence;

            // LastIndexOf searches backward from index 239 for a space. For a 300-character
            // sentence whose last such space is at index 230, the result is 230 characters plus
            // "...". With no space, it is a hard cut at 240.
            var cut = sentence.LastIndexOf(' ', 239);
            return sentence.Substring(0, cut > 0 ? cut : 240).TrimEnd() + "...";
        }

        /// <summary>
        /// One line per group, each with its summary.
        /// </summary>
        public static IReadOnlyList<string> Describe()
            => Definitions.Select(d => $"{d.Name} ({d.Summary})").ToList();

        /// <summary>
        /// Every group in Definitions order, with an empty warning list.
        /// </summary>
        public static ToolGroupSelection All()
            => Select(Definitions, new List<string>());

        /// <summary>
        /// Resolves which groups to register. An environment value wins over configuration.
        ///
        /// With neither, every group is registered, or only the connection group in dynamic mode.
        /// AllGroupsKeyword enables every group; unknown names are reported and ignored, and when
        /// no valid name is left every group is enabled.
        /// </summary>
        public static ToolGroupSelection Resolve(
            IEnumerable<string>? configured,
            string? environmentValue,
            bool dynamicMode = false)
        {
            // Warnings collected here travel inside the returned selection, so a bad name never
            // stops startup.
            var warnings = new List<string>();
            // A blank or whitespace-only environment value counts as not given, and the configured
            // list is used instead.
            var environmentGiven = !string.IsNullOrWhiteSpace(environmentValue);
            // Environment names may be separated by ';' or ','. Items are trimmed later, in the
            // loop. Configured entries that are blank are dropped here.
            var raw = environmentGiven
                ? environmentValue!.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                : (configured ?? Array.Empty<string>())
                    .Where(v => !string.IsNullOrWhiteSpace(v))
                    .Select(v => v)
                    .ToArray();

            // With no names from either source, the mode decides: every group normally, or only
            // the minimal group in dynamic mode. An explicit list is honoured in both modes.
            if (raw.Length == 0)
            {
                if (!dynamicMode)
                    return Select(Definitions, warnings);

                // The result is a one-element list holding the "connection" definition.
                return Select(Definitions.Where(d => d.Name == MinimalGroup).ToList(), warnings);
            }

            // The text names whichever source supplied the list, so the user knows what to edit.
            var source = environmentGiven
                ? $"the {EnvironmentVariable} environment variable"
                : "tools.groups in config.json";

            // Kept in first-mention order and passed to Select in that order, so "grids,views"
            // registers grids before views.
            var picked = new List<GroupDefinition>();
            foreach (var name in raw)
            {
                // Trimming makes "views, grids" work the same as "views,grids".
                var trimmed = name.Trim();

                // "all" returns at once; any groups picked earlier are discarded, but the warnings
                // already recorded are kept.
                if (string.Equals(trimmed, AllGroupsKeyword, StringComparison.OrdinalIgnoreCase))
                    return Select(Definitions, warnings);

                var match = Definitions.FirstOrDefault(d =>
                    string.Equals(d.Name, trimmed, StringComparison.OrdinalIgnoreCase));

                if (match == null)
                {
                    // The unknown name is reported with the full list of known groups, and the
                    // loop goes on with the next name.
                    warnings.Add(
                        $"Tool group '{trimmed}' in {source} is not a known group and was ignored. " +
                        $"Known groups: {string.Join(", ", Names)}.");
                    continue;
                }

                // Repeats are dropped: "views,Views" adds the views group once.
                if (!picked.Contains(match))
                    picked.Add(match);
            }

            // A list made entirely of unknown names falls back to every group, not to none, and
            // adds a warning saying so.
            if (picked.Count == 0)
            {
                warnings.Add($"No valid tool group was named in {source}, so every group is enabled instead.");
                return Select(Definitions, warnings);
            }

            // Enabling 'drawings' without 'drawingedit' leaves out the drawing-edit tools, so
            // that configuration is warned about.
            void noteDrawingEdit(string why)
            {
                // The message lists every tool name registered by DrawingEditTools and
                // MarkFieldTools, sorted, and tells the user to add 'drawingedit' to the same
                // source.
                warnings.Add(why +
                    " These drawing tools moved from 'drawings' to 'drawingedit' and are NOT " +
                    $"advertised: {string.Join(", ", MovedToDrawingEdit())}. Add 'drawingedit' to " +
                    $"{source} to keep them (it also has the new view, dimension, level mark, " +
                    "part mark and text tools).");
            }

            // Plain equality is enough here because picked holds only definitions taken from the
            // table.
            var wantsDrawingsGroup = picked.Any(d => d.Name == DrawingsGroup);
            var wantsDrawingEdit = picked.Any(d => d.Name == DrawingEditGroup);

            // In dynamic mode the drawings-without-drawingedit warning is not given.
            if (!dynamicMode)
            {
                if (wantsDrawingsGroup && !wantsDrawingEdit)
                    noteDrawingEdit($"Tool groups: {source} enables 'drawings' but not 'drawingedit'.");
            }
            // Only the picked groups are registered, along with any warnings about unknown names
            // and the drawing-edit split.
            return Select(picked, warnings);
        }

        /// <summary>
        /// The tool names registered by DrawingEditTools and MarkFieldTools, sorted for a stable
        /// warning.
        /// </summary>
        private static IEnumerable<string> MovedToDrawingEdit()
            => new[] { typeof(DrawingEditTools), typeof(MarkFieldTools) }
                .SelectMany(t => t.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                    BindingFlags.Static | BindingFlags.DeclaredOnly))
                .Select(m => m.GetCustomAttribute<McpServerToolAttribute>()?.Name)
                .Where(n => !string.IsNullOrEmpty(n))
                .Select(n => n!)
                .OrderBy(n => n, StringComparer.Ordinal);

        /// <summary>
        /// Produces three parallel lists in the order of the given groups (names, all their types,
        /// and their Register actions) and passes the same warnings list instance through
        /// unchanged.
        /// </summary>
        private static ToolGroupSelection Select(IReadOnlyList<GroupDefinition> groups, List<string> warnings)
            => new ToolGroupSelection(
                groups.Select(d => d.Name).ToList(),
                groups.SelectMany(d => d.Types).ToList(),
                groups.Select(d => d.Register).ToList(),
                warnings);
    }
}
