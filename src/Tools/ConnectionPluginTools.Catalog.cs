/*
 * Checks or adds the materials, shapes, profiles and bolt standards that a plug-in definition or a
 * single request names in Tekla's catalog, and, when enabled, records what was added into an
 * office or user catalog. Catalog chooses between a dry run and a write and requires confirmation
 * before a write. It then runs office-catalog entries through RunOfficeEnsure and the request
 * through RunCatalog, and merges both into one list of lines. EnsureNeeds runs the same two stages
 * with writing on and turns their failures into warnings instead of errors. Both stages go through
 * modelService.Execute, and RecordAdditions passes added lines to OfficeCatalogService.Record,
 * with MaterialProperties building material records from request numbers and the catalog template.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TeklaMcpServer.Services.ConnectionPlugins;
using TeklaMcpServer.Services.OfficeCatalog;

namespace TeklaMcpServer.Tools
{
    public sealed partial class ConnectionPluginTools
    {
        /// <summary>
        /// Produces the catalog action's result in a fixed order: validate the scope, work out
        /// office needs, parse the request, decide whether to write, require confirmation, run the
        /// office stage, run the request stage, then record additions. Office lines come first in
        /// the returned list.
        /// </summary>
        private ImageToolResult Catalog(
            string? name,
            string scope,
            string operation,
            JsonElement? item,
            bool? dryRun,
            bool confirm,
            string? catalogScope
        )
        {
            var definition = name == null ? null : Find(name, scope);
            var readable = definition == null ? null : Readable(definition);
            // A null catalogScope means "user"; other values are trimmed and lowercased, so "
            // Office " becomes "office" before the check against OfficeCatalogSettings.Scopes.
            var locationScope = catalogScope == null ? "user" : catalogScope.Trim().ToLowerInvariant();
            if (!OfficeCatalogSettings.Scopes.Contains(locationScope))
            {
                throw new ArgumentException("catalogScope must be office or user (got '" + catalogScope + "').");
            }

            var ensure = string.Equals((operation ?? string.Empty).Trim(), "ensure", StringComparison.OrdinalIgnoreCase);
            // Office entries are looked up only for an ensure on a resolved definition without an
            // explicit item. Any read failure is discarded here (out _), which leaves an empty
            // list and skips the office stage.
            var officeNeeds = ensure && readable != null && !Given(item)
                ? OfficeNeeds(readable, out _)
                : new List<OfficeCatalogEntry>();

            // The request stays null only when the ensure has office entries to handle and the
            // definition has no catalog needs of its own (Catalog null or Any false). Then only
            // the office stage runs. A null request therefore always means op is "ensure", which
            // is why later code can dereference request on every other operation.
            PluginCatalogRequest? request = ensure && officeNeeds.Count > 0 && readable!.Catalog is not { Any: true }
                ? null
                : PluginCatalogRequest.Parse(
                    operation,
                    item,
                    readable == null ? null : new Func<PluginCatalogRequest.DefinitionNames>(() => Needs(readable)),
                    readable
                );

            var op = request?.Operation ?? "ensure";
            // The raw parameter is tested, not locationScope, so omitting catalogScope never
            // triggers this even though it defaults to "user" above.
            if (catalogScope != null && !AddOperations.Contains(op))
            {
                throw new ArgumentException(
                    "catalogScope applies to catalog=addMaterial, addShape, addProfile, addBoltStandard and importShapes only."
                );
            }

            // check never writes. addBoltStandard and ensure write only when dryRun is explicitly
            // false, and the other operations write unless dryRun is true. For example, dryRun
            // null gives a dry run for ensure but a write for addShape.
            var write = op != "check"
                && (op is "addBoltStandard" or "ensure" ? dryRun == false : !dryRun.GetValueOrDefault());

            // A write goes ahead with confirm=true or a prior user confirmation covering one
            // "connectionPluginCatalog" action; otherwise the exception carries the prompt text
            // instead of changing anything.
            if (write && !confirm && !ConfirmedByUser.Covers("connectionPluginCatalog", 1))
            {
                // Describes the target: the request's name or its file names for single
                // operations. For ensure it joins the definition's own needs and the office entry
                // names with "; ", dropping whichever part is empty.
                var what = op != "ensure"
                    ? request!.Name ?? string.Join(", ", request.Files.Select(f => Path.GetFileName(f)))
                    : "the missing catalog needs of " + readable!.Name + " ("
                        + string.Join("; ", new[]
                        {
                            NeedsText(readable),
                            officeNeeds.Count == 0
                                ? string.Empty
                                : "from the office catalog: " + string.Join(", ", officeNeeds.Select(o => o.Name))
                        }.Where(t => t.Length > 0))
                        + ")";

                throw new ConfirmRequiredException(
                    $"catalog={op} changes Tekla's catalog and needs confirm=true (dryRun=true shows what it would do first).",
                    "connectionPluginCatalog",
                    1,
                    "Add to the Tekla catalog",
                    "Add " + what + " to Tekla's catalog? Existing entries are never overwritten. A material added this way lasts for this Tekla session only (one from the office catalog is imported into the model); a shape is kept."
                );
            }

            var output = new List<CatalogLineDto>();
            var notes = new List<string>();
            // Office lines get "Office catalog: " prepended to their detail so they stay
            // distinguishable once merged with the request's lines; duplicate office notes are
            // dropped.
            if (officeNeeds.Count > 0)
            {
                var office = RunOfficeEnsure(officeNeeds, write);
                output.AddRange(office.Lines.Select(l => new CatalogLineDto
                {
                    Kind = l.Kind,
                    Name = l.Name,
                    Status = l.Status,
                    Detail = "Office catalog: " + l.Detail,
                    Suggestions = l.Suggestions,
                }));
                notes.AddRange(office.Notes.Distinct());
            }

            // With no request, an empty ensure result stands in so the merge, the notes and the
            // message below work unchanged; its DryRun mirrors the write decision.
            var catalog = request != null
                ? RunCatalog(request, write)
                : new ConnectionPluginCatalogDto { Operation = "ensure", DryRun = !write };
            catalog.Lines.InsertRange(0, output);
            notes.AddRange(request?.PersistenceNotes() ?? new List<string>());

            // Additions are recorded only after a real write of a single add operation; ensure and
            // check never record.
            if (write && request != null && AddOperations.Contains(op))
            {
                notes.AddRange(RecordAdditions(request, catalog, item, locationScope));
            }

            // Success means every line is found, would add or added, so an empty line list counts
            // as success. For check the message reads like "2 of 3 name(s) found; not found: ...";
            // for other operations it lists each line's status and adds a dry-run note when
            // nothing was written.
            return new ImageToolResult(
                new ConnectionPluginResultDto
                {
                    Action = "catalog",
                    Name = definition?.Name,
                    Success = catalog.Lines.All(l => l.Status is "found" or "would add" or "added"),
                    Catalog = catalog,
                    Notes = notes.Count == 0 ? null : notes,
                    Message = op == "check"
                        ? string.Format("{0} of {1} name(s) found", catalog.Lines.Count(l => l.Status == "found"), catalog.Lines.Count)
                            + (catalog.Lines.Any(l => l.Status == "not-found")
                                ? "; not found: "
                                    + string.Join(", ", catalog.Lines.Where(l => l.Status == "not-found").Select(l => l.Kind + " " + l.Name))
                                    + " (catalog=ensure adds the needs a definition lists; addMaterial, addShape, addProfile or addBoltStandard adds one)."
                                : ".")
                        : string.Join(" ", catalog.Lines.Select(l => l.Kind + " " + l.Name + ": " + l.Status + "."))
                            + (write
                                ? string.Empty
                                : op == "ensure"
                                    ? " Nothing was changed (dry run); dryRun=false and confirm=true add them."
                                    : " Nothing was changed (dry run)."),
                },
                Array.Empty<ToolImage>()
            );
        }

        /// <summary>
        /// Resolves the definition's needed names and returns the office catalog entries matching
        /// them. Argument, IO and access failures become a problem text and an empty list, while
        /// any other exception propagates to the caller.
        /// </summary>
        private List<OfficeCatalogEntry> OfficeNeeds(PluginDefinition definition, out string? problem)
        {
            problem = null;
            try
            {
                var names = Needs(definition);
                return OfficeCatalogService.ForNames(officeCatalog, names.Materials, names.Profiles, names.Bolts, names.Shapes);
            }
            catch (Exception failure) when (failure is ArgumentException or IOException or UnauthorizedAccessException)
            {
                problem = "The office catalog could not be read: " + failure.Message;
                return new List<OfficeCatalogEntry>();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private OfficeCatalogEnsureOutcome RunOfficeEnsure(List<OfficeCatalogEntry> entries, bool write)
        {
            // The 45-second deadline is fixed before Execute is called and handed to
            // OfficeCatalogTekla.Ensure unchanged.
            var deadline = DateTime.UtcNow.AddSeconds(45);
            return modelService.Execute<OfficeCatalogEnsureOutcome>(
                "obdedor_connection_plugin office catalog",
                model => OfficeCatalogTekla.Ensure(model, entries, write, deadline)
            );
        }

        /// <summary>
        /// Returns one record message per added line, or an empty list when recording is switched
        /// off in the office catalog settings. Lines with any other status are ignored.
        /// </summary>
        private List<string> RecordAdditions(PluginCatalogRequest request, ConnectionPluginCatalogDto answer, JsonElement? item, string scope)
        {
            var recorded = new List<string>();
            if (!officeCatalog.RecordAdditions)
            {
                return recorded;
            }

            var source = "obdedor_connection_plugin catalog=" + request.Operation;
            foreach (var line in answer.Lines.Where(l => l.Status == "added"))
            {
                switch (request.Operation)
                {
                    case "addMaterial":
                    {
                        // Material properties come from the request's numbers, with the template
                        // the catalog answer returned supplying whatever the request left out.
                        recorded.Add(OfficeCatalogService.Record(officeCatalog, scope, "materials", line.Name, MaterialProperties(request, answer.Template), null, source));
                        break;
                    }
                    case "addShape":
                    {
                        PluginShapeSolid? solid = null;
                        // The solid definition is taken from the item's "solid" property only when
                        // the item is a JSON object; otherwise the shape is recorded with Solid
                        // null.
                        if (item is { ValueKind: JsonValueKind.Object } shape && shape.TryGetProperty("solid", out var solidElement))
                        {
                            solid = JsonSerializer.Deserialize<PluginShapeSolid>(solidElement.GetRawText(), OfficeCatalogJson.Options);
                        }
                        recorded.Add(OfficeCatalogService.Record(officeCatalog, scope, "shapes", line.Name, new OfficeCatalogProperties { Solid = solid }, null, source));
                        break;
                    }
                    case "addProfile":
                    {
                        // Profile values are copied into a new dictionary so the record does not
                        // share the request's collection; an empty set is stored as null.
                        recorded.Add(OfficeCatalogService.Record(officeCatalog, scope, "profiles", line.Name, new OfficeCatalogProperties
                        {
                            From = request.From,
                            Values = request.ProfileValues.Count == 0 ? null : new Dictionary<string, double>(request.ProfileValues),
                        }, null, source));
                        break;
                    }
                    case "addBoltStandard":
                    {
                        var properties = new OfficeCatalogProperties
                        {
                            From = request.From,
                            Sizes = request.BoltSizes.Count == 0 ? null : request.BoltSizes.ToList(),
                            Lengths = request.BoltLengths.Count == 0 ? null : request.BoltLengths.ToList(),
                            Grade = request.BoltGrade,
                            Material = request.BoltMaterial,
                            ShortName = request.BoltShortName,
                        };
                        var importFile = answer.ImportFile;
                        // The bolt import file is attached only if the catalog answer named one
                        // and it exists on disk; otherwise the record has no file.
                        recorded.Add(OfficeCatalogService.Record(officeCatalog, scope, "boltStandards", line.Name, properties, importFile != null && File.Exists(importFile) ? importFile : null, source));
                        break;
                    }
                    case "importShapes":
                    {
                        // The import file is matched to the added name by file name without
                        // extension, ignoring case; an added line with no matching file is not
                        // recorded, and the first match wins if several files share the name.
                        var file = request.Files.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), line.Name, StringComparison.OrdinalIgnoreCase));
                        if (file != null)
                        {
                            recorded.Add(OfficeCatalogService.Record(officeCatalog, scope, "shapes", line.Name, new OfficeCatalogProperties(), file, source));
                        }
                        break;
                    }
                }
            }
            return recorded;
        }

        /// <summary>
        /// Builds material record properties. Each number comes from the request first, then from
        /// the template text, and is otherwise left null.
        /// </summary>
        internal static OfficeCatalogProperties MaterialProperties(PluginCatalogRequest request, IReadOnlyDictionary<string, string>? template)
        {
            // Template values are parsed with the invariant culture, so "7850.5" reads the same
            // whatever the machine locale is; unparsable text gives null.
            double? Read(string key)
            {
                if (request.Numbers.TryGetValue(key, out var given))
                {
                    return given;
                }
                return template != null
                    && template.TryGetValue(key, out var text)
                    && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed)
                    ? (double?)parsed
                    : null;
            }

            // Turns a template type into a short kind: "MATERIAL_REBAR_MESH" becomes "REBAR_MESH",
            // then "rebar_mesh", then "mesh", and "MATERIAL_STEEL" becomes "steel". The
            // "MATERIAL_" removal is case-sensitive and happens before lowercasing.
            var templateType = template != null && template.TryGetValue("type", out var type)
                ? type.Replace("MATERIAL_", string.Empty).ToLowerInvariant().Replace("rebar_mesh", "mesh")
                : null;

            var designCode = request.DesignCode;
            // A design code in the request wins; the template's value is used only when it parses
            // as an invariant integer.
            if (designCode == null
                && template != null
                && template.TryGetValue("designCode", out var codeText)
                && int.TryParse(codeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code))
            {
                designCode = code;
            }

            return new OfficeCatalogProperties
            {
                Type = request.MaterialType
                    ?? (templateType is "steel" or "concrete" or "timber" or "rebar" or "mesh" or "misc" ? templateType : "misc"),
                ProfileDensity = Read("profileDensity").GetValueOrDefault(),
                PlateDensity = Read("plateDensity").GetValueOrDefault(),
                Modulus = Read("modulus"),
                Poisson = Read("poisson"),
                Thermal = Read("thermal"),
                Aliases = request.Aliases.Count == 0 ? null : request.Aliases.ToList(),
                DesignCode = designCode,
            };
        }

        /// <summary>
        /// Summarises only the material and shape needs, such as "2 material(s): A, B; 1 shape(s):
        /// C". It returns an empty string when there are none, which lets Catalog drop that part.
        /// </summary>
        private static string NeedsText(PluginDefinition definition)
        {
            var materials = definition.Catalog?.Materials ?? new List<PluginMaterialNeed>();
            var shapes = definition.Catalog?.Shapes ?? new List<PluginShapeNeed>();
            var parts = new List<string>();
            if (materials.Count > 0)
            {
                parts.Add(string.Format("{0} material(s): {1}", materials.Count, string.Join(", ", materials.Select(m => m.Name))));
            }
            if (shapes.Count > 0)
            {
                parts.Add(string.Format("{0} shape(s): {1}", shapes.Count, string.Join(", ", shapes.Select(m => m.Name))));
            }
            return string.Join("; ", parts);
        }

        /// <summary>
        /// Adds office entries and then the definition's own catalog needs with writing on, without
        /// the dry-run or confirmation step of Catalog. Every problem goes into warnings rather
        /// than being thrown. It returns the joined notes, or null when there is nothing to report.
        /// </summary>
        private string? EnsureNeeds(PluginDefinition definition, List<string> warnings)
        {
            var notes = new List<string>();
            // A failed office read is reported as a warning; the empty list it returns skips the
            // office stage.
            var officeNeeds = OfficeNeeds(definition, out var problem);
            if (problem != null)
            {
                warnings.Add(problem);
            }

            if (officeNeeds.Count > 0)
            {
                try
                {
                    var office = RunOfficeEnsure(officeNeeds, true);
                    var added = office.Lines.Where(l => l.Status == "added").Select(l => l.Kind + " " + l.Name).ToList();
                    // Any office line that is neither added nor found becomes a warning naming its
                    // kind, name and detail.
                    foreach (var gap in office.Lines.Where(l => l.Status is not ("added" or "found")))
                    {
                        warnings.Add("Office catalog " + gap.Kind + " " + gap.Name + " was not added: " + gap.Detail);
                    }
                    notes.Add(added.Count == 0
                        ? string.Format("Office catalog: the {0} entr(ies) the definition names are all in the model.", officeNeeds.Count)
                        : "Office catalog: added " + string.Join(", ", added) + " to the model before running.");
                }
                catch (Exception ex)
                {
                    warnings.Add(
                        "The office catalog entries of " + definition.Name + " could not be ensured (" + ex.Message
                        + "); the joint code runs without them."
                    );
                }
            }

            // A definition with no catalog needs of its own stops here, keeping only the office
            // notes.
            if (!PluginGenerator.HasNeeds(definition))
            {
                return notes.Count == 0 ? null : string.Join(" ", notes);
            }

            try
            {
                // Parses an ensure request straight from the definition, without an item or a name
                // lookup, and always writes.
                var ensured = RunCatalog(PluginCatalogRequest.Parse("ensure", null, null, definition), write: true);
                var added = ensured.Lines.Where(l => l.Status == "added").Select(l => l.Kind + " " + l.Name).ToList();
                foreach (var gap in ensured.Lines.Where(l => l.Status is not ("added" or "found")))
                {
                    warnings.Add("Catalog need " + gap.Kind + " " + gap.Name + " was not added: " + gap.Detail);
                }
                notes.Add(added.Count == 0
                    ? "Catalog needs (" + NeedsText(definition) + "): all already in the catalog."
                    : "Catalog needs: added " + string.Join(", ", added) + " before running"
                        + (ensured.Lines.Any(l => l.Status == "added" && l.Kind == "material")
                            ? " (a material added this way lasts for this Tekla session only; the installed plug-in adds it again whenever it runs)."
                            : "."));
            }
            catch (Exception ex)
            {
                warnings.Add(
                    "The catalog needs of " + definition.Name + " could not be ensured (" + ex.Message
                    + "); the joint code runs without them."
                );
            }

            return notes.Count == 0 ? null : string.Join(" ", notes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private ConnectionPluginCatalogDto RunCatalog(PluginCatalogRequest request, bool write)
        {
            // Runs the request against the model through modelService, passing the configured name
            // prefix to PluginCatalogTekla.Run.
            return modelService.Execute<ConnectionPluginCatalogDto>(
                "obdedor_connection_plugin catalog",
                model => PluginCatalogTekla.Run(model, request, write, settings.NamePrefix)
            );
        }
    }
}
