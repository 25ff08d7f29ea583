// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code. The drawing database of the stand-in: the drawings of the open model, the active
// one, the selections, and the ids given on insert, held in memory and kept in the model folder
// (DrawingFile) when a drawing is inserted, deleted, committed or saved. The open drawing and the
// selected drawing objects are kept beside it in drawing-session.txt (the open drawing's id, then one
// selected object's id a line), so that what one process opens and selects is what the next one sees.
using System;
using System.Collections.Generic;
using System.IO;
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

        private static string loadedFrom;
        private static DateTime loadedStamp;
        private static DateTime sessionStamp;
        private const string SessionFileName = "drawing-session.txt";

        internal static int NextId() { lock (Sync) { EnsureLoaded(); return nextId++; } }

        private static string FilePath()
        {
            var folder = ModelLink.ModelPath();
            return folder == null ? null : Path.Combine(folder, DrawingFile.FileName);
        }

        /// <summary>Reads the drawings of the open model when it changed, or when another process wrote its drawings file.</summary>
        private static void EnsureLoaded()
        {
            string path = FilePath();
            DateTime stamp = path != null && File.Exists(path) ? File.GetLastWriteTimeUtc(path) : default;
            string session = path == null ? null : Path.Combine(Path.GetDirectoryName(path), SessionFileName);
            DateTime sessionNow = session != null && File.Exists(session) ? File.GetLastWriteTimeUtc(session) : default;
            if (path == loadedFrom && stamp == loadedStamp)
            {
                if (sessionNow != sessionStamp) ReadSession(session, sessionNow);
                return;
            }
            int activeId = Active?.GetIdentifier().ID ?? 0;
            Drawings.Clear();
            SelectedObjects.Clear();
            SelectedDrawings.Clear();
            Active = null;
            nextId = 1;
            if (stamp != default)
            {
                var read = DrawingFile.Read(path, out int next);
                if (read != null) { Drawings.AddRange(read); nextId = next; }
                Active = Drawings.FirstOrDefault(d => activeId > 0 && d.GetIdentifier().ID == activeId);
            }
            loadedFrom = path;
            loadedStamp = stamp;
            if (sessionNow != default) ReadSession(session, sessionNow);
        }

        /// <summary>Takes the open drawing and those selected objects of it that another process left in the session file.</summary>
        private static void ReadSession(string file, DateTime stamp)
        {
            sessionStamp = stamp;
            if (stamp == default) return;
            var ids = File.ReadAllLines(file).Select(l => int.TryParse(l, out int id) ? id : 0).ToList();
            var stored = Drawings.Where(d => d.IsStored).ToList();
            Active = stored.FirstOrDefault(d => ids.Count > 0 && d.GetIdentifier().ID == ids[0]);
            SelectedObjects.Clear();
            SelectedObjects.AddRange(ids.Skip(1).Select(id => Active?.GetSheet().AllDescendants().FirstOrDefault(o => o.GetIdentifier().ID == id)).Where(o => o != null));
        }

        /// <summary>Keeps the open drawing and the selected objects in the model folder for the next process.</summary>
        internal static void SaveSession()
        {
            lock (Sync)
            {
                string path = FilePath();
                if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) return;
                string file = Path.Combine(Path.GetDirectoryName(path), SessionFileName);
                var ids = new[] { Active != null && Active.IsStored ? Active.GetIdentifier().ID : 0 }.Concat(SelectedObjects.Where(o => o.IsStored).Select(o => o.GetIdentifier().ID));
                File.WriteAllLines(file, ids.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                sessionStamp = File.GetLastWriteTimeUtc(file);
            }
        }

        /// <summary>Drops the unsaved changes: the drawings are read again from the model folder on their next use.</summary>
        internal static void Discard()
        {
            lock (Sync) loadedFrom = null;
        }

        /// <summary>Writes the drawings to the model folder, as the host saves them with the model.</summary>
        internal static void Save()
        {
            lock (Sync)
            {
                string path = FilePath();
                if (path == null || !Directory.Exists(Path.GetDirectoryName(path))) return;
                DrawingFile.Write(path, Drawings.Where(d => d.IsStored).ToList(), nextId);
                loadedFrom = path;
                loadedStamp = File.GetLastWriteTimeUtc(path);
            }
        }

        internal static void Add(Drawing drawing)
        {
            lock (Sync) { EnsureLoaded(); Drawings.Add(drawing); }
            Save();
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
            Save();
            SaveSession();
        }

        internal static void Replace(Drawing old, Drawing now)
        {
            lock (Sync)
            {
                int i = Drawings.IndexOf(old);
                if (i >= 0) Drawings[i] = now;
                if (Active == old) Active = now;
            }
        }

        internal static List<Drawing> Snapshot() { lock (Sync) { EnsureLoaded(); return Drawings.Where(d => d.IsStored).ToList(); } }

        internal static List<DrawingObject> Selected() { lock (Sync) { EnsureLoaded(); return SelectedObjects.Where(o => o.IsStored).ToList(); } }

        internal static Drawing ActiveDrawing() { lock (Sync) { EnsureLoaded(); return Active != null && Active.IsStored ? Active : null; } }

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
