/*
 * Reads and writes the model's location breakdown of sites, buildings and storeys, and proposes
 * storey elevations when a model has none. Get reads the existing sites through FindSites and
 * ReadSites, then SuggestStoreys either reuses a cached structure reading or scans the beams
 * within a time budget and passes them to StoreyClassifier. Set works in the global plane: it
 * builds a rectangular footprint from the part bounding boxes, finds or creates the site, building
 * and storeys by name, optionally commits, and then reads the result back. FindSites tries the
 * typed selector first and falls back to a full enumeration. An empty result of that enumeration
 * is cached per model key while the current call leaves the model unchanged, and read failures are
 * turned into notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;
using TeklaMcpServer.Structure;
using Beam = Tekla.Structures.Model.Beam;
using BuildingHierarchy = Tekla.Structures.ModelInternal.BuildingHierarchy;
using Contour = Tekla.Structures.Model.Contour;
using ContourPoint = Tekla.Structures.Model.ContourPoint;
using Model = Tekla.Structures.Model.Model;
using ModelObject = Tekla.Structures.Model.ModelObject;
using Point3 = Tekla.Structures.Geometry3d.Point;

namespace TeklaMcpServer.Services;

/// <summary>
/// Sites, buildings and storeys of the model's location breakdown. A native model usually has none, and an absent breakdown
/// is reported as absent; storeys are suggested from the structure.
/// </summary>
internal static class LocationBreakdownOperations
{
    /// <summary>
    /// Read never throws, because failures go into notes, so the breakdown is returned even when
    /// the suggestion fails. The suggestion text is added to the message only when at least one
    /// storey is suggested, and a notes list that stays empty becomes null.
    /// </summary>
    public static LocationBreakdownResultDto Get(Model model, ConnectionLibrarySettings settings)
    {
        var notes = new List<string>();
        var sites = Read(model, settings, notes);
        // When the suggestion throws, structure is null and source is an empty string.
        var (structure, source) = SuggestStoreys(model, notes);
        var message = Describe(sites);
        // The pattern matches only when structure is non-null and Suggested has entries; two
        // storeys 'L1' at 0 and 'L2' at 3500 add "'L1' at 0, 'L2' at 3500" to the message.
        if (structure?.Suggested is { Count: > 0 } suggested)
        {
            message += $" Suggested storeys ({source}): "
                       + string.Join(", ", suggested.Select(s => $"'{s.Name}' at {F(s.Elevation)}"))
                       + "; pass them to action=set as storeys.";
        }

        return new LocationBreakdownResultDto(
            true, "get", message,
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(sites, ToDto)), notes.Count == 0 ? null : notes)
        {
            // A structure with an empty suggestion list still gives an empty SuggestedStoreys list
            // and a SuggestedFrom text, whereas a null structure leaves both null.
            SuggestedStoreys = structure is null ? null : System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                structure.Suggested, s => new SuggestedStoreyDto(s.Name, s.Elevation))),
            SuggestedFrom = structure is null ? null : $"{source}. {structure.Text}"
        };
    }

    /// <summary>
    /// How long the light beam read is allowed to run before it returns what it has and says so.
    /// </summary>
    internal static readonly TimeSpan SuggestReadBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A lighter reading of the structure, so a model with no breakdown still gets suggestions. Every beam is taken and its
    /// role inferred from its direction; the read stops when it runs out of time and says so. The stored structure reading
    /// is the better one and this one is made only when it is absent.
    /// </summary>
    private static (StoreyResult? Structure, string Source) SuggestStoreys(Model model, List<string> notes)
    {
        try
        {
            // The whole-structure description is the better reading than the light beam read below.
            if (StoreySuggestionCache.TryGet(StructureOperations.StoreyModelKey(model), out var cached,
                    out var age, null))
            {
                // The age is rounded to whole seconds, so a reading 12.6 s old is reported as "13
                // s ago".
                return (cached, $"from the structure read of {Math.Round(age.TotalSeconds).ToString("0", CultureInfo.InvariantCulture)} s ago");
            }

            // Coordinates are served from the model plane so a user plane cannot mislabel the storeys.
            return GlobalPlane.Run(model, () =>
            {
                // One stopwatch covers both the beam enumeration and the batched top-level read,
                // so both share the same budget.
                var clock = System.Diagnostics.Stopwatch.StartNew();
                var members = new List<StoreyMember>();
                // Each level candidate is paired with its model object so that the batched
                // property results can be matched back by index.
                var flat = new List<(StoreyMember Member, ModelObject Source)>();
                // full is false only when the lambda stopped on the budget; members then holds the
                // beams read up to that point.
                var full = ModelQueryOperations.WithAutoFetch(() =>
                {
                    var enumerator = model.GetModelObjectSelector().GetAllObjectsWithType(ModelObject.ModelObjectEnum.BEAM);
                    while (enumerator.MoveNext())
                    {
                        // The check runs before each object, so the read can overrun the budget by
                        // the time it takes to handle one object.
                        if (clock.Elapsed > SuggestReadBudget)
                        {
                            return false;
                        }

                        if (enumerator.Current is not Beam beam)
                        {
                            continue;
                        }

                        // Beams that lack either end point, or that are judged to be concrete, are
                        // left out of the reading entirely.
                        if (beam.StartPoint is not { } a || beam.EndPoint is not { } b || IsConcreteBeam(beam))
                        {
                            continue;
                        }

                        // The role comes from the beam type alone: COLUMN becomes "column" and
                        // every other type becomes "beam".
                        var member = new StoreyMember
                        {
                            Id = beam.Identifier.ID,
                            Role = beam.Type == Beam.BeamTypeEnum.COLUMN ? "column" : "beam",
                            Start = new[] { a.X, a.Y, a.Z },
                            End = new[] { b.X, b.Y, b.Z }
                        };
                        members.Add(member);

                        // A horizontal beam is also a level candidate; columns are excluded.
                        if (beam.Type != Beam.BeamTypeEnum.COLUMN && IsLevel(a, b))
                        {
                            flat.Add((member, beam));
                        }
                    }

                    return true;
                });

                // The top levels of the level candidates, read from the model in one batch.
                if (full && flat.Count > 0 && clock.Elapsed < SuggestReadBudget)
                {
                    var tops = DesignLearnOperations.Doubles(model, flat.Select(f => f.Source).ToList(),
                        flat.Select(f => f.Source.Identifier).ToList(), "TOP_LEVEL_GLOBAL_UNFORMATTED");
                    // The loop is bounded by both counts, so a shorter result list leaves the
                    // trailing candidates without TopZ; a null, NaN or infinite value also leaves
                    // TopZ unset.
                    for (var i = 0; i < flat.Count && i < tops.Count; i++)
                    {
                        if (tops[i] is { } top && !double.IsNaN(top) && !double.IsInfinity(top))
                        {
                            flat[i].Member.TopZ = top;
                        }
                    }
                }

                var levels = GridOperations.GetLevels(model).Select(l => new LevelInfo { Label = l.Label, Z = l.Z });
                if (!full)
                {
                    notes.Add($"The storey suggestion read {members.Count} beams in " +
                              $"{SuggestReadBudget.TotalSeconds.ToString("0", CultureInfo.InvariantCulture)} s and stopped; run obdedor_describe_structure first for one from the whole model.");
                }

                // With no members, no classification is attempted and Get adds no suggestion,
                // although the source text still reports the count.
                return (members.Count == 0 ? null : StoreyClassifier.Classify(members, levels),
                    $"from a light read of {members.Count} beams and columns (roles by direction; obdedor_describe_structure reads more)");
            });
        }
        catch (Exception ex)
        {
            // The breakdown read stays; the suggestion is an extra and must not hide it.
            notes.Add($"No storeys could be suggested: {ex.Message}");
            return (null, string.Empty);
        }
    }

    /// <summary>
    /// Concrete members are excluded from the light read; when the material or profile is absent,
    /// null is passed on to MaterialKinds.
    /// </summary>
    private static bool IsConcreteBeam(Beam beam)
    {
        // Steel when the material or profile cannot be read.
        try
        {
            return MaterialKinds.KindOf(beam.Material?.MaterialString, beam.Profile?.ProfileString) == "concrete";
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the slope from the horizontal in degrees and accepts up to 3. A rise of 100 over 3000
    /// gives about 1.9 degrees and is level; 200 over 3000 gives about 3.8 degrees and is not. A
    /// zero-length member gives atan2(0,0)=0 and counts as level.
    /// </summary>
    private static bool IsLevel(Point3 a, Point3 b)
    {
        var horizontal = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        return Math.Atan2(Math.Abs(b.Z - a.Z), horizontal) * 180.0 / Math.PI <= 3.0;
    }

    /// <summary>
    /// Writes one site, one building and its requested storeys. In a dry run it only reports the
    /// plan, and the model is committed only when commit is true.
    /// </summary>
    public static LocationBreakdownResultDto Set(Model model, ConnectionLibrarySettings settings, LocationBreakdownRequest rq, bool dryRun,
        bool commit, string? commitMessage, ILogger logger)
    {
        return GlobalPlane.Run(model, () =>
        {
            var notes = new List<string>();
            // The existing breakdown is read first, both for the dry-run description and for
            // matching the site and building by name.
            var sites = Read(model, settings, notes);

            // Default extent: the parts' bounding box, grown by the margin.
            var (parts, complete) = ViewWorkAreaOperations.ReadPartBoxes(model, TimeSpan.FromSeconds(20));
            // A model with no parts stops here, before anything is written.
            var extent = WorkAreaPlanner.Extent(parts)
                ?? throw new ModelEditValidationException("The model has no parts to put a building around.");
            if (!complete)
            {
                notes.Add("Not every part could be read in time; the building may not cover all of them.");
            }

            var (min, max) = WorkAreaPlanner.Expand(extent, rq.Margin);
            // An explicit bottom or top elevation from the request replaces the Z range of the
            // grown box.
            var bottom = rq.BottomElevation ?? min.Z;
            var top = rq.TopElevation ?? max.Z;
            // The same plan text is used for the dry-run message, the log entry and the final
            // message.
            var plan = $"site '{rq.SiteName}', building '{rq.BuildingName}' over x {F(min.X)}..{F(max.X)}, y {F(min.Y)}..{F(max.Y)}, " +
                       $"z {F(bottom)}..{F(top)}, storeys {string.Join(", ", rq.Storeys.Select(z => $"'{z.Name}' at {F(z.Elevation)}"))}";
            // A dry run returns before the macro check and before any Insert or Modify.
            if (dryRun)
            {
                return new LocationBreakdownResultDto(true, "set", "DRY RUN: would set " + plan + ". " + Describe(sites),
                    System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(sites, ToDto)), notes.Count == 0 ? null : notes);
            }

            MacroGuard.ThrowIfMacroRunning();
            // The site is matched by name and otherwise falls back to the first existing site, so
            // a single site with another name is renamed rather than joined by a second site.
            var site = System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(sites, s => s.Site), s => s.Name == rq.SiteName)
                       ?? System.Linq.Enumerable.FirstOrDefault(System.Linq.Enumerable.Select(sites, s => s.Site));
            if (site is null)
            {
                site = new BuildingHierarchy.Site { Name = rq.SiteName, Description = rq.SiteDescription ?? string.Empty };
                notes.Add($"Site insert: {site.Insert()}");
            }
            else
            {
                site.Name = rq.SiteName;
                if (rq.SiteDescription is not null) site.Description = rq.SiteDescription;
                notes.Add($"Site modify: {site.Modify()}");
            }

            // Buildings are matched by name across all sites; a match found under another site is
            // modified in place and its Parent is left unchanged.
            var existing = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
                System.Linq.Enumerable.SelectMany(sites, s => s.Buildings), b => b.Building));
            var building = System.Linq.Enumerable.FirstOrDefault(existing, b => b.Name == rq.BuildingName);
            // The footprint is the grown box as a rectangle at the bottom elevation, with corners
            // listed in turn around its edge.
            var contour = new Contour();
            foreach (var (x, y) in new[]
                     { (min.X, min.Y), (max.X, min.Y), (max.X, max.Y), (min.X, max.Y) })
            {
                contour.AddContourPoint(new ContourPoint(new Tekla.Structures.Geometry3d.Point(x, y, bottom), null));
            }

            var isNew = building is null;
            building ??= new BuildingHierarchy.Building();
            if (isNew) building.Parent = site;
            building.Name = rq.BuildingName;
            // The description is taken from the request, then from the existing building, then an
            // empty string.
            building.Description = rq.BuildingDescription ?? building.Description ?? string.Empty;
            building.Contour = contour;
            building.BottomElevation = bottom;
            building.TopElevation = top;
            notes.Add($"Building {(isNew ? "insert" : "modify")}: {(isNew ? building.Insert() : building.Modify())}");

            // Storeys are read from the building after it was written; a failed read gives an
            // empty list, so every requested storey is then inserted.
            var storeys = SafeList(() => building.GetStoreys());
            // Storeys are matched by name, and existing storeys not named in the request are left
            // untouched. The list is not updated inside the loop, so a name that is absent and
            // repeated in the request is inserted once per occurrence.
            foreach (var want in rq.Storeys)
            {
                var existing2 = System.Linq.Enumerable.FirstOrDefault(storeys, x => x.Name == want.Name);
                var fresh = existing2 is null;
                existing2 ??= new BuildingHierarchy.Storey();
                existing2.Name = want.Name;
                existing2.Elevation = want.Elevation;
                existing2.Parent = building;
                notes.Add($"Storey '{want.Name}' {(fresh ? "insert" : "modify")}: {(fresh ? existing2.Insert() : existing2.Modify())}");
            }

            logger.LogInformation("MUTATION obdedor_location_breakdown: {Plan}", plan);
            var written = commit && model.CommitChanges(
                string.IsNullOrWhiteSpace(commitMessage) ? "MCP: location breakdown" : commitMessage);
            // A newly inserted site is missing from the earlier read, so it is added here, and the
            // read-back covers both the old sites and the new one without another model scan.
            var sites2 = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(sites, s => s.Site));
            if (!sites2.Contains(site))
            {
                sites2.Add(site);
            }

            var after = ReadSites(sites2, notes);
            return new LocationBreakdownResultDto(true, "set",
                "Set " + plan + ". " + Describe(after) + (commit ? string.Empty : " Not committed (commit=false)."),
                System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(after, ToDto)), notes);
        });
    }

    /// <summary>
    /// Any failure becomes a note and an empty list, which Describe then reports as a model with no
    /// breakdown.
    /// </summary>
    private static List<SiteRead> Read(Model model, ConnectionLibrarySettings settings, List<string> notes)
    {
        try
        {
            return ReadSites(FindSites(model, false), notes);
        }
        catch (Exception ex)
        {
            notes.Add($"The location breakdown could not be read: {ex.Message}");
            return [];
        }
    }

    /// <summary>
    /// Duplicates are dropped by GUID across both reads. With firstOnly set, the search stops at
    /// the first site, which is enough for HasSite.
    /// </summary>
    private static List<BuildingHierarchy.Site> FindSites(Model model, bool firstOnly)
    {
        var found = new List<BuildingHierarchy.Site>();
        var seen = new HashSet<Guid>();
        // The typed read first, the full enumeration as the fallback.
        ModelQueryOperations.WithAutoFetch(() =>
        {
            try
            {
                var typed = model.GetModelObjectSelector().GetAllObjectsWithType(
                    ModelObject.ModelObjectEnum.LOCATION_BREAKDOWN_SITE);
                while (typed.MoveNext())
                {
                    if (typed.Current is BuildingHierarchy.Site site && seen.Add(site.GetGuid()))
                    {
                        found.Add(site);
                        if (firstOnly)
                        {
                            // The return leaves the whole lambda, so neither the fallback nor the
                            // cache is reached; the returned value itself is not used.
                            return 0;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Whatever version lacks the typed read still has the full enumeration below.
            }

            // The full enumeration runs only when the typed read found nothing or threw.
            if (found.Count > 0)
            {
                return 0;
            }

            // A model already known to have no site is not enumerated again while the call leaves it unchanged.
            var key = ParallelCalls.CurrentCallLeavesModelUnchanged ? SafeModelKey(model) : null;
            if (key is not null && NoSiteCache.KnownEmpty(key, null))
            {
                return 0;
            }

            // Fetched around the stamp, so an edit committed mid-read discards it instead of pinning an answer that was
            // never true.
            var stamp = NoSiteCache.Stamp;
            var enumerator = model.GetModelObjectSelector().GetAllObjects();
            while (enumerator.MoveNext())
            {
                if (enumerator.Current is BuildingHierarchy.Site site && seen.Add(site.GetGuid()))
                {
                    found.Add(site);
                    if (firstOnly)
                    {
                        break;
                    }
                }
            }

            // Only an empty result is stored; a model where sites were found is enumerated again
            // on the next call.
            if (found.Count == 0 && key is not null)
            {
                NoSiteCache.StoreEmpty(key, stamp, null);
            }

            return 0;
        });
        return found;
    }

    /// <summary>The model's key, or null when it cannot be read.</summary>
    private static string? SafeModelKey(Model model)
    {
        try
        {
            return ModelKey.Of(model);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Each site, building and storey is selected before its children or objects are read. A
    /// missing level gives an empty list through SafeList, and an exception stops the loop but
    /// keeps the sites already read.
    /// </summary>
    private static List<SiteRead> ReadSites(IEnumerable<BuildingHierarchy.Site> sites, List<string> notes)
    {
        var result = new List<SiteRead>();
        try
        {
            foreach (var site in sites)
            {
                site.Select();
                var buildings = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(SafeList(() => site.GetBuildings()), b =>
                {
                    b.Select();
                    return new BuildingRead(b,
                        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(SafeList(() => b.GetStoreys()), s =>
                        {
                            s.Select();
                            // Objects is the number of model objects the storey returns, and it is
                            // summed per building in Describe.
                            return new StoreyRead(s, SafeList(() => s.GetObjects()).Count);
                        })));
                }));
                result.Add(new SiteRead(site, buildings));
            }
        }
        catch (Exception ex)
        {
            notes.Add($"The location breakdown could not be read: {ex.Message}");
        }

        return result;
    }

    /// <summary>True when the model carries a location breakdown at all, without reading the buildings and storeys.</summary>
    public static bool HasSite(Model model)
    {
        try
        {
            return FindSites(model, true).Count > 0;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// A null result and a thrown exception both give an empty list, so callers never need a null
    /// check.
    /// </summary>
    private static List<T> SafeList<T>(Func<IEnumerable<T>?> read)
    {
        try
        {
            return System.Linq.Enumerable.ToList(read() ?? []);
        }
        catch (Exception)
        {
            // An absent level is not an error.
            return [];
        }
    }

    /// <summary>
    /// Elevations are rounded to one decimal, so 3499.96 is reported as 3500.0.
    /// </summary>
    private static LocationSiteDto ToDto(SiteRead s) => new(s.Site.Name, s.Site.GetGuid().ToString(),
        System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(s.Buildings, b => new LocationBuildingDto(b.Building.Name,
            b.Building.GetGuid().ToString(), Math.Round(b.Building.BottomElevation, 1), Math.Round(b.Building.TopElevation, 1),
            System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(b.Storeys,
                st => new LocationStoreyDto(st.Storey.Name, Math.Round(st.Storey.Elevation, 1), st.Objects)))))));

    /// <summary>
    /// One site 'S' with building 'B' whose two storeys hold 10 and 5 objects reads "site 'S' with
    /// 1 building(s): 'B' (2 storey(s), 15 object(s))."; several sites are joined with "; ".
    /// </summary>
    private static string Describe(List<SiteRead> sites)
    {
        if (sites.Count == 0)
        {
            return "The model has no location breakdown (IFC exports name site, building and storey 'Unknown').";
        }

        return string.Join("; ", System.Linq.Enumerable.Select(sites, s =>
            $"site '{s.Site.Name}' with {s.Buildings.Count} building(s)"
            + (s.Buildings.Count == 0 ? string.Empty
                : ": " + string.Join(", ", System.Linq.Enumerable.Select(
                    s.Buildings,
                    b => $"'{b.Building.Name}' ({b.Storeys.Count} storey(s), {System.Linq.Enumerable.Sum(b.Storeys, x => x.Objects)} object(s))")))))
               + ".";
    }

    /// <summary>
    /// Formats with at most one decimal and the invariant culture: 1234.56 gives "1234.6" and 3000
    /// gives "3000".
    /// </summary>
    private static string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);

    /// <summary>
    /// These records are read snapshots that pair each hierarchy object with the children read
    /// beneath it, and they are used for both Describe and ToDto.
    /// </summary>
    private sealed record StoreyRead(BuildingHierarchy.Storey Storey, int Objects);

    private sealed record BuildingRead(BuildingHierarchy.Building Building, List<StoreyRead> Storeys);

    private sealed record SiteRead(BuildingHierarchy.Site Site, List<BuildingRead> Buildings);
}
