/*
 * Creates and checks entries in the Tekla Structures catalogs (materials, shapes, library profiles
 * and bolt standards) for one request, and can export a bolt standard to a file. Run casts the
 * model, may add a step suggesting the name prefix, and hands request.Operation to one handler.
 * Each handler appends CatalogLineDto lines to the shared answer and sets their status and detail.
 * When write is false, the adding handlers stop before they insert or import anything, but the
 * bolt path still exports and writes its files. Bolt standards take a route of their own: an
 * export, a text rename by BoltStandardFile, and a folder import. FindExport uses the watched
 * model-folder files to recover an export that Tekla wrote beside the model instead of where it
 * was asked to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The office catalogs (materials, shapes, library profiles, bolt standards) against the live attached
    /// Tekla Structures. An entry that already exists is never overwritten; what happened is reported
    /// (status, detail, steps).
    /// </summary>
    public static class PluginCatalogTekla
    {
        /// <summary>
        /// Finds the first catalog bolt item whose Standard equals standard exactly (ordinal,
        /// case-sensitive) and has Tekla export it toward folder/fileName. It returns the full path
        /// of the file that ends up at that requested place, or null with problem set. steps
        /// receives a note when the file had to be recovered from the model folder.
        /// </summary>
        internal static string ExportBoltStandardTo(Model model, string standard, string folder,
            string fileName, List<string> steps, out string problem)
        {
            problem = null;
            BoltItem source = null;
            // The enumerator is walked only until the first match, because one item of a standard
            // is enough to export it.
            var bolts = new CatalogHandler().GetBoltItems();
            while (bolts.MoveNext())
            {
                var bolt = bolts.Current;
                if (bolt != null && string.Equals(bolt.Standard, standard, StringComparison.Ordinal)) { source = bolt; break; }
            }
            if (source == null)
            {
                problem = "No bolt standard named " + standard + " is in the catalog.";
                return null;
            }
            // CreateDirectory does nothing when the folder already exists, so the requested folder
            // is there before Tekla is asked to write into it.
            Directory.CreateDirectory(folder);
            var requested = Path.Combine(folder, fileName);

            // Tekla writes next to the model when it cannot reach the requested folder, so the directories
            // it is likely to have written into are watched for a file it created during the call.
            var modelPath = ModelFolder(model);
            // With a model path, three names are watched in the model folder: the requested file
            // name, the raw standard plus .bass, and its Safe form. Distinct removes repeats; for
            // standard 'M16' with fileName 'M16.bass', all three are the same and one path
            // remains. Without a model path nothing is watched.
            var watched = modelPath == null ? new List<string>()
                : new[] { Path.GetFileName(requested), standard + ".bass", Safe(standard) + ".bass" }
                    .Distinct(StringComparer.OrdinalIgnoreCase).Select(f => Path.Combine(modelPath, f)).ToList();
            // Each watched path maps to its last write time before the export, or null when the
            // file is absent. FindExport later accepts a watched file only if it is new or has
            // been written since, so a file left by an earlier export is not taken for this one.
            var before = watched.ToDictionary(f => f, f => File.Exists(f) ? (DateTime?)File.GetLastWriteTimeUtc(f) : null,
                StringComparer.OrdinalIgnoreCase);

            // exported starts as the requested path and is passed by ref, so afterwards it holds
            // whatever path Tekla reports. That path may be relative or may point somewhere other
            // than folder.
            var exported = requested;
            if (!source.ExportBoltStandard(ref exported))
            {
                problem = "Tekla did not export the standard " + standard + " (BoltItem.ExportBoltStandard returned false).";
                return null;
            }
            var where = FindExport(requested, exported, modelPath, watched, before, folder, steps);
            if (where == null)
            {
                problem = "Tekla reported the export of " + standard + " ('" + exported + "') but no new file was found at " + requested
                    + (modelPath == null ? "." : " or in the model folder " + modelPath + ".");
                return null;
            }
            // When the file was found somewhere else (Tekla's own path, or moved out of the model
            // folder under its own name), it is moved to the requested name, so the caller always
            // gets folder/fileName back. A file already at that name is deleted first, because
            // File.Move will not replace an existing target.
            if (!string.Equals(Path.GetFullPath(where), Path.GetFullPath(requested), StringComparison.OrdinalIgnoreCase))
            {
                if (File.Exists(requested)) File.Delete(requested);
                File.Move(where, requested);
                where = requested;
            }
            return where;
        }

        /// <summary>A name to use as a file name: the same letters, digits, '-' and '_' the catalogs keep; every other character becomes '_'.</summary>
        internal static string SafeFileName(string name) { return Safe(name); }

        /// <summary>Runs the office's catalog request against the live model and writes nothing unless write. Tekla's boundary: no logger, no JSON in here.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ConnectionPluginCatalogDto Run(object modelObject, PluginCatalogRequest request, bool write, string namePrefix)
        {
            // The model is taken as object and cast here; anything other than a Model throws
            // InvalidCastException.
            var model = (Model)modelObject;
            // DryRun is the inverse of write, so every answer states whether the catalog could
            // have been changed.
            var answer = new ConnectionPluginCatalogDto { Operation = request.Operation, DryRun = !write };
            // The prefix is the office's convention for its own additions; it is a suggestion, never enforced.
            var name = request.Name;
            // The prefix hint is added only when a name is given, a prefix is set, the name does
            // not start with it (ordinal, case-sensitive) and the operation is not check. For
            // example, prefix 'OF_' with name 'S355X' suggests 'OF_S355X'. Steps is created here
            // on first use because it may still be null.
            if (name != null && !string.IsNullOrEmpty(namePrefix) && !name.StartsWith(namePrefix, StringComparison.Ordinal) && request.Operation != "check")
                (answer.Steps ?? (answer.Steps = new List<string>()))
                    .Add("The office prefix is " + namePrefix + ": a name like " + namePrefix + name + " keeps office additions apart from Tekla's own (suggested, not required).");
            // An operation that matches no case returns the answer with no lines, carrying only
            // the prefix step if one was added.
            switch (request.Operation)
            {
                case "check": Check(request, answer); break;
                case "ensure": Ensure(request, answer, write); break;
                case "addMaterial": AddMaterial(request, answer, write); break;
                case "addShape": AddShape(request, answer, write); break;
                case "addProfile": AddProfile(request, answer, write); break;
                case "addBoltStandard": AddBoltStandard(model, request, answer, write); break;
                case "importShapes": ImportShapes(request, answer, write); break;
            }
            return answer;
        }

        //
        // Checking what the catalog already holds: what was asked for, by grade or standard, against what
        // Tekla lists. A miss lists what the catalog does hold (the check of a name must not be only a
        // refusal).

        private static void Ensure(PluginCatalogRequest request, ConnectionPluginCatalogDto answer, bool write)
        {
            // Each ensure item goes through the same add method as a single request; any operation
            // other than addMaterial is treated as a shape. before marks where this item's lines
            // start, so only the lines it added are looked at.
            foreach (var wanted in request.EnsureItems)
            {
                var before = answer.Lines.Count;
                if (wanted.Operation == "addMaterial") AddMaterial(wanted, answer, write);
                else AddShape(wanted, answer, write);
                // In an ensure, an entry that already exists is the wanted outcome, so its exists
                // line is relabelled found with a neutral detail. Lines marked would add, added or
                // failed stay as the add method left them.
                foreach (var line in answer.Lines.Skip(before).Where(l => l.Status == "exists"))
                {
                    line.Status = "found";
                    line.Detail = "Already in the catalog; left as it is.";
                }
            }
        }

        private static void Check(PluginCatalogRequest request, ConnectionPluginCatalogDto answer)
        {
            // Materials and profiles are checked through TeklaCatalog and mapped by Line; bolt
            // standards and shapes are checked in this method.
            foreach (var material in request.CheckMaterials)
                answer.Lines.Add(Line("material", TeklaCatalog.CheckMaterial(material)));
            foreach (var profile in request.CheckProfiles)
                answer.Lines.Add(Line("profile", TeklaCatalog.CheckProfile(profile)));
            // The bolt catalog is read once, and only when bolt standards were asked for, because
            // BoltStandards walks every bolt item.
            if (request.CheckBoltStandards.Count > 0)
            {
                var held = BoltStandards();
                foreach (var standard in request.CheckBoltStandards)
                {
                    // The lookup is exact and case-sensitive, since the set is ordinal. On a miss,
                    // up to six held standards are suggested that contain the name or are
                    // contained in it, ignoring case. So 'm16' is not found, but a held 'M16' is
                    // offered as a suggestion.
                    var found = held.Contains(standard);
                    answer.Lines.Add(new CatalogLineDto
                    {
                        Kind = "boltStandard",
                        Name = standard,
                        Status = found ? "found" : "not-found",
                        Suggestions = found ? null : held.Where(s => s.IndexOf(standard, StringComparison.OrdinalIgnoreCase) >= 0
                            || standard.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0).Take(6).ToList(),
                        Detail = found ? null : string.Format("{0} bolt standards in the catalog; none is named {1}.", held.Count, standard)
                    });
                }
            }
            // Shapes are checked one at a time through ShapeExists and get no suggestions.
            foreach (var shape in request.CheckShapes)
                answer.Lines.Add(new CatalogLineDto { Kind = "shape", Name = shape, Status = ShapeExists(shape) ? "found" : "not-found" });
        }

        /// <summary>
        /// An empty suggestion list becomes null rather than an empty list; a non-empty one is
        /// copied into a new list by ToList.
        /// </summary>
        private static CatalogLineDto Line(string kind, CatalogCheckResult result)
        {
            return new CatalogLineDto
            {
                Kind = kind,
                Name = result.Name,
                Status = result.Status,
                Detail = result.Detail,
                Suggestions = result.Suggestions.Count == 0 ? null : result.Suggestions.ToList()
            };
        }

        internal static SortedSet<string> BoltStandards()
        {
            // The standards are the distinct Standard values over the catalog's bolt items.
            var standards = new SortedSet<string>(StringComparer.Ordinal);
            var grades = new CatalogHandler().GetBoltItems();
            while (grades.MoveNext())
            {
                var grade = grades.Current;
                if (grade != null && !string.IsNullOrWhiteSpace(grade.Standard)) standards.Add(grade.Standard);
            }
            return standards;
        }

        internal static bool ShapeExists(string name)
        {
            // Select on a ShapeItem that holds only the name serves as the existence test. Any
            // exception counts as not found, so a check never throws.
            try { return new ShapeItem { Name = name }.Select(); } catch (Exception) { return false; }
        }

        //
        // Adding. Each operation first looks up what the catalog holds under the name; an existing row is
        // never replaced from here. The answer names what happened either way.

        private static void AddMaterial(PluginCatalogRequest request, ConnectionPluginCatalogDto answer, bool write)
        {
            var name = request.Name;
            var line = new CatalogLineDto { Kind = "material", Name = name };
            // The line is added to the answer before anything is decided and is filled in
            // afterwards, so every return path leaves exactly one line for this request.
            answer.Lines.Add(line);
            // Select on a fresh MaterialItem looks the name up; on a hit the method stops with
            // exists before any value is read.
            if (new MaterialItem().Select(name))
            {
                line.Status = "exists";
                line.Detail = "A material named " + name + " is already in the catalog; it is left as it is (never overwritten). Use it, or choose another name.";
                return;
            }
            var material = new MaterialItem();
            // With From, the new material starts from the source's type, densities, modulus,
            // Poisson ratio, thermal dilatation and design code; aliases are not copied. The same
            // values go into answer.Template as invariant-culture text, so the caller sees them in
            // the source's units.
            if (request.From != null)
            {
                var source = new MaterialItem();
                if (!source.Select(request.From))
                {
                    line.Status = "failed";
                    line.Detail = "No material named " + request.From + " to copy from (catalog=check lists close names).";
                    return;
                }
                material.Type = source.Type;
                material.ProfileDensity = source.ProfileDensity;
                material.PlateDensity = source.PlateDensity;
                material.ModulusOfElasticity = source.ModulusOfElasticity;
                material.PoissonsRatio = source.PoissonsRatio;
                material.ThermalDilatation = source.ThermalDilatation;
                material.DesignCode = source.DesignCode;
                answer.Template = new Dictionary<string, string>
                {
                    ["from"] = request.From,
                    ["type"] = source.Type.ToString(),
                    ["profileDensity"] = N(source.ProfileDensity),
                    ["plateDensity"] = N(source.PlateDensity),
                    ["modulus"] = N(source.ModulusOfElasticity),
                    ["poisson"] = N(source.PoissonsRatio),
                    ["thermal"] = N(source.ThermalDilatation),
                    ["designCode"] = source.DesignCode.ToString(CultureInfo.InvariantCulture)
                };
            }
            material.MaterialName = name;
            // An explicit MaterialType replaces the copied type, and any value other than steel,
            // timber or concrete becomes misc. With neither MaterialType nor From the type is
            // misc; with From alone it stays the source's type.
            if (request.MaterialType != null)
                material.Type = request.MaterialType == "steel" ? MaterialItem.MaterialItemTypeEnum.MATERIAL_STEEL
                    : request.MaterialType == "timber" ? MaterialItem.MaterialItemTypeEnum.MATERIAL_TIMBER
                    : request.MaterialType == "concrete" ? MaterialItem.MaterialItemTypeEnum.MATERIAL_CONCRETE
                    : MaterialItem.MaterialItemTypeEnum.MATERIAL_MISC;
            else if (request.From == null) material.Type = MaterialItem.MaterialItemTypeEnum.MATERIAL_MISC;
            // Given numbers replace the copied ones key by key and are used as given, in Tekla's
            // catalog units. Keys outside the five handled here are ignored without a message.
            foreach (var pair in request.Numbers)
            {
                var value = pair.Value;
                switch (pair.Key)
                {
                    case "profileDensity": material.ProfileDensity = value; break;
                    case "plateDensity": material.PlateDensity = value; break;
                    case "modulus": material.ModulusOfElasticity = value; break;
                    case "poisson": material.PoissonsRatio = value; break;
                    case "thermal": material.ThermalDilatation = value; break;
                }
            }
            // Aliases fill AliasName1, AliasName2 and AliasName3 in order. From the third alias
            // on, every alias goes to AliasName3, so with four aliases the fourth replaces the
            // third.
            for (var i = 0; i < request.Aliases.Count; i++)
                switch (i)
                {
                    case 0: material.AliasName1 = request.Aliases[i]; break;
                    case 1: material.AliasName2 = request.Aliases[i]; break;
                    default: material.AliasName3 = request.Aliases[i]; break;
                }
            if (request.DesignCode.HasValue) material.DesignCode = request.DesignCode.Value;
            // The summary shows the values that would be written after the copy and the overrides,
            // printed through N; a Poisson ratio of 0.30 shows as 0.3.
            var summary = string.Format("type {0}, profile density {1}, plate density {2}, E {3}, ",
                material.Type, N(material.ProfileDensity), N(material.PlateDensity), N(material.ModulusOfElasticity))
                + "Poisson " + N(material.PoissonsRatio) + ", thermal " + N(material.ThermalDilatation)
                + " (Tekla's catalog units" + (request.From == null ? "; copy from an existing material to see them" : ", as " + request.From) + ")";
            // A dry run ends here with would add, before Insert is called.
            if (!write)
            {
                line.Status = "would add";
                line.Detail = "Would add the material " + name + ": " + summary + ". Run with dryRun=false and confirm=true to add it.";
                return;
            }
            // After a successful Insert the material is selected again by name, so the detail says
            // whether the catalog reads it back. A refused Insert is reported without that check.
            var added = material.Insert();
            line.Status = added ? "added" : "failed";
            line.Detail = added
                ? "Added the material " + name + ": " + summary + ". "
                    + (new MaterialItem().Select(name) ? "It reads back from the catalog." : "It does NOT read back from the catalog yet.")
                : "Tekla refused the material " + name + " (MaterialItem.Insert returned false: an invalid value, or the name exists after all).";
        }

        private static void AddShape(PluginCatalogRequest request, ConnectionPluginCatalogDto answer, bool write)
        {
            var name = request.Name;
            var mesh = request.Mesh;
            var line = new CatalogLineDto { Kind = "shape", Name = name };
            answer.Lines.Add(line);
            if (ShapeExists(name))
            {
                line.Status = "exists";
                line.Detail = "A shape named " + name + " is already in the catalog; it is left as it is. Use it, or choose another name.";
                return;
            }
            // Each vertex becomes a Vector from its first three entries. Outer and Inner are
            // turned into the arrays and the face-keyed dictionary that the FacetedBrep
            // constructor takes.
            var brep = new FacetedBrep(mesh.Vertices.Select(v => new Vector(v[0], v[1], v[2])).ToArray(), mesh.Outer.ToArray(),
                mesh.Inner.ToDictionary(p => p.Key, p => p.Value.ToArray()));
            var faults = new List<KeyValuePair<int, Polymesh.PolymeshHealthCheckEnum>>();
            // Validate with every check enabled fills faults with face and problem pairs; only the
            // first ten go into the detail.
            if (!Polymesh.Validate(brep, Polymesh.PolymeshCheckerFlags.PolymeshCheckAll, ref faults))
            {
                line.Status = "failed";
                line.Detail = "The solid (" + mesh.Description + ") is not a valid shape: "
                    + string.Join(", ", faults.Take(10).Select(i => string.Format("face {0}: {1}", i.Key, i.Value))) + ". Nothing was added.";
                return;
            }
            // The face count is taken from Outer, one outer loop per face.
            var summary = string.Format("{0}: {1} vertices, {2} faces, z up", mesh.Description, mesh.Vertices.Count, mesh.Outer.Count);
            if (!write)
            {
                line.Status = "would add";
                line.Detail = "Would add the shape " + name + " (" + summary + "); Polymesh.Validate passed. Run with dryRun=false and confirm=true to add it.";
                return;
            }
            // The shape is inserted with positive z as its up axis, which the summary reports as
            // 'z up'.
            var added = new ShapeItem
            {
                Name = name,
                ShapeFacetedBrep = brep,
                UpAxis = ShapeUpAxis.PositiveZ
            }.Insert();
            line.Status = added ? "added" : "failed";
            line.Detail = added
                ? "Added the shape " + name + " (" + summary + "). Use it as an item part (profile = the shape name) or ctx.Item in a plug-in."
                : "Tekla refused the shape " + name + " (ShapeItem.Insert returned false; a shape with the same geometry may exist already).";
        }

        private static void AddProfile(PluginCatalogRequest request, ConnectionPluginCatalogDto answer, bool write)
        {
            var name = request.Name;
            var from = request.From;
            // A library profile is only ever made by copying an existing one (From) under the new
            // name and then changing the named parameters. The answer's Template lists every
            // parameter of the source whether or not anything is written.
            var line = new CatalogLineDto { Kind = "profile", Name = name };
            answer.Lines.Add(line);
            if (new LibraryProfileItem().Select(name))
            {
                line.Status = "exists";
                line.Detail = "A library profile named " + name + " is already in the catalog; it is left as it is.";
                return;
            }
            var source = new LibraryProfileItem();
            // Only a library profile can be a source; if From names none, Select fails and nothing
            // is copied.
            if (!source.Select(from))
            {
                line.Status = "failed";
                line.Detail = "No library profile named " + from + " to copy (a parametric profile cannot be copied this way; obdedor_find_profiles finds names).";
                return;
            }
            // The names to give, and the whole parameter set (value + property) for the answer: Tekla names a
            // parameter by Symbol ("T", "B", "W", "H"), else by Property ("PROFILE_T", "WIDTH"; for a round
            // tube "PROFILE_T", "C"), and the same symbol appears once as a parameter and once printed as a
            // value, so both lists are shown.
            var parameters = Parameters(source);
            answer.Template = new Dictionary<string, string>(StringComparer.Ordinal);
            // The first parameter under a key wins, so a later parameter with the same symbol or
            // property is left out of Template. A value prints as, for example, '10 (PROFILE_T)',
            // with ' [analysis]' appended for an analysis parameter.
            foreach (var pair in parameters)
            {
                var parameter = pair.Item1;
                var analysis = pair.Item2;
                if (!answer.Template.ContainsKey(Key(parameter)))
                    answer.Template[Key(parameter)] = N(parameter.Value) + (string.IsNullOrEmpty(parameter.Property) ? string.Empty : " (" + parameter.Property + ")") + (analysis ? " [analysis]" : string.Empty);
            }
            // Every requested key must match some parameter by symbol or property, ignoring case,
            // before anything is copied. One unknown key fails the whole request, so no partial
            // copy is made.
            var unknown = request.ProfileValues.Keys.Where(k => !parameters.Any(p => Matches(p.Item1, k))).ToList();
            if (unknown.Count > 0)
            {
                line.Status = "failed";
                line.Detail = from + " has no parameter " + string.Join(", ", unknown)
                    + "; its parameters are listed in template (symbol: value).";
                return;
            }
            // A dry run ends here; nothing has been copied yet.
            if (!write)
            {
                line.Status = "would add";
                line.Detail = "Would copy " + from + " to " + name
                    + (request.ProfileValues.Count == 0 ? " unchanged" : " with " + string.Join(", ", request.ProfileValues.Select(v => v.Key + " = " + N(v.Value))))
                    + ", then save the profile database. Run with dryRun=false and confirm=true.";
                return;
            }
            // ProfileCatalogCache is told of a change before Copy touches the catalog.
            ProfileCatalogCache.MarkChanged();
            if (!source.Copy(name))
            {
                line.Status = "failed";
                line.Detail = "Tekla refused to copy " + from + " to " + name + " (LibraryProfileItem.Copy returned false).";
                return;
            }
            // The copy is selected again by name and its own parameters are changed, so source
            // keeps its values.
            var copied = new LibraryProfileItem();
            if (!copied.Select(name))
            {
                line.Status = "failed";
                line.Detail = "The copy " + name + " does not read back; nothing more was changed.";
                return;
            }
            var changed = 0;
            var entryChanged = false;
            var analysisGiven = new HashSet<string>(StringComparer.Ordinal);
            var used = new HashSet<string>(StringComparer.Ordinal);
            // Plain parameters come first, then analysis ones. Each parameter takes the first
            // unused request key that matches it. used stops one key from setting two parameters,
            // so a key naming a symbol shared by a plain and an analysis parameter sets only the
            // plain one.
            foreach (var pair in Parameters(copied))
            {
                var parameter = pair.Item1;
                var analysis = pair.Item2;
                var named = request.ProfileValues.Keys.FirstOrDefault(k => !used.Contains(k) && Matches(parameter, k));
                if (named == null) continue;
                used.Add(named);
                parameter.Value = request.ProfileValues[named];
                // An analysis parameter goes through the method that is meant for them ("not visible to the
                // user"), not the entry write; Modify then makes the copy's own entry agree with both sets,
                // which the plain write did not do.
                if (analysis)
                {
                    copied.ModifyProfileItemAnalysisParameter(parameter);
                    // analysisGiven records the properties set here, so the stale check below
                    // leaves them out.
                    analysisGiven.Add(parameter.Property);
                }
                else
                {
                    copied.ModifyProfileItemParameter(parameter);
                    entryChanged = true;
                }
                changed++;
            }
            // Modify runs only when at least one parameter changed; an unchanged copy counts as
            // modified.
            var modified = changed == 0 || copied.Modify();
            // The profile database is saved whether or not Modify succeeded, and the detail
            // reports both outcomes.
            var saved = new CatalogHandler().SaveProfileDatabase();
            line.Status = modified ? "added" : "failed";
            line.Detail = (modified
                    ? string.Format("Copied {0} to {1}, {2} parameter(s) changed", from, name, changed)
                    : "Copied " + from + " to " + name + ", but Tekla refused the changed parameters (Modify returned false)")
                + (saved ? "; the profile database was saved." : "; SaveProfileDatabase returned false: the profile may last only for this session.");
            // The analysis values are not worked out from the dimensions (Tekla's own "Calculate"), so a copy
            // with only p1..p9 changed still has the source's a1..a16. Only asked for when the section
            // changed: an unchanged copy of a rounded steel size keeps the maker's recorded figures.
            var stale = Parameters(copied).Where(p => p.Item2 && !analysisGiven.Contains(p.Item1.Property)).Select(p => Key(p.Item1)).ToList();
            // The warning needs a successful Modify, at least one plain parameter changed, and at
            // least one analysis parameter not given. For example, changing only T and B lists
            // every analysis key of the copy.
            if (modified && entryChanged && stale.Count > 0)
                answer.Steps = (answer.Steps ?? new List<string>()).Concat(new[]
                {
                    "WARNING: the analysis values of " + name + " are still " + from + "'s (" + string.Join(", ", stale)
                        + "); Tekla does not recompute them when dimensions change, and a part's weight and volume follow the cross-section area A. Give them in item.values (the template lists them, marked [analysis]) or press Calculate in Tekla's profile catalog."
                }).ToList();
        }

        /// <summary>The profile's parameters and analysis parameters (symbol or property name, value): Tekla's ModifyProfileItemParameter and ModifyProfileItemAnalysisParameter lookups.</summary>
        private static List<Tuple<ProfileItemParameter, bool>> Parameters(LibraryProfileItem item)
        {
            // A null list counts as empty, and OfType skips entries that are not
            // ProfileItemParameter. The flag is false for a plain parameter and true for an
            // analysis one, and the plain ones come first.
            return (item.aProfileItemParameters ?? new System.Collections.ArrayList()).OfType<ProfileItemParameter>().Select(p => Tuple.Create(p, false))
                .Concat((item.aProfileItemAnalysisParameters ?? new System.Collections.ArrayList()).OfType<ProfileItemParameter>().Select(p => Tuple.Create(p, true))).ToList();
        }

        /// <summary>
        /// The symbol when there is one, else the property; this is the name shown in Template and
        /// in the stale warning.
        /// </summary>
        private static string Key(ProfileItemParameter parameter) { return string.IsNullOrEmpty(parameter.Symbol) ? parameter.Property : parameter.Symbol; }

        private static bool Matches(ProfileItemParameter parameter, string key)
        {
            // A key matches by symbol or by property, ignoring case, so both 'w' and 'width'
            // address a parameter with symbol W and property WIDTH.
            return string.Equals(parameter.Symbol, key, StringComparison.OrdinalIgnoreCase) || string.Equals(parameter.Property, key, StringComparison.OrdinalIgnoreCase);
        }

        private static void AddBoltStandard(Model model, PluginCatalogRequest request, ConnectionPluginCatalogDto answer, bool write)
        {
            // A new bolt standard is built from an existing one. Its export is read as text and
            // renamed by BoltStandardFile.Rename, with any given sizes, lengths, grade, material
            // and short name applied. The result is written alone into an import folder and, only
            // with write, imported and then looked up by name.
            var name = request.Name;
            var from = request.From;
            var line = new CatalogLineDto { Kind = "boltStandard", Name = name };
            answer.Lines.Add(line);
            // The new name must not already be a standard (ordinal compare); this check is what
            // stands between the folder import and an existing standard.
            if (BoltStandards().Contains(name))
            {
                line.Status = "exists";
                line.Detail = "A bolt standard named " + name + " is already in the catalog; importing over it would overwrite it without warning, so nothing was done.";
                return;
            }
            BoltItem source = null;
            // As in ExportBoltStandardTo, the first bolt item whose standard equals From is enough
            // to export it.
            var grades = new CatalogHandler().GetBoltItems();
            while (grades.MoveNext())
            {
                var grade = grades.Current;
                if (grade != null && string.Equals(grade.Standard, from, StringComparison.Ordinal)) { source = grade; break; }
            }
            if (source == null)
            {
                line.Status = "failed";
                line.Detail = "No bolt standard named " + from + " to start from (catalog=check with boltStandards lists close names).";
                return;
            }
            // Two folders: the export (Tekla's whole .bass, untouched, kept as the record) and the import
            // (only the renamed copy: a folder import reads every .bass of the folder, so one folder would
            // import that many standards).
            var root = PluginCatalogRequest.NewImportFolder("bolt-" + Safe(name));
            var exportFolder = Path.Combine(root, "export");
            var importFolder = Path.Combine(root, "import");
            Directory.CreateDirectory(exportFolder);
            Directory.CreateDirectory(importFolder);
            // The export is requested under the Safe form of the source name, so a source named 'A
            // B/1' is exported as 'A_B_1.bass'.
            var requested = Path.Combine(exportFolder, Safe(from) + ".bass");
            var modelPath = ModelFolder(model);
            // Here only the requested file name and the raw source name plus .bass are watched;
            // the Safe form already is the requested name.
            var watched = modelPath == null ? new List<string>()
                : new[] { Path.GetFileName(requested), from + ".bass" }.Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(f => Path.Combine(modelPath, f)).ToList();
            var before = watched.ToDictionary(f => f, f => File.Exists(f) ? (DateTime?)File.GetLastWriteTimeUtc(f) : null, StringComparer.OrdinalIgnoreCase);
            var exported = requested;
            if (!source.ExportBoltStandard(ref exported))
            {
                line.Status = "failed";
                line.Detail = "Tekla did not export the standard " + from + " (BoltItem.ExportBoltStandard returned false).";
                return;
            }
            var steps = new List<string>();
            // A file recovered from the model folder is moved into exportFolder by FindExport, and
            // its note goes to the local steps list.
            var exportedFile = FindExport(requested, exported, modelPath, watched, before, exportFolder, steps);
            if (exportedFile == null)
            {
                line.Status = "failed";
                line.Detail = "Tekla reported the export of " + from + " ('" + exported + "') but no new file was found at " + requested
                    + (modelPath == null ? "." : " or in the model folder " + modelPath + ".");
                return;
            }
            BoltStandardRenamed renamed;
            try
            {
                // Rename works on the whole export text. An ArgumentException from it becomes a
                // failed line that keeps its message and points at the export, which stays on
                // disk.
                renamed = BoltStandardFile.Rename(File.ReadAllText(exportedFile), from, name,
                    request.BoltSizes, request.BoltLengths, request.BoltGrade, request.BoltMaterial, request.BoltShortName);
            }
            catch (ArgumentException error)
            {
                line.Status = "failed";
                line.Detail = error.Message + " The export is kept at " + exportedFile + ".";
                return;
            }
            var importFile = Path.Combine(importFolder, Safe(name) + ".bass");
            // The import file is written as UTF-8 without a byte order mark.
            File.WriteAllText(importFile, renamed.Text, new UTF8Encoding(false));
            answer.ImportFolder = importFolder;
            answer.ImportFile = importFile;
            // ImportText keeps only the first 1500 characters plus a note of the full length; a
            // 4200-character file shows 1500 characters and '... (4200 characters in all)'.
            answer.ImportText = renamed.Text.Length <= 1500 ? renamed.Text
                : renamed.Text.Substring(0, 1500) + Environment.NewLine + "... (" + renamed.Text.Length.ToString(CultureInfo.InvariantCulture) + " characters in all)";
            // The export notes from FindExport are appended after any earlier steps, such as the
            // prefix hint, and are followed by three fixed notes.
            answer.Steps = (answer.Steps ?? new List<string>()).Concat(steps.Concat(new[]
            {
                "Tekla's export of " + from + ": " + exportedFile + ". The new standard: " + importFile
                    + ", the only file in its folder (an import reads every .bass in the folder). " + renamed.Summary,
                "The .bass format (JSON) is read from a live export; whether Tekla imports the renamed file is not verified live yet. To import by hand: Catalogs > Bolt catalog > Import, choose the file.",
                "Head, thread and other dimensions are the template's (p1..p6 of each bolt): for a real wood screw change them in the bolt catalog from the maker's sheet."
            })).ToList();
            if (!write)
            {
                line.Status = "would add";
                line.Detail = "Wrote the import file for " + name + " from " + from + "; nothing was imported (a dry run is the default for bolt standards). " + renamed.Summary;
                return;
            }
            // ImportBoltItems reads the whole import folder, which holds only the renamed file.
            // Success needs both a true result and the name being listed afterwards.
            var imported = new CatalogHandler().ImportBoltItems(importFolder);
            var now = BoltStandards().Contains(name);
            line.Status = imported && now ? "added" : "failed";
            line.Detail = imported && now
                ? "Imported the standard " + name + " from " + importFile + ". " + renamed.Summary
                : "The import of " + importFile + " " + (imported ? "ran but the standard does not read back" : "was refused (ImportBoltItems returned false)") + "; import it by hand (steps).";
        }

        /// <summary>The folder the model is saved in (null when the model has no path yet); only used to watch where Tekla wrote.</summary>
        private static string ModelFolder(Model model)
        {
            try
            {
                // A blank path, or any exception while reading it, gives null, which switches off
                // the model-folder watch in the callers.
                var path = model.GetInfo()?.ModelPath;
                return string.IsNullOrWhiteSpace(path) ? null : path;
            }
            catch (Exception) { return null; }
        }

        /// <summary>Tekla sometimes writes where it is (a wrong export folder, a missing directory): the requested file, else a new file at Tekla's returned path, else a new watched file (move it back to the export folder). Null when nothing new appeared.</summary>
        private static string FindExport(string requested, string exported, string modelFolder, List<string> watched, Dictionary<string, DateTime?> before, string exportFolder, List<string> steps)
        {
            // The search order is: the requested file; then Tekla's returned path, if it is
            // absolute, exists and lies outside the model folder; then, with a model folder,
            // Tekla's path followed by the watched files. In that last stage the first file that
            // is in the model folder and is new or newer wins. Only a file from that last stage is
            // moved.
            if (File.Exists(requested)) return requested;
            // A returned path inside the model folder is not accepted directly; it goes through
            // the write-time test below like the watched files.
            var exportedInModel = modelFolder != null && Path.IsPathRooted(exported) && SameFolder(Path.GetDirectoryName(exported), modelFolder);
            if (Path.IsPathRooted(exported) && File.Exists(exported) && !exportedInModel) return exported;
            if (modelFolder == null) return null;
            // A relative returned path is looked for by its file name in the model folder.
            var candidates = new List<string> { Path.IsPathRooted(exported) ? exported : Path.Combine(modelFolder, Path.GetFileName(exported)) };
            candidates.AddRange(watched);
            foreach (var candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (!File.Exists(candidate) || !SameFolder(Path.GetDirectoryName(candidate), modelFolder)) continue;
                DateTime? existing;
                // A candidate that existed before with the same or an older write time is an old
                // file and is skipped. One missing from before, or absent then, counts as new.
                if (before.TryGetValue(candidate, out existing) && existing.HasValue && File.GetLastWriteTimeUtc(candidate) <= existing.Value) continue;
                var moved = Path.Combine(exportFolder, Path.GetFileName(candidate));
                // The file is moved, not copied, so the export leaves the model folder and keeps
                // its file name in exportFolder.
                File.Move(candidate, moved);
                steps.Add("Tekla wrote the export into the model folder (" + candidate + "); it was moved out to " + moved + ".");
                return moved;
            }
            return null;
        }

        private static bool SameFolder(string a, string b)
        {
            // Both paths are made full and stripped of one trailing separator before a
            // case-insensitive compare, so 'C:\m\' and 'c:\M' are the same folder. A null first
            // path never matches.
            return a != null && string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
        }

        private static void ImportShapes(PluginCatalogRequest request, ConnectionPluginCatalogDto answer, bool write)
        {
            var accepted = new List<string>();
            // The shape names each file offers (base name and file name when the file carries a shape
            // definition; a raw .tsm is addressed by its file name) decide whether the import conflicts.
            var offered = new Dictionary<CatalogLineDto, string[]>();
            foreach (var file in request.Files)
            {
                var names = ShapeNamesOf(file);
                // A file is left out when any name it offers is already a shape. Otherwise its
                // line takes the first offered name and is pending when writing, would add when
                // not.
                var existing = names.FirstOrDefault(ShapeExists);
                if (existing != null)
                {
                    answer.Lines.Add(new CatalogLineDto
                    {
                        Kind = "shape",
                        Name = existing,
                        Status = "exists",
                        Detail = "A shape of this name is already in the catalog; an import would overwrite it without warning, so this file is left out. Rename the file to import it as a new shape."
                    });
                    continue;
                }
                accepted.Add(file);
                var line = new CatalogLineDto { Kind = "shape", Name = names[0], Status = write ? "pending" : "would add", Detail = "from " + file };
                // offered keeps each line's candidate names, so after the import the line can be
                // settled by whichever name the catalog now holds.
                offered[line] = names;
                answer.Lines.Add(line);
            }
            // A dry run, or a run in which every file was left out, stops before any import folder
            // is made.
            if (!write || accepted.Count == 0) return;
            // Tekla's import methods are folder imports: the files are copied (never moved) into folders of
            // their own under a new import folder, and the folder is kept as the record.
            var folder = PluginCatalogRequest.NewImportFolder("shapes");
            answer.ImportFolder = folder;
            var shapeFolder = Path.Combine(folder, "tsc");
            var geometryFolder = Path.Combine(folder, "geometry");
            foreach (var file in accepted)
            {
                // Files ending in .tsc go to the tsc folder and every other file to the geometry
                // folder; a folder is created only when a file goes into it.
                var target = Path.GetExtension(file).Equals(".tsc", StringComparison.OrdinalIgnoreCase) ? shapeFolder : geometryFolder;
                Directory.CreateDirectory(target);
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), false);
            }
            var handler = new CatalogHandler();
            // Each import runs only if its folder was created, and geometry files are imported
            // before .tsc files.
            if (Directory.Exists(geometryFolder)) handler.ImportShapeItemsFromGeometryFiles(geometryFolder);
            if (Directory.Exists(shapeFolder)) handler.ImportShapeItems(shapeFolder);
            // Only this run's pending lines are settled. A line is added when any of its offered
            // names now reads back as a shape, and the line takes that name.
            foreach (var line in answer.Lines.Where(l => l.Status == "pending"))
            {
                var added = offered[line].FirstOrDefault(ShapeExists);
                line.Status = added != null ? "added" : "failed";
                if (added != null) line.Name = added;
                line.Detail = added != null
                    ? "Imported as " + added + " (copied first to " + folder + "); Tekla reads the file in the units it declares."
                    : "Not in the catalog after the import of " + folder + "; import it by hand (Catalogs > Shape catalog > Import).";
            }
        }

        /// <summary>The shape names a file offers: a .tsc carries one by name, a geometry file is addressed by its base name, a raw .tsm by its file name.</summary>
        private static string[] ShapeNamesOf(string path)
        {
            var fileName = Path.GetFileName(path);
            var baseName = Path.GetFileNameWithoutExtension(path);
            // A .tsc offers its base name first and other files their full file name first;
            // 'Plate.tsc' offers 'Plate' then 'Plate.tsc', and 'Block.tsm' offers 'Block.tsm' then
            // 'Block'.
            return Path.GetExtension(path).Equals(".tsc", StringComparison.OrdinalIgnoreCase) ? new[] { baseName, fileName } : new[] { fileName, baseName };
        }

        private static string Safe(string name)
        {
            // Each character is kept or replaced one for one, so the length never changes.
            // char.IsLetterOrDigit also keeps non-ASCII letters, so 'Ø 8/10' becomes 'Ø_8_10'.
            return new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());
        }

        /// <summary>
        /// Up to six decimals with trailing zeros dropped, in the invariant culture: 0.30000 prints
        /// as 0.3, 7850 as 7850 and 1.2345678 as 1.234568.
        /// </summary>
        private static string N(double value) { return value.ToString("0.######", CultureInfo.InvariantCulture); }

        public const string ConfirmKind = "connectionPluginCatalog";
    }
}
