// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: the entry point to the drawings of the open model, the active drawing, the
// selections and the printer. The stand-in has no screen: the user's picks are read from a file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    public class PickerInterruptedException : Exception
    {
        public PickerInterruptedException() : base("The pick was interrupted: no click is left in drawing-picks.txt of the model folder.") { }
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
                // Opening another drawing closes the open one; its uncommitted changes are dropped, and its selection goes with it.
                if (DrawingStore.Active?.GetIdentifier().ID != drawing.GetIdentifier().ID) DrawingStore.SelectedObjects.Clear();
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
                DrawingStore.SelectedObjects.Clear();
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

        /// <summary>Brings the drawing up to date with the model: objects whose model object is gone are removed, each view draws what it
        /// should now show and does not yet (a section or detail what its parent view now shows), and the rest are drawn from the model as it is.</summary>
        public bool UpdateDrawing(Drawing drawing)
        {
            if (drawing == null || !drawing.IsStored) return false;
            drawing.UpdatedAt = DateTime.Now;
            foreach (var shown in drawing.GetSheet().AllDescendants().OfType<ModelObject>().ToList())
                if (!ModelLink.State(shown.ModelIdentifier).Exists) shown.Remove();
            var members = drawing.Members().ToList();
            foreach (var view in drawing.GetSheet().Children.OfType<View>().Where(v => v.IsStored).ToList())
                view.ShowNew(view.CutFrom?.AllDescendants().OfType<ModelObject>().Select(m => m.ModelIdentifier) ?? members);
            DrawingStore.Touch(drawing);
            DrawingStore.Save();
            return true;
        }

        /// <summary>Prints the drawing's sheet to a file: a PDF, or a PNG image, as the attributes say; the print date is kept with the drawing.</summary>
        public bool PrintDrawing(Drawing drawing, DPMPrinterAttributes attributes, string outputFile)
        {
            if (drawing == null || !drawing.IsStored || string.IsNullOrEmpty(outputFile)) return false;
            DrawingPrinter.Print(drawing, attributes ?? new DPMPrinterAttributes(), outputFile);
            drawing.OutputDate = DateTime.Now;
            DrawingStore.Save();
            return true;
        }
    }
}

namespace Tekla.Structures.Drawing.UI
{
    /// <summary>
    /// Picks in the open drawing. There is no screen: the user writes the clicks ahead into drawing-picks.txt of the model folder, one
    /// "x y" sheet point (paper mm) a line, taken from the top. A click is answered in the view whose frame holds it (else the sheet); an
    /// object pick takes the smallest object of the types asked whose box holds the click, passing over a click beside every one. With no
    /// line left the pick is interrupted.
    /// </summary>
    public class Picker
    {
        public void PickPoint(string prompt, out Point pickedPoint, out ViewBase pickedView) => Click(out pickedPoint, out pickedView);

        public void PickObject(string prompt, out DrawingObject pickedObject, out ViewBase pickedView, out Point pickedPoint) =>
            PickObject(prompt, new[] { typeof(DrawingObject) }, out pickedObject, out pickedView, out pickedPoint);

        public void PickObject(string prompt, Type[] types, out DrawingObject pickedObject, out ViewBase pickedView, out Point pickedPoint)
        {
            do
            {
                Click(out pickedPoint, out pickedView);
                var at = pickedPoint;
                var view = pickedView;
                double near = 2 * pickedView.PaperScale;
                pickedObject = pickedView.AllDescendants().Where(o => !(o is ViewBase) && o.GetView() == view && types.Any(t => t.IsInstanceOfType(o)))
                    .Select(o => (Object: o, Box: o.GetAxisAlignedBoundingBox()))
                    .Where(b => at.X >= b.Box.MinPoint.X - near && at.X <= b.Box.MaxPoint.X + near && at.Y >= b.Box.MinPoint.Y - near && at.Y <= b.Box.MaxPoint.Y + near)
                    .OrderBy(b => b.Box.Width * b.Box.Height).Select(b => b.Object).FirstOrDefault();
            }
            while (pickedObject == null);
        }

        private static void Click(out Point pickedPoint, out ViewBase pickedView)
        {
            var sheet = DrawingStore.ActiveDrawing()?.GetSheet() ?? throw new PickerInterruptedException();
            string folder = ModelLink.ModelPath();
            string file = folder == null ? null : System.IO.Path.Combine(folder, "drawing-picks.txt");
            var lines = file != null && System.IO.File.Exists(file) ? System.IO.File.ReadAllLines(file).Where(l => l.Trim().Length > 0).ToList() : new List<string>();
            if (lines.Count == 0) throw new PickerInterruptedException();
            System.IO.File.WriteAllLines(file, lines.Skip(1));
            var n = lines[0].Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries).Select(v => double.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var click = new Point(n[0], n[1], 0);
            pickedView = sheet.Children.OfType<View>().Where(v => v.IsStored).LastOrDefault(v =>
            {
                var frame = v.GetAxisAlignedBoundingBox();
                return click.X >= frame.MinPoint.X && click.X <= frame.MaxPoint.X && click.Y >= frame.MinPoint.Y && click.Y <= frame.MaxPoint.Y;
            }) ?? (ViewBase)sheet;
            pickedPoint = Tools.DrawingCoordinateConverter.Convert(sheet, pickedView, click);
        }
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
