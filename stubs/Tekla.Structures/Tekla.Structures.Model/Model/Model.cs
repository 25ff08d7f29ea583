// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. The model handle, its enumerators and selectors, the work plane and the project data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>The open model: the in-memory store, read from and saved to the folder OBDEDOR_STANDIN_MODEL names.</summary>
    public class Model
    {
        /// <summary>A connection to the host, whose environment's material database is then in place.</summary>
        public Model() { Tekla.Structures.Catalogs.MaterialCatalog.ServeEnvironment(); }

        /// <summary>True when a model folder is set on this machine.</summary>
        public bool GetConnectionStatus() => ModelStore.Folder != null;

        public ModelInfo GetInfo()
        {
            string folder = ModelStore.Folder;
            return new ModelInfo
            {
                ModelPath = folder ?? string.Empty,
                ModelName = folder == null ? string.Empty : new DirectoryInfo(folder.TrimEnd('/', '\\')).Name,
                CurrentPhase = ModelStore.Phases.FirstOrDefault(p => p.IsCurrentPhase != 0)?.PhaseNumber ?? 1
            };
        }

        public ProjectInfo GetProjectInfo() => ModelStore.Project.Copy();

        /// <summary>Writes the model back to its file, so that another process reads it.</summary>
        public bool CommitChanges() => ModelStore.Save();
        public bool CommitChanges(string message) => ModelStore.Save();

        public ModelObject SelectModelObject(Identifier identifier) => ModelStore.Get(identifier);

        public ModelObjectSelector GetModelObjectSelector() => new ModelObjectSelector();

        public WorkPlaneHandler GetWorkPlaneHandler() => new WorkPlaneHandler();

        public ClashCheckHandler GetClashCheckHandler() => new ClashCheckHandler();

        public PhaseCollection GetPhases() => new PhaseCollection(ModelStore.Phases);

        public List<string> GetReportPropertyStr(List<Identifier> ids, string name) => Batch(ids, name, string.Empty);
        public List<double> GetReportPropertyDouble(List<Identifier> ids, string name) => Batch(ids, name, 0.0);
        public List<int> GetReportPropertyInt(List<Identifier> ids, string name) => Batch(ids, name, 0);

        private static List<T> Batch<T>(List<Identifier> ids, string name, T empty)
        {
            var result = new List<T>(ids.Count);
            foreach (Identifier id in ids)
            {
                T value = empty;
                ModelObject obj = ModelStore.Get(id);
                if (obj == null || !ReportProperties.TryRead(obj, name, ref value)) value = empty;
                result.Add(value);
            }
            return result;
        }
    }

    public class ModelInfo
    {
        public string ModelName { get; set; } = string.Empty;
        public string ModelPath { get; set; } = string.Empty;
        public int CurrentPhase { get; set; } = 1;
        public bool SharedModel { get; set; }
        public bool SingleUserModel { get; set; } = true;
        public double NorthDirection { get; set; }
    }

    public class ProjectInfo
    {
        public string Name { get; set; } = string.Empty;
        public string ProjectNumber { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Builder { get; set; } = string.Empty;
        public string Designer { get; set; } = string.Empty;
        public string Object { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string PostalBox { get; set; } = string.Empty;
        public string PostalCode { get; set; } = string.Empty;
        public string Town { get; set; } = string.Empty;
        public string Region { get; set; } = string.Empty;
        public string Country { get; set; } = string.Empty;
        public string Location { get; set; } = string.Empty;
        public string StartDate { get; set; } = string.Empty;
        public string EndDate { get; set; } = string.Empty;
        public string Info1 { get; set; } = string.Empty;
        public string Info2 { get; set; } = string.Empty;

        internal ProjectInfo Copy() => (ProjectInfo)MemberwiseClone();

        public bool Modify()
        {
            lock (ModelStore.Sync) { ModelStore.Project = Copy(); ModelStore.Dirty = true; }
            return true;
        }
    }

    /// <summary>Walks a list of model objects; each is read from the store when it is reached.</summary>
    public class ModelObjectEnumerator : IEnumerator, IEnumerable
    {
        private readonly List<ModelObject> items;
        private int position = -1;

        /// <summary>Kept for the callers that switch it; the store always answers whole objects.</summary>
        public static bool AutoFetch { get; set; } = true;

        public bool SelectInstances { get; set; } = true;

        public ModelObjectEnumerator() : this(Enumerable.Empty<ModelObject>()) { }

        internal ModelObjectEnumerator(IEnumerable<ModelObject> objects)
        {
            items = objects.Where(o => o != null).ToList();
        }

        public ModelObject Current => position >= 0 && position < items.Count ? items[position] : null;
        object IEnumerator.Current => Current;

        public bool MoveNext() => ++position < items.Count;

        public void Reset() => position = -1;

        public int GetSize() => items.Count;

        public IEnumerator GetEnumerator() => this;
    }

    /// <summary>Finds objects of the model: all of them, by type, in a box, or by a filter.</summary>
    public class ModelObjectSelector
    {
        public ModelObjectEnumerator GetAllObjects() => new ModelObjectEnumerator(ModelStore.All());

        public ModelObjectEnumerator GetAllObjectsWithType(params Type[] types) =>
            new ModelObjectEnumerator(ModelStore.Where(t => types.Any(w => w != null && w.IsAssignableFrom(t))));

        public ModelObjectEnumerator GetAllObjectsWithType(ModelObject.ModelObjectEnum kind) =>
            new ModelObjectEnumerator(ModelStore.Where(t => ModelObjectKinds.Of(t) == kind));

        /// <summary>The objects whose points lie in, or whose extent crosses, the box between two corners.</summary>
        public ModelObjectEnumerator GetObjectsByBoundingBox(Point minimum, Point maximum)
        {
            var min = new Point(Math.Min(minimum.X, maximum.X), Math.Min(minimum.Y, maximum.Y), Math.Min(minimum.Z, maximum.Z));
            var max = new Point(Math.Max(minimum.X, maximum.X), Math.Max(minimum.Y, maximum.Y), Math.Max(minimum.Z, maximum.Z));
            return new ModelObjectEnumerator(ModelStore.All().Where(o =>
            {
                var points = PartGeometry.PointsOf(o);
                if (points.Count == 0) return false;
                return points.Max(p => p.X) >= min.X && points.Min(p => p.X) <= max.X
                    && points.Max(p => p.Y) >= min.Y && points.Min(p => p.Y) <= max.Y
                    && points.Max(p => p.Z) >= min.Z && points.Min(p => p.Z) <= max.Z;
            }));
        }

        public ModelObjectEnumerator GetObjectsByFilter(Tekla.Structures.Filtering.FilterExpression filter) =>
            new ModelObjectEnumerator(ModelStore.All().Where(o => ObjectFilter.Matches(filter, o)));

        /// <summary>A saved selection filter of the model folder: the objects whose report values match its rows.</summary>
        public ModelObjectEnumerator GetObjectsByFilterName(string name) =>
            new ModelObjectEnumerator(ModelStore.All().Where(ObjectFilter.Named(name)));
    }

    /// <summary>Gets and sets the work plane that the coordinates of this process are read and given in.</summary>
    public class WorkPlaneHandler
    {
        public TransformationPlane GetCurrentTransformationPlane() => ModelStore.CurrentPlane;

        public bool SetCurrentTransformationPlane(TransformationPlane plane)
        {
            if (plane == null) return false;
            ModelStore.CurrentPlane = plane;
            return true;
        }
    }

    /// <summary>A work plane: a coordinate system and the matrices between it and the global one.</summary>
    public class TransformationPlane
    {
        internal readonly CoordinateSystem System;

        public TransformationPlane() : this(new CoordinateSystem()) { }
        public TransformationPlane(CoordinateSystem coordinateSystem) { System = coordinateSystem; }
        public TransformationPlane(Point origin, Vector axisX, Vector axisY) : this(new CoordinateSystem(origin, axisX, axisY)) { }

        /// <summary>Local coordinates of the plane to global ones.</summary>
        public Matrix TransformationMatrixToGlobal => MatrixFactory.FromCoordinateSystem(System);

        /// <summary>Global coordinates to local ones of the plane.</summary>
        public Matrix TransformationMatrixToLocal => MatrixFactory.ToCoordinateSystem(System);
    }

    /// <summary>A phase of the model.</summary>
    public class Phase
    {
        public int PhaseNumber { get; set; }
        public string PhaseName { get; set; } = string.Empty;
        public string PhaseComment { get; set; } = string.Empty;
        public int IsCurrentPhase { get; set; }

        public Phase() { }
        public Phase(int number) { PhaseNumber = number; }
        public Phase(int number, string name, string comment, int isCurrent)
        {
            PhaseNumber = number; PhaseName = name ?? string.Empty; PhaseComment = comment ?? string.Empty; IsCurrentPhase = isCurrent;
        }

        public bool Insert()
        {
            lock (ModelStore.Sync)
            {
                if (ModelStore.Phases.Any(p => p.PhaseNumber == PhaseNumber)) return false;
                if (PhaseNumber <= 0) PhaseNumber = ModelStore.Phases.Count == 0 ? 1 : ModelStore.Phases.Max(p => p.PhaseNumber) + 1;
                ModelStore.Phases.Add(Copy());
                ModelStore.Dirty = true;
                return true;
            }
        }

        public bool Select()
        {
            Phase p = ModelStore.Phases.FirstOrDefault(x => x.PhaseNumber == PhaseNumber);
            if (p == null) return false;
            PhaseName = p.PhaseName; PhaseComment = p.PhaseComment; IsCurrentPhase = p.IsCurrentPhase;
            return true;
        }

        public bool Modify()
        {
            lock (ModelStore.Sync)
            {
                int at = ModelStore.Phases.FindIndex(x => x.PhaseNumber == PhaseNumber);
                if (at < 0) return false;
                if (IsCurrentPhase != 0) foreach (Phase other in ModelStore.Phases) other.IsCurrentPhase = 0;
                ModelStore.Phases[at] = Copy();
                ModelStore.Dirty = true;
                return true;
            }
        }

        public bool Delete()
        {
            lock (ModelStore.Sync)
            {
                ModelStore.Dirty = true;
                return ModelStore.Phases.RemoveAll(x => x.PhaseNumber == PhaseNumber) > 0;
            }
        }

        private Phase Copy() => (Phase)MemberwiseClone();
    }

    /// <summary>The phases of the model.</summary>
    public class PhaseCollection : IEnumerable
    {
        private readonly List<Phase> phases;
        internal PhaseCollection(IEnumerable<Phase> all) { phases = all.ToList(); }
        public int Count => phases.Count;
        public IEnumerator GetEnumerator() => phases.GetEnumerator();
    }
}
