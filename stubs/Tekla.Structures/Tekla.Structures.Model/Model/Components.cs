// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. Components, connections, details and seams: their inputs and attributes are kept in the
// in-memory model; no component engine runs, so a component makes no parts of its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    public enum PositionTypeEnum { MIDDLE_PLANE, BOX_PLANE, COLLISION_PLANE, END_END_PLANE, GUSSET_PLANE }

    public enum AutoDirectionTypeEnum
    {
        AUTODIR_NA, AUTODIR_BASIC, AUTODIR_DIAGONAL, AUTODIR_SPLICE, AUTODIR_DETAIL, AUTODIR_GLOBAL_Z, AUTODIR_SEATING,
        AUTODIR_PRIMARY_X, AUTODIR_FROM_ATTRIBUTE_FILE
    }

    public enum DetailTypeEnum { END, INTERMEDIATE, INTERMEDIATE_REVERSE }

    /// <summary>How a connection or detail stands: not in the model, built on its input, or with input gone from the model.</summary>
    public enum ConnectionStatusEnum { STATUS_UNKNOWN, STATUS_OK, STATUS_ERROR }

    public abstract class BaseComponent : ModelObject
    {
        public string Name { get; set; } = string.Empty;
        public int Number { get; set; }

        [Stored] private Dictionary<string, object> attributes = new Dictionary<string, object>(StringComparer.Ordinal);

        public void SetAttribute(string name, string value) => attributes[name] = value;
        public void SetAttribute(string name, double value) => attributes[name] = value;
        public void SetAttribute(string name, int value) => attributes[name] = value;

        public bool GetAttribute(string name, ref string value) => Attribute(name, ref value);
        public bool GetAttribute(string name, ref double value) => Attribute(name, ref value);
        public bool GetAttribute(string name, ref int value) => Attribute(name, ref value);

        internal override Dictionary<string, object> OwnUserProperties()
        {
            var all = new Dictionary<string, object>(base.OwnUserProperties(), StringComparer.Ordinal);
            foreach (var a in attributes) all[a.Key] = a.Value;
            return all;
        }

        private bool Attribute<T>(string name, ref T value)
        {
            if (name == null || !attributes.TryGetValue(name, out object v) || !(v is T t)) return false;
            value = t;
            return true;
        }

        /// <summary>
        /// Reads a saved attribute file (name.* in the model folder's attributes folder): one "name value"
        /// line an attribute; numbers become doubles.
        /// </summary>
        public bool LoadAttributesFromFile(string fileName)
        {
            string folder = ModelStore.Folder;
            if (folder == null || string.IsNullOrEmpty(fileName)) return false;
            string dir = Path.Combine(folder, "attributes");
            string file = Directory.Exists(dir) ? Directory.GetFiles(dir, fileName + ".*").FirstOrDefault() : null;
            if (file == null) return false;
            foreach (string line in File.ReadAllLines(file))
            {
                string[] kv = line.Trim().Split(new[] { ' ', '\t', '=' }, 2, StringSplitOptions.RemoveEmptyEntries);
                if (kv.Length < 2) continue;
                string text = kv[1].Trim();
                if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double d)) attributes[kv[0]] = d;
                else attributes[kv[0]] = text;
            }
            return true;
        }

        /// <summary>The model objects the component is given: the ones it uses as its input.</summary>
        internal abstract IEnumerable<ModelObject> InputObjects();

        internal bool Uses(int partId) => partId != 0 && InputObjects().Any(o => o?.Identifier.ID == partId);

        internal ConnectionStatusEnum Built() => ModelStore.Resolve(Identifier) == 0 ? ConnectionStatusEnum.STATUS_UNKNOWN
            : InputObjects().All(o => o != null && ModelStore.Resolve(o.Identifier) != 0) ? ConnectionStatusEnum.STATUS_OK : ConnectionStatusEnum.STATUS_ERROR;

        public override CoordinateSystem GetCoordinateSystem() =>
            InputObjects().FirstOrDefault() is ModelObject main ? main.GetCoordinateSystem() : base.GetCoordinateSystem();
    }

    /// <summary>A component placed by points and objects.</summary>
    public class Component : BaseComponent
    {
        [Stored] private ComponentInput input = new ComponentInput();

        public Component() { }
        public Component(ComponentInput input) { this.input = input ?? new ComponentInput(); }

        /// <summary>Refused without input.</summary>
        public override bool Insert() => input.Items.Count > 0 && base.Insert();

        public ComponentInput GetComponentInput() => input;
        public bool SetComponentInput(ComponentInput componentInput)
        {
            if (componentInput == null) return false;
            input = componentInput;
            return true;
        }

        internal override IEnumerable<ModelObject> InputObjects() =>
            input.Items.SelectMany(i => i.GetData() is ModelObject o ? new[] { o } : i.GetData() is ArrayList list ? list.OfType<ModelObject>() : Enumerable.Empty<ModelObject>());
    }

    /// <summary>A connection between a primary part and its secondaries.</summary>
    public class Connection : BaseComponent
    {
        public Vector UpVector { get; set; } = new Vector();
        public ConnectionStatusEnum Status => Built();
        public PositionTypeEnum PositionType { get; set; }
        public AutoDirectionTypeEnum AutoDirectionType { get; set; }

        [Stored] private ModelObject primary;
        [Stored] private List<ModelObject> secondaries = new List<ModelObject>();

        public bool SetPrimaryObject(ModelObject obj) { primary = obj; return obj != null; }
        public bool SetSecondaryObjects(ArrayList objects) { secondaries = objects.OfType<ModelObject>().ToList(); return true; }

        public ModelObject GetPrimaryObject() => primary == null ? null : ModelStore.Get(primary.Identifier) ?? primary;
        public ArrayList GetSecondaryObjects() => new ArrayList(secondaries.Where(s => s != null).Select(s => ModelStore.Get(s.Identifier) ?? s).ToArray());

        /// <summary>Refused without a primary object to work on.</summary>
        public override bool Insert()
        {
            if (primary == null || ModelStore.Resolve(primary.Identifier) == 0) return false;
            return base.Insert();
        }

        // an input deleted from the model is read back as null: it stays, so the component reads as not built
        internal override IEnumerable<ModelObject> InputObjects() => new[] { primary }.Concat(secondaries);
    }

    /// <summary>A detail on one part at a reference point.</summary>
    public class Detail : BaseComponent
    {
        public DetailTypeEnum DetailType { get; set; }
        public Vector UpVector { get; set; } = new Vector();
        public ConnectionStatusEnum Status => Built();
        public PositionTypeEnum PositionType { get; set; }
        public AutoDirectionTypeEnum AutoDirectionType { get; set; }

        [Stored] private ModelObject primary;
        [Stored] private Point referencePoint = new Point();

        public bool SetPrimaryObject(ModelObject obj) { primary = obj; return obj != null; }
        public ModelObject GetPrimaryObject() => primary == null ? null : ModelStore.Get(primary.Identifier) ?? primary;
        public bool SetReferencePoint(Point point) { referencePoint = new Point(point); return true; }
        public Point GetReferencePoint() => new Point(referencePoint);

        /// <summary>Refused without a primary object to work on.</summary>
        public override bool Insert()
        {
            if (primary == null || ModelStore.Resolve(primary.Identifier) == 0) return false;
            return base.Insert();
        }

        internal override IEnumerable<ModelObject> InputObjects() => new[] { primary }.Where(o => o != null);
    }

    /// <summary>A seam along a line between a primary part and its secondaries.</summary>
    public class Seam : BaseComponent
    {
        [Stored] private ModelObject primary;
        [Stored] private List<ModelObject> secondaries = new List<ModelObject>();

        public ModelObject GetPrimaryObject() => primary == null ? null : ModelStore.Get(primary.Identifier) ?? primary;
        public ArrayList GetSecondaryObjects() => new ArrayList(secondaries.Where(s => s != null).Select(s => ModelStore.Get(s.Identifier) ?? s).ToArray());

        // an input deleted from the model is read back as null: it stays, so the component reads as not built
        internal override IEnumerable<ModelObject> InputObjects() => new[] { primary }.Concat(secondaries);
    }

    /// <summary>The input a component is given, item by item.</summary>
    public class ComponentInput : IEnumerable
    {
        [Stored] internal List<InputItem> Items = new List<InputItem>();

        public bool AddInputObject(ModelObject obj) { Items.Add(new InputItem(InputItem.InputTypeEnum.INPUT_1_OBJECT, obj)); return obj != null; }
        public bool AddInputObjects(ArrayList objects) { Items.Add(new InputItem(InputItem.InputTypeEnum.INPUT_N_OBJECTS, new ArrayList(objects))); return true; }
        public bool AddInputPolygon(Polygon polygon) { Items.Add(new InputItem(InputItem.InputTypeEnum.INPUT_POLYGON, polygon)); return polygon != null; }
        public bool AddOneInputPosition(Point point) { Items.Add(new InputItem(InputItem.InputTypeEnum.INPUT_1_POINT, new Point(point))); return true; }
        public bool AddTwoInputPositions(Point first, Point second)
        {
            Items.Add(new InputItem(InputItem.InputTypeEnum.INPUT_2_POINTS, new ArrayList { new Point(first), new Point(second) }));
            return true;
        }

        public IEnumerator GetEnumerator() => Items.GetEnumerator();
    }

    public class InputItem
    {
        public enum InputTypeEnum { INPUT_1_OBJECT, INPUT_N_OBJECTS, INPUT_1_POINT, INPUT_2_POINTS, INPUT_POLYGON }

        [Stored] private InputTypeEnum type;
        [Stored] private object data;

        internal InputItem() { }
        internal InputItem(InputTypeEnum type, object data) { this.type = type; this.data = data; }

        public InputTypeEnum GetInputType() => type;
        public object GetData() => data;
    }
}
