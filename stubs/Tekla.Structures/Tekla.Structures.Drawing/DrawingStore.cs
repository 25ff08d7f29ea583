// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code. The drawing database of the stand-in: the drawings of the open model, the active
// one, the selections, and the ids given on insert, all held in memory by this process.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Tekla.Structures.Drawing
{
    internal static class DrawingStore
    {
        internal static readonly object Sync = new object();
        internal static readonly List<Drawing> Drawings = new List<Drawing>();
        internal static readonly List<DrawingObject> SelectedObjects = new List<DrawingObject>();
        internal static readonly List<Drawing> SelectedDrawings = new List<Drawing>();
        internal static Drawing Active;
        private static int nextId = 1;

        internal static int NextId() { lock (Sync) return nextId++; }

        internal static void Add(Drawing drawing)
        {
            lock (Sync) Drawings.Add(drawing);
        }

        internal static void Remove(Drawing drawing)
        {
            lock (Sync)
            {
                Drawings.Remove(drawing);
                SelectedDrawings.Remove(drawing);
                SelectedObjects.RemoveAll(o => o.OwnerDrawing == drawing);
                if (Active == drawing) Active = null;
            }
        }

        internal static List<Drawing> Snapshot() { lock (Sync) return Drawings.Where(d => d.IsStored).ToList(); }

        /// <summary>Marks the drawing that holds the object as changed since it was created or issued.</summary>
        internal static void Touch(DatabaseObject obj)
        {
            Drawing drawing = obj as Drawing ?? (obj as DrawingObject)?.OwnerDrawing;
            if (drawing == null || !drawing.IsStored) return;
            drawing.ModificationDate = DateTime.Now;
            drawing.HasUncommittedChanges = true;
            if (drawing.IsIssued) drawing.IsIssuedButModified = true;
        }
    }
}
