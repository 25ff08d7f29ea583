// Stand-in for the CAD host's Open API (Tekla.Structures.ModelInternal): written from the callers in src, not
// the host's own code. Numbering runs and settings, and the location breakdown (site, building, storeys)
// kept as objects of the in-memory model. Each numbering run is written to the model's logs folder
// (numberinghistory.log, every run; numberingresults.log, the last one) as a block of its settings, the
// marks it gave (from the marks the last accepted run gave) and its counts.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace Tekla.Structures.ModelInternal
{
    /// <summary>The numbering settings as the host hands them over.</summary>
    public struct dotNumberingSettingsType_t
    {
        public int OldNumberUse, NewCompareToOld, ModifiedCompareToOld, KeepNumberIfPossible, WithScrewHoles, WithRebars, WithEmbeds,
            WithSurfacings, WithPartName, WithAssemblyName, WithWelds, BeamOrientation, ColumnOrientation, Phase, UseStandardParts,
            SaveBeforeNumbering, SaveAfterNumbering, AutomaticCloning, SwitchMultiNumber, NumberRebarSetTaperedGroups;
        public double Tolerance, SteelTolerance, ConcreteTolerance, RebarTolerance;
    }

    public static class Operation
    {
        private const string Accepted = "Accepting numbering results";
        private static List<string> pending;

        /// <summary>Custom component creation is the host's own dialog; nothing starts here.</summary>
        public static bool dotStartCustomComponentCreation(string name) => false;

        /// <summary>
        /// Opens a run's preview to accept or reject: the log block of the marks it gives (equal parts share a number),
        /// which are the marks read until it is closed; accepted, they are the objects' marks. With selectedSeriesOnly only the series
        /// of the selected objects (a part's own and its assembly's) are numbered.
        /// </summary>
        public static bool RunNumberingCommandWithPreview(bool selectedSeriesOnly, bool full)
        {
            (Numbering.Previewing, Numbering.Full) = (true, full);
            Numbering.Series = !selectedSeriesOnly ? null : new HashSet<string>(ModelStore.Selection.Select(ModelStore.Get).SelectMany(o => o is Part p
                ? new[] { Numbering.SeriesOf("Part", p.PartNumber), p.GetAssembly() is Assembly a ? Numbering.SeriesOf("Assembly", a.AssemblyNumber) : null }
                : o is Assembly assembly ? new[] { Numbering.SeriesOf("Assembly", assembly.AssemblyNumber) } : new string[0]));
            pending = ModelStore.Folder == null ? new List<string>() : RunBlock();
            return true;
        }

        public static bool AcceptNumberingResults() => Close(Accepted);

        public static bool RejectNumberingResults() => Close("Rejecting numbering results");

        private static bool Close(string outcome)
        {
            Numbering.Previewing = false;
            if (pending == null) return false;
            if (ModelStore.Folder != null)
            {
                string logs = Path.Combine(ModelStore.Folder, "logs");
                Directory.CreateDirectory(logs);
                pending.Add(outcome);
                pending.Add("***NUMBERING_HISTORY Operation finished " + Date());
                File.AppendAllLines(Path.Combine(logs, "numberinghistory.log"), pending);
                File.WriteAllLines(Path.Combine(logs, "numberingresults.log"), pending);
            }
            pending = null;
            return true;
        }

        private static string Date() => DateTime.Now.ToString("MMM d HH:mm:ss yyyy", CultureInfo.InvariantCulture);

        private static string OnOff(int value) => value != 0 ? "considered" : "ignored";

        /// <summary>A run's block: header, settings, each numbered part's and assembly's mark (series prefix/start, from, to), counts.</summary>
        private static List<string> RunBlock()
        {
            var s = new dotNumberingSettingsType_t();
            GetNumberingSettings(ref s);
            var lines = new List<string>
            {
                "***NUMBERING_HISTORY Numbering (" + Environment.UserName + "): " + Date(),
                "NUMBERING_HISTORY New part " + (s.NewCompareToOld != 0 ? "compare to old" : "take new number"),
                "NUMBERING_HISTORY Modified part " + (s.ModifiedCompareToOld != 0 ? "compare to old" : s.KeepNumberIfPossible != 0 ? "keep number if possible" : "take new number"),
                "NUMBERING_HISTORY Involve holes " + OnOff(s.WithScrewHoles),
                "NUMBERING_HISTORY Involve part name " + OnOff(s.WithPartName),
                "NUMBERING_HISTORY Involve assembly name " + OnOff(s.WithAssemblyName),
                "NUMBERING_HISTORY Involve welds " + OnOff(s.WithWelds),
                "NUMBERING_HISTORY Automatic cloning " + OnOff(s.AutomaticCloning),
                "NUMBERING_HISTORY Tolerance: " + s.Tolerance.ToString(CultureInfo.InvariantCulture),
            };
            // the marks the last accepted run gave, by guid
            var last = Numbering.Given();
            var parts = ModelStore.Where(t => typeof(Part).IsAssignableFrom(t)).OfType<Part>().Where(p => Numbering.InRun("Part", p.PartNumber)).ToList();
            var assemblies = ModelStore.Where(t => t == typeof(Assembly)).OfType<Assembly>().Where(a => Numbering.InRun("Assembly", a.AssemblyNumber)).ToList();
            void Mark(string kind, Guid guid, NumberingSeries series, string position)
            {
                string prefix = series.Prefix ?? string.Empty, mark = prefix + "/" + position.Substring(Math.Min(prefix.Length, position.Length));
                lines.Add(kind + " guid: " + guid + " series:" + prefix + "/" + series.StartNumber.ToString(CultureInfo.InvariantCulture) + " "
                    + (last.TryGetValue(guid.ToString(), out string from) ? from : prefix + "/0") + " -> " + mark);
            }
            foreach (Part p in parts) Mark("Part", p.Identifier.GUID, p.PartNumber, Numbering.PartPosition(p));
            foreach (Assembly a in assemblies) Mark("Assembly", a.Identifier.GUID, a.AssemblyNumber, Numbering.AssemblyPosition(a));
            lines.Add("Numbering " + parts.Count.ToString(CultureInfo.InvariantCulture) + " parts");
            lines.Add("Numbering " + assemblies.Count.ToString(CultureInfo.InvariantCulture) + " assemblies");
            return lines;
        }

        /// <summary>The settings the numbering of this stand-in follows: names and welds compared, 1 mm tolerance.</summary>
        public static bool GetNumberingSettings(ref dotNumberingSettingsType_t settings)
        {
            settings = new dotNumberingSettingsType_t
            {
                NewCompareToOld = 1, ModifiedCompareToOld = 1, KeepNumberIfPossible = 1, WithPartName = 1, WithAssemblyName = 1, WithWelds = 1,
                Tolerance = 1.0, SteelTolerance = 1.0, ConcreteTolerance = 1.0, RebarTolerance = 1.0
            };
            return true;
        }
    }

    public static class BuildingHierarchy
    {
        public class Site : ModelObject
        {
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;

            public Guid GetGuid() => Identifier.GUID;

            /// <summary>The buildings of this site (a building given no site belongs to every site).</summary>
            public List<Building> GetBuildings() =>
                ModelStore.Where(t => t == typeof(Building)).OfType<Building>()
                    .Where(b => b.Parent == null || b.Parent.Identifier.ID == Identifier.ID).ToList();
        }

        public class Building : ModelObject
        {
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public Contour Contour { get; set; } = new Contour();
            public double BottomElevation { get; set; }
            public double TopElevation { get; set; }
            public Site Parent { get; set; }

            public Guid GetGuid() => Identifier.GUID;

            public List<Storey> GetStoreys() =>
                ModelStore.Where(t => t == typeof(Storey)).OfType<Storey>()
                    .Where(s => s.Parent?.Identifier.ID == Identifier.ID).OrderBy(s => s.Elevation).ToList();
        }

        public class Storey : ModelObject
        {
            public string Name { get; set; } = string.Empty;
            public string Description { get; set; } = string.Empty;
            public double Elevation { get; set; }
            public Building Parent { get; set; }

            public Guid GetGuid() => Identifier.GUID;

            /// <summary>The parts whose bottom lies from this storey's elevation up to the next storey of the building.</summary>
            public List<ModelObject> GetObjects()
            {
                var building = Parent == null ? null : ModelStore.Get(Parent.Identifier) as Building;
                if (building == null) return new List<ModelObject>();
                double top = building.GetStoreys().Select(s => s.Elevation).Where(e => e > Elevation).DefaultIfEmpty(building.TopElevation).Min();
                return ModelStore.Where(t => typeof(Part).IsAssignableFrom(t)).OfType<Part>()
                    .Where(p =>
                    {
                        double z = ModelStore.CurrentPlane.TransformationMatrixToGlobal.Transform(p.GetSolid().MinimumPoint).Z;
                        return z >= Elevation - 1e-6 && z < top - 1e-6;
                    }).Cast<ModelObject>().ToList();
            }
        }
    }

    public static class BuildingSpaces
    {
        public class Space : ModelObject
        {
            public string Name { get; set; } = string.Empty;
            public ModelObject Parent { get; set; }
        }
    }
}
