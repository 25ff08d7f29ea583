// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the entry point to the drawings of the open model, the active drawing, the
// selections and the printer. The stand-in has no screen, so a pick is always interrupted.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public class PickerInterruptedException : Exception
    {
        public PickerInterruptedException() : base("The pick was interrupted: no one can pick in this host.") { }
    }

    public class CannotPerformOperationDrawingNotUpToDateException : Exception
    {
        public CannotPerformOperationDrawingNotUpToDateException() : base("The drawing is not up to date.") { }
    }

    public class DrawingHandler
    {
        /// <summary>Whether the drawing side of the host answers; the stand-in always does.</summary>
        public bool GetConnectionStatus() => true;

        public Drawing GetActiveDrawing()
        {
            return DrawingStore.ActiveDrawing();
        }

        public bool SetActiveDrawing(Drawing drawing) => SetActiveDrawing(drawing, true);

        public bool SetActiveDrawing(Drawing drawing, bool showDrawing)
        {
            if (drawing == null || !drawing.IsStored) return false;
            if (drawing.UpToDateStatus != DrawingUpToDateStatus.DrawingIsUpToDate) throw new CannotPerformOperationDrawingNotUpToDateException();
            lock (DrawingStore.Sync)
            {
                // Opening another drawing closes the open one; its uncommitted changes are dropped.
                DrawingStore.Active = drawing;
            }
            DrawingStore.SaveSession();
            return true;
        }

        public bool CloseActiveDrawing() => CloseActiveDrawing(true);

        /// <summary>Closes the open drawing, saving it, or dropping what changed since the drawings were last saved.</summary>
        public bool CloseActiveDrawing(bool save)
        {
            lock (DrawingStore.Sync)
            {
                if (DrawingStore.Active == null) return false;
                if (save) DrawingStore.Active.HasUncommittedChanges = false;
                DrawingStore.Active = null;
            }
            DrawingStore.SaveSession();
            if (save) DrawingStore.Save(); else DrawingStore.Discard();
            return true;
        }

        public bool SaveActiveDrawing()
        {
            var active = GetActiveDrawing();
            if (active == null) return false;
            active.HasUncommittedChanges = false;
            DrawingStore.Save();
            return true;
        }

        public DrawingEnumerator GetDrawings() => new DrawingEnumerator(DrawingStore.Snapshot());

        public UI.DrawingObjectSelector GetDrawingObjectSelector() => new UI.DrawingObjectSelector();

        public UI.DrawingSelector GetDrawingSelector() => new UI.DrawingSelector();

        public UI.Picker GetPicker() => new UI.Picker();

        /// <summary>The model objects shown in the drawing.</summary>
        public List<Identifier> GetModelObjectIdentifiers(Drawing drawing) =>
            drawing == null ? new List<Identifier>() : drawing.ModelObjectIdentifiers().ToList();

        public bool IssueDrawing(Drawing drawing) => Issue(drawing, true);

        public bool UnissueDrawing(Drawing drawing) => Issue(drawing, false);

        private static bool Issue(Drawing drawing, bool issued)
        {
            if (drawing == null || !drawing.IsStored) return false;
            drawing.IsIssued = issued;
            drawing.IsIssuedButModified = false;
            drawing.IssuingDate = issued ? DateTime.Now : default;
            DrawingStore.Save();
            return true;
        }

        /// <summary>Brings the drawing up to date with the model: objects whose model object is gone are removed, the rest are drawn from the model as it is.</summary>
        public bool UpdateDrawing(Drawing drawing)
        {
            if (drawing == null || !drawing.IsStored) return false;
            drawing.UpdatedAt = DateTime.Now;
            foreach (var shown in drawing.GetSheet().AllDescendants().OfType<ModelObject>().ToList())
                if (!ModelLink.State(shown.ModelIdentifier).Exists) shown.Remove();
            DrawingStore.Touch(drawing);
            DrawingStore.Save();
            return true;
        }

        /// <summary>Prints the drawing's sheet to a file: a PDF, or a PNG image, as the attributes say.</summary>
        public bool PrintDrawing(Drawing drawing, DPMPrinterAttributes attributes, string outputFile)
        {
            if (drawing == null || !drawing.IsStored || string.IsNullOrEmpty(outputFile)) return false;
            DrawingPrinter.Print(drawing, attributes ?? new DPMPrinterAttributes(), outputFile);
            drawing.OutputDate = DateTime.Now;
            return true;
        }
    }
}

namespace Tekla.Structures.Drawing.UI
{
    /// <summary>Picks in the open drawing; the stand-in has no one to pick, so every pick is interrupted.</summary>
    public class Picker
    {
        public void PickPoint(string prompt, out Point pickedPoint, out ViewBase pickedView) =>
            throw new PickerInterruptedException();

        public void PickObject(string prompt, out DrawingObject pickedObject, out ViewBase pickedView, out Point pickedPoint) =>
            throw new PickerInterruptedException();

        public void PickObject(string prompt, Type[] types, out DrawingObject pickedObject, out ViewBase pickedView, out Point pickedPoint) =>
            throw new PickerInterruptedException();
    }

    /// <summary>The drawing objects selected in the open drawing.</summary>
    public class DrawingObjectSelector
    {
        public DrawingObjectEnumerator GetSelected()
        {
            return new DrawingObjectEnumerator(DrawingStore.Selected());
        }

        public bool SelectObject(DrawingObject obj) => SelectObjects(new ArrayList { obj }, true);

        /// <summary>Selects the objects, adding to the selection or replacing it.</summary>
        public bool SelectObjects(ArrayList objects, bool extendSelection)
        {
            var items = (objects ?? new ArrayList()).OfType<DrawingObject>().Where(o => o.IsStored).ToList();
            lock (DrawingStore.Sync)
            {
                if (!extendSelection) DrawingStore.SelectedObjects.Clear();
                foreach (var item in items)
                    if (!DrawingStore.SelectedObjects.Contains(item)) DrawingStore.SelectedObjects.Add(item);
            }
            DrawingStore.SaveSession();
            return items.Count > 0;
        }

        public bool UnselectAllObjects()
        {
            lock (DrawingStore.Sync) DrawingStore.SelectedObjects.Clear();
            DrawingStore.SaveSession();
            return true;
        }
    }

    /// <summary>The drawings selected in the drawing list.</summary>
    public class DrawingSelector
    {
        public DrawingEnumerator GetSelected()
        {
            lock (DrawingStore.Sync) return new DrawingEnumerator(DrawingStore.SelectedDrawings.Where(d => d.IsStored).ToList());
        }
    }
}
