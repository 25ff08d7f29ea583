// Stand-in for the CAD host's Open API (Tekla.Structures.ModelInternal): written from the callers in src, not
// the host's own code. Numbering runs and settings, and the location breakdown (site, building, storeys)
// kept as objects of the in-memory model.
using System;
using System.Collections.Generic;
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
        private static bool previewPending;

        /// <summary>Custom component creation is the host's own dialog; nothing starts here.</summary>
        public static bool dotStartCustomComponentCreation(string name) => false;

        /// <summary>
        /// Numbering of this stand-in is worked out whenever a position is read (equal parts share a number),
        /// so a run only opens a preview to accept or reject.
        /// </summary>
        public static bool RunNumberingCommandWithPreview(bool selectedSeriesOnly, bool full)
        {
            previewPending = true;
            return true;
        }

        public static bool AcceptNumberingResults()
        {
            bool had = previewPending;
            previewPending = false;
            return had;
        }

        public static bool RejectNumberingResults()
        {
            bool had = previewPending;
            previewPending = false;
            return had;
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
