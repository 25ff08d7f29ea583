// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: a drawing of the in-memory drawing database, with its sheet, views and objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    /// <summary>Whether a drawing still matches the model it was made from.</summary>
    public enum DrawingUpToDateStatus
    {
        DrawingIsUpToDate,
        PartsWereModified,
        NumberOfPartsInNumberingChanged,
        DrawingWasCloned,
        DrawingWasSplitted,
        PartsWereDeleted,
        AllPartsDeleted,
    }

    /// <summary>The sheet layout of a drawing.</summary>
    public class DrawingLayout
    {
        public Size SheetSize { get; set; } = new Size(594, 420);
    }

    public class Drawing : DatabaseObject
    {
        private ContainerView sheet;

        public Drawing()
        {
            sheet = new ContainerView(this);
        }

        public string Name { get; set; } = string.Empty;
        public string Mark { get; internal set; } = string.Empty;
        public string Title1 { get; set; } = string.Empty;
        public string Title2 { get; set; } = string.Empty;
        public string Title3 { get; set; } = string.Empty;
        public virtual string DrawingTypeStr => "M";
        /// <summary>
        /// Read from the model: every model object shown is gone (AllPartsDeleted), some are gone
        /// (PartsWereDeleted), or some changed since the drawing was made or last updated (PartsWereModified).
        /// </summary>
        public DrawingUpToDateStatus UpToDateStatus
        {
            get
            {
                var states = ModelObjectIdentifiers().Select(ModelLink.State).ToList();
                if (states.Count > 0 && states.All(s => !s.Exists)) return DrawingUpToDateStatus.AllPartsDeleted;
                if (states.Any(s => !s.Exists)) return DrawingUpToDateStatus.PartsWereDeleted;
                if (states.Any(s => s.Modified > UpdatedAt)) return DrawingUpToDateStatus.PartsWereModified;
                return DrawingUpToDateStatus.DrawingIsUpToDate;
            }
        }

        /// <summary>When the drawing was last made from the model.</summary>
        internal DateTime UpdatedAt;
        public bool IsIssued { get; internal set; }
        public bool IsIssuedButModified { get; internal set; }
        public bool IsFrozen { get; set; }
        public bool IsLocked { get; set; }
        public string IsLockedBy { get; internal set; } = string.Empty;
        public bool IsReadyForIssue { get; set; }
        public string IsReadyForIssueBy { get; internal set; } = string.Empty;
        public DateTime CreationDate { get; internal set; }
        public DateTime ModificationDate { get; internal set; }
        public DateTime IssuingDate { get; internal set; }
        public DateTime OutputDate { get; internal set; }
        public string CommitMessage { get; internal set; } = string.Empty;
        public DrawingLayout Layout { get; } = new DrawingLayout();

        /// <summary>The settings file the drawing was made with.</summary>
        internal string Settings { get; set; } = "standard";
        internal bool HasUncommittedChanges;

        public ContainerView GetSheet() => sheet;

        internal virtual string MarkPrefix => "M";

        /// <summary>The model object a part, assembly or cast unit drawing is made of.</summary>
        internal virtual Identifier Subject => null;

        /// <summary>The sheet number among the drawings of the same object (1 unless given); 0 before insert takes the next free one.</summary>
        public int SheetNumber { get; protected set; } = 1;

        /// <summary>Inserts the drawing; refused when a drawing of the same kind already shows the same object on the same sheet.</summary>
        internal override bool DoInsert()
        {
            if (IsStored || Subject != null && SheetNumber > 0 && DrawingStore.Snapshot().Any(d => d.GetType() == GetType() && d.Subject?.ID == Subject.ID && d.SheetNumber == SheetNumber))
                return false;
            Id = new Identifier(DrawingStore.NextId()) { GUID = Guid.NewGuid() };
            Deleted = false;
            CreationDate = DateTime.Now;
            UpdatedAt = CreationDate;
            ModificationDate = default;
            if (string.IsNullOrEmpty(Mark)) Mark = NewMark();
            if (SheetNumber <= 0)
                SheetNumber = DrawingStore.Snapshot().Where(d => d.GetType() == GetType() && d.Subject != null && Subject != null && d.Subject.ID == Subject.ID)
                    .Select(d => d.SheetNumber).DefaultIfEmpty(0).Max() + 1;
            sheet.InsertAsSheet();
            CreateViews();
            DrawingStore.Add(this);
            return true;
        }

        /// <summary>Reads the drawing back from the drawing database; a copy read again from the model folder is taken over.</summary>
        public override bool Select()
        {
            var stored = DrawingStore.Snapshot().FirstOrDefault(d => d.GetIdentifier().ID == Id.ID && Id.ID > 0);
            if (stored != null && stored != this)
            {
                DrawingFile.CopyFields(stored, this);
                sheet.MoveTo(this);
                DrawingStore.Replace(stored, this);
            }
            return Answer(stored != null && IsStored, QueryReturnValue.NotFound);
        }

        internal override bool DoModify()
        {
            sheet.Resize(Layout.SheetSize.Width, Layout.SheetSize.Height);
            DrawingStore.Touch(this);
            DrawingStore.Save();
            return true;
        }

        internal override bool DoDelete()
        {
            Deleted = true;
            DrawingStore.Remove(this);
            return true;
        }

        /// <summary>The next free mark of the drawing's kind: [prefix.n] after the highest n in use.</summary>
        internal string NewMark()
        {
            string head = "[" + MarkPrefix + ".";
            int last = DrawingStore.Snapshot().Select(d => d.Mark ?? string.Empty).Where(m => m.StartsWith(head, StringComparison.Ordinal) && m.EndsWith("]", StringComparison.Ordinal))
                .Select(m => int.TryParse(m.Substring(head.Length, m.Length - head.Length - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0)
                .DefaultIfEmpty(0).Max();
            return head + (last + 1).ToString(CultureInfo.InvariantCulture) + "]";
        }

        /// <summary>The views a new drawing starts with; a GA drawing starts empty.</summary>
        internal virtual void CreateViews() { }

        /// <summary>The model objects the drawing is made of as the model stands: an assembly's (or cast unit's) parts.</summary>
        internal virtual IEnumerable<Identifier> Members() => Enumerable.Empty<Identifier>();

        /// <summary>Adds one front view of the given model objects, seen in the coordinate system of the subject's (main) part, at the first common
        /// scale that fits 80% of the sheet, centred on it.</summary>
        internal void CreateModelView(IEnumerable<Identifier> modelObjects)
        {
            var ids = new ArrayList(modelObjects.Where(i => i != null).ToList());
            var frame = ModelLink.Frame(Subject) ?? new CoordinateSystem();
            var view = new View(sheet, frame, frame, ids) { Name = "Front view" };
            if (!view.Insert()) return;
            double w = Layout.SheetSize.Width, h = Layout.SheetSize.Height;
            view.Origin = new Point(w / 2 - view.FrameOrigin.X - view.Width / 2, h / 2 - view.FrameOrigin.Y - view.Height / 2, 0);
        }

        /// <summary>Places the view frames of the sheet in rows from its left edge, each beside the last, a new row below when the sheet's width
        /// is used up; the rows are centred in height and each view in its row. While they do not fit the sheet, every view takes the next
        /// common scale.</summary>
        public bool PlaceViews()
        {
            if (!IsStored) return false;
            double width = Layout.SheetSize.Width, height = Layout.SheetSize.Height;
            var views = sheet.Children.OfType<ViewBase>().ToList();
            List<List<ViewBase>> rows;
            List<double> heights;
            while (true)
            {
                rows = new List<List<ViewBase>> { new List<ViewBase>() };
                double used = 10;
                foreach (var view in views)
                {
                    if (rows[rows.Count - 1].Count > 0 && used + view.Width > width - 10) { rows.Add(new List<ViewBase>()); used = 10; }
                    rows[rows.Count - 1].Add(view);
                    used += view.Width + 10;
                }
                heights = rows.Select(r => r.Select(v => v.Height).DefaultIfEmpty(0).Max()).ToList();
                bool fits = heights.Sum() + 10 * (rows.Count - 1) <= height - 20 && rows.All(r => r.Count != 1 || r[0].Width <= width - 20);
                if (fits || !views.OfType<View>().Select(v => v.ScaleUp()).ToList().Contains(true)) break;
            }
            double top = height / 2 + (heights.Sum() + 10 * (rows.Count - 1)) / 2;
            for (int i = 0; i < rows.Count; i++)
            {
                double x = 10;
                foreach (var view in rows[i])
                {
                    view.Origin = new Point(x - view.FrameOrigin.X, top - heights[i] / 2 - view.FrameOrigin.Y - view.Height / 2, 0);
                    x += view.Width + 10;
                }
                top -= heights[i] + 10;
            }
            DrawingStore.Touch(this);
            return true;
        }

        /// <summary>Commits the pending changes of the drawing as one named step.</summary>
        public bool CommitChanges(string message)
        {
            if (!IsStored) return Answer(false, QueryReturnValue.NotInserted);
            CommitMessage = message ?? string.Empty;
            HasUncommittedChanges = false;
            DrawingStore.Save();
            return Answer(true, QueryReturnValue.Refused);
        }

        /// <summary>The file name a plot of the drawing gets: its type and mark, optionally with its revision.</summary>
        public string GetPlotFileName(bool withRevision)
        {
            string stem = DrawingTypeStr + " - " + Mark.Trim('[', ']');
            return withRevision ? stem + " - 0" : stem;
        }

        /// <summary>The ids of those drawings whose mark was never given (not inserted yet).</summary>
        public static List<Identifier> GetIdsOfUnnumberedDrawings(List<Drawing> drawings) =>
            (drawings ?? new List<Drawing>()).Where(d => d != null && string.IsNullOrEmpty(d.Mark)).Select(d => d.GetIdentifier()).ToList();

        /// <summary>Every model object shown in the drawing, once.</summary>
        internal IEnumerable<Identifier> ModelObjectIdentifiers() =>
            sheet.AllDescendants().OfType<ModelObject>().Select(m => m.ModelIdentifier).Where(i => i != null)
                .GroupBy(i => i.ID).Select(g => g.First());
    }

    public class GADrawing : Drawing
    {
        public GADrawing() { }
        public GADrawing(string name, string attributes) { Name = name ?? string.Empty; Settings = attributes; }
        public override string DrawingTypeStr => "G";
        internal override string MarkPrefix => "G";
    }

    public class SinglePartDrawing : Drawing
    {
        public SinglePartDrawing(Identifier partIdentifier, string attributes) : this(partIdentifier, 1, attributes) { }
        public SinglePartDrawing(Identifier partIdentifier, int sheetNumber, string attributes)
        {
            PartIdentifier = partIdentifier;
            SheetNumber = sheetNumber;
            Settings = attributes;
        }
        public Identifier PartIdentifier { get; }
        internal override Identifier Subject => PartIdentifier;
        public override string DrawingTypeStr => "W";
        internal override string MarkPrefix => "W";
        internal override void CreateViews() => CreateModelView(new[] { PartIdentifier });
    }

    public class AssemblyDrawing : Drawing
    {
        public AssemblyDrawing(Identifier assemblyIdentifier, string attributes) : this(assemblyIdentifier, 1, attributes) { }
        public AssemblyDrawing(Identifier assemblyIdentifier, int sheetNumber, string attributes)
        {
            AssemblyIdentifier = assemblyIdentifier;
            SheetNumber = sheetNumber;
            Settings = attributes;
        }
        public Identifier AssemblyIdentifier { get; }
        internal override Identifier Subject => AssemblyIdentifier;
        public override string DrawingTypeStr => "A";
        internal override string MarkPrefix => "A";
        internal override IEnumerable<Identifier> Members() => ModelLink.AssemblyMembers(AssemblyIdentifier);
        internal override void CreateViews() => CreateModelView(Members());
    }

    public class CastUnitDrawing : Drawing
    {
        public enum CastUnitDrawingCreationType { ByCastUnitIdentifier, ByCastUnitPositionNumber }

        public CastUnitDrawing(Identifier castUnitIdentifier, CastUnitDrawingCreationType creationType, string attributes)
            : this(castUnitIdentifier, creationType, 1, attributes) { }
        public CastUnitDrawing(Identifier castUnitIdentifier, CastUnitDrawingCreationType creationType, int sheetNumber, string attributes)
        {
            CastUnitIdentifier = castUnitIdentifier;
            SheetNumber = sheetNumber;
            Settings = attributes;
        }
        public Identifier CastUnitIdentifier { get; }
        internal override Identifier Subject => CastUnitIdentifier;
        public override string DrawingTypeStr => "C";
        internal override string MarkPrefix => "C";
        internal override IEnumerable<Identifier> Members() => ModelLink.AssemblyMembers(CastUnitIdentifier);
        internal override void CreateViews() => CreateModelView(Members());
    }

    public class MultiDrawing : Drawing
    {
        public MultiDrawing(string name, string attributes) { Name = name ?? string.Empty; Settings = attributes; }
        public override string DrawingTypeStr => "M";
    }

    /// <summary>Walks a snapshot of drawings.</summary>
    public class DrawingEnumerator : DrawingEnumeratorBase, IEnumerator, IEnumerable
    {
        private readonly List<Drawing> items;
        private int index = -1;

        internal DrawingEnumerator(List<Drawing> items) { this.items = items; }

        public Drawing Current => index >= 0 && index < items.Count ? items[index] : null;
        object IEnumerator.Current => Current;
        public bool MoveNext() => ++index < items.Count;
        public void Reset() => index = -1;
        public int GetSize() => items.Count;
        public IEnumerator GetEnumerator() => this;
    }
}
