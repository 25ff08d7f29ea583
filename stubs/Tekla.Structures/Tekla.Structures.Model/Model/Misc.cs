// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Reinforcement, model events, the clash check, hierarchies, tasks and reference models.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public abstract class Reinforcement : ModelObject
    {
        public string Name { get; set; } = string.Empty;
        public ModelObject Father { get; set; }
    }

    public class SingleRebar : Reinforcement { }
    public class RebarGroup : Reinforcement { }
    public class RebarMesh : Reinforcement { }

    /// <summary>What happened to an object in a commit.</summary>
    public class ChangeData
    {
        public enum ChangeTypeEnum { OBJECT_INSERT, OBJECT_MODIFY, OBJECT_DELETE }

        public ModelObject Object { get; internal set; }
        public ChangeTypeEnum Type { get; internal set; }
    }

    /// <summary>Events of the model, raised in this process: a commit raises the changes made since the last one.</summary>
    public class Events
    {
        public delegate void ModelObjectChangedDelegate(List<ChangeData> changes);
        public delegate void ClashDetectedDelegate(ClashCheckData clashData);
        public delegate void ClashCheckDoneDelegate(int numbersOfClashes);
        public delegate void ModelEventDelegate();

        public event ModelObjectChangedDelegate ModelObjectChanged;
        public event ModelEventDelegate ModelChanged;
        public event ModelEventDelegate ModelLoad;
        public event ModelEventDelegate ModelUnloading;
        public event ModelEventDelegate UndoClicked;
        public event ClashDetectedDelegate ClashDetected;
        public event ClashCheckDoneDelegate ClashCheckDone;

        private static readonly List<Events> registered = new List<Events>();

        public void Register() { lock (registered) if (!registered.Contains(this)) registered.Add(this); }
        public void UnRegister() { lock (registered) registered.Remove(this); }

        private static List<Events> Registered() { lock (registered) return registered.ToList(); }

        internal static void RaiseCommitted(List<ChangeData> changes)
        {
            foreach (Events e in Registered())
            {
                if (changes.Count > 0) e.ModelObjectChanged?.Invoke(changes);
                e.ModelChanged?.Invoke();
            }
        }

        internal static void RaiseClash(ClashCheckData data) { foreach (Events e in Registered()) e.ClashDetected?.Invoke(data); }
        internal static void RaiseClashDone(int count) { foreach (Events e in Registered()) e.ClashCheckDone?.Invoke(count); }
    }

    public class ClashCheckData
    {
        public enum ClashTypeEnum { INVALID, CLASH_TYPE_CLASH_PART, CLASH_TYPE_CLEARANCE, CLASH_TYPE_MINIMUM_DISTANCE, CLASH_TYPE_COMPLEX_CLASH }

        private Identifier _Identifier1;
        private Identifier _Identifier2;

        public ClashTypeEnum Type { get; internal set; }
        public double Overlap { get; internal set; }
        public ModelObject Object1 => ModelStore.Get(_Identifier1);
        public ModelObject Object2 => ModelStore.Get(_Identifier2);

        internal ClashCheckData(Identifier first, Identifier second, ClashTypeEnum type, double overlap)
        {
            _Identifier1 = first; _Identifier2 = second; Type = type; Overlap = overlap;
        }
    }

    /// <summary>
    /// Checks the parts selected in the model view (all parts when none is) two by two: parts whose solids'
    /// boxes overlap, or come closer than the minimum distance, are reported through Events.
    /// </summary>
    public class ClashCheckHandler
    {
        public bool RunClashCheck() => RunClashCheckWithOptions(false, false, false, 0.0, true);

        public bool RunClashCheckWithOptions(bool betweenReferenceModels, bool betweenReferenceModelsAndComponents,
            bool objectsInsideReferenceModels, double minDistance, bool betweenParts)
        {
            List<Part> parts;
            lock (ModelStore.Sync)
            {
                var selected = ModelStore.Selection.Select(s => ModelStore.Get(s)).OfType<Part>().ToList();
                parts = selected.Count > 0 ? selected : ModelStore.Where(t => typeof(Part).IsAssignableFrom(t)).OfType<Part>().ToList();
            }
            var boxes = parts.Select(p => (Part: p, Solid: p.GetSolid())).ToList();
            int count = 0;
            if (betweenParts)
            {
                for (int i = 0; i < boxes.Count; i++)
                {
                    for (int j = i + 1; j < boxes.Count; j++)
                    {
                        Point a0 = boxes[i].Solid.MinimumPoint, a1 = boxes[i].Solid.MaximumPoint;
                        Point b0 = boxes[j].Solid.MinimumPoint, b1 = boxes[j].Solid.MaximumPoint;
                        double ox = Math.Min(a1.X, b1.X) - Math.Max(a0.X, b0.X);
                        double oy = Math.Min(a1.Y, b1.Y) - Math.Max(a0.Y, b0.Y);
                        double oz = Math.Min(a1.Z, b1.Z) - Math.Max(a0.Z, b0.Z);
                        double overlap = Math.Min(ox, Math.Min(oy, oz));
                        ClashCheckData.ClashTypeEnum type;
                        if (overlap > 0) type = ClashCheckData.ClashTypeEnum.CLASH_TYPE_CLASH_PART;
                        else if (minDistance > 0 && -overlap < minDistance) type = ClashCheckData.ClashTypeEnum.CLASH_TYPE_MINIMUM_DISTANCE;
                        else continue;
                        count++;
                        Events.RaiseClash(new ClashCheckData(boxes[i].Part.Identifier, boxes[j].Part.Identifier, type, Math.Abs(overlap)));
                    }
                }
            }
            Events.RaiseClashDone(count);
            return true;
        }

        /// <summary>Where the boxes of two objects' solids overlap: one box, or none.</summary>
        public ArrayList GetIntersectionBoundingBoxes(Identifier first, Identifier second)
        {
            if (!(ModelStore.Get(first) is Part a) || !(ModelStore.Get(second) is Part b))
                throw new ArgumentException("Both objects must be parts of the model.");
            Solid sa = a.GetSolid(), sb = b.GetSolid();
            var lo = new Point(Math.Max(sa.MinimumPoint.X, sb.MinimumPoint.X), Math.Max(sa.MinimumPoint.Y, sb.MinimumPoint.Y), Math.Max(sa.MinimumPoint.Z, sb.MinimumPoint.Z));
            var hi = new Point(Math.Min(sa.MaximumPoint.X, sb.MaximumPoint.X), Math.Min(sa.MaximumPoint.Y, sb.MaximumPoint.Y), Math.Min(sa.MaximumPoint.Z, sb.MaximumPoint.Z));
            var boxes = new ArrayList();
            if (lo.X <= hi.X && lo.Y <= hi.Y && lo.Z <= hi.Z) boxes.Add(new AABB(lo, hi));
            return boxes;
        }

        /// <summary>The check runs to its end when started, so there is nothing left to stop.</summary>
        public bool StopClashCheck() => false;
    }

    /// <summary>A definition (a type) of hierarchic objects, such as a building or a storey.</summary>
    public class HierarchicDefinition : ModelObject
    {
        public string Name { get; set; } = string.Empty;
        public string CustomType { get; set; } = string.Empty;
        public int HierarchyType { get; set; }
        public string HierarchyIdentifier { get; set; } = string.Empty;
        public bool Drawable { get; set; }
        public HierarchicDefinition Father { get; set; }

        [NotStored]
        public ArrayList HierarchicChildren =>
            new ArrayList(ModelStore.Where(t => t == typeof(HierarchicDefinition)).OfType<HierarchicDefinition>()
                .Where(d => d.Father?.Identifier.ID == Identifier.ID && Identifier.ID != 0).ToArray());
    }

    /// <summary>An object of a hierarchy (a building, a storey ...), holding model objects.</summary>
    public class HierarchicObject : ModelObject
    {
        public string Name { get; set; } = string.Empty;
        public HierarchicDefinition Definition { get; set; }
        public HierarchicObject Father { get; set; }
        [Stored] private string memberIds = string.Empty;

        internal bool Holds(int id) => id != 0 && memberIds.Split(',').Contains(id.ToString(System.Globalization.CultureInfo.InvariantCulture));

        [NotStored]
        public ArrayList HierarchicChildren =>
            new ArrayList(ModelStore.Where(t => t == typeof(HierarchicObject)).OfType<HierarchicObject>()
                .Where(o => o.Father?.Identifier.ID == Identifier.ID && Identifier.ID != 0).ToArray());
    }

    /// <summary>A task of the schedule.</summary>
    public class Task : ModelObject
    {
        public string Name { get; set; } = string.Empty;
        public ArrayList Members { get; set; } = new ArrayList();
    }

    /// <summary>A reference model: a file shown in the model at a place, a rotation and a scale.</summary>
    public class ReferenceModel : ModelObject
    {
        public enum VisibilityEnum { HIDDEN, SHOW }

        public string Filename { get; set; } = string.Empty;
        public string ActiveFilePath { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public Point Position { get; set; } = new Point();
        public double Rotation { get; set; }
        public double Scale { get; set; } = 1;
        public VisibilityEnum Visibility { get; set; } = VisibilityEnum.SHOW;

        public class Revision
        {
            public int Id { get; set; }
            public DateTime Time { get; set; }
            public string FileName { get; set; } = string.Empty;
            public bool IsCurrentRevision { get; set; }
        }

        /// <summary>One revision: the file the reference model shows, dated by the file's last write.</summary>
        public List<Revision> GetRevisions() => new List<Revision> { new Revision { Id = 1, Time = System.IO.File.Exists(Filename) ? System.IO.File.GetLastWriteTime(Filename) : DateTime.MinValue, FileName = Filename, IsCurrentRevision = true } };
    }
}
