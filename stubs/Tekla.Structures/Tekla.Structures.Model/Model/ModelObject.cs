// Stand-in for the CAD host's Open API (Tekla.Structures.Model): written from the callers in src, not the
// host's own code. The base of every model object: identity, insert/select/modify/delete through the
// in-memory model, user properties kept with the object and report properties read from its own values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Model
{
    /// <summary>What has an identity in the model.</summary>
    public abstract class Object
    {
        public Identifier Identifier { get; set; } = new Identifier();
    }

    /// <summary>An object that belongs to an assembly.</summary>
    public interface IAssemblable
    {
        Assembly GetAssembly();
    }

    public abstract class ModelObject : Object
    {
        public enum ModelObjectEnum
        {
            UNKNOWN, BEAM, POLYBEAM, CONTOURPLATE, BOOLEANPART, FITTING, CUTPLANE, SURFACE_TREATMENT, WELD, ASSEMBLY,
            SINGLEREBAR, REBARGROUP, REBARMESH, REBARSTRAND, CONNECTION, COMPONENT, SEAM, DETAIL, REFERENCE_MODEL, BOLT_ARRAY,
            BOLT_CIRCLE, BOLT_XYLIST, LOAD_POINT, LOAD_LINE, LOAD_AREA, LOAD_UNIFORM, GRID, GRID_PLANE, TASK, HIERARCHICDEFINITION,
            HIERARCHICOBJECT, CONTROL_PLANE, POLYGON_WELD, BENT_PLATE, LOFTED_PLATE, RADIAL_GRID, LOCATION_BREAKDOWN_SITE
        }

        [Stored] private Dictionary<string, object> userProperties = new Dictionary<string, object>(StringComparer.Ordinal);
        [Stored] internal int PhaseNumber = 1;

        public DateTime? ModificationTime { get; internal set; }
        [NotStored] public bool IsUpToDate => true;

        public virtual bool Insert()
        {
            ModificationTime = DateTime.Now;
            ModelStore.Insert(this);
            return true;
        }

        public virtual bool Select() => ModelStore.Select(this);

        public virtual bool Modify()
        {
            ModificationTime = DateTime.Now;
            return ModelStore.Modify(this);
        }

        public virtual bool Delete() => ModelStore.Delete(Identifier);

        /// <summary>Called before the object is written to its text form, and after it is read from it.</summary>
        internal virtual void BeforeWrite() { }
        internal virtual void AfterRead() { }

        // ---- work plane: the store keeps global coordinates, callers see the current plane ----
        internal void ToGlobal() => TransformBy(ModelStore.CurrentPlane.TransformationMatrixToGlobal);
        internal void ToLocal() => TransformBy(ModelStore.CurrentPlane.TransformationMatrixToLocal);

        /// <summary>Moves every point and vector the object is placed by.</summary>
        internal virtual void TransformBy(Matrix matrix) => ModelStore.Transform(this, matrix);

        /// <summary>The object's own coordinate system; the global one, in the current work plane, unless the kind has one.</summary>
        public virtual CoordinateSystem GetCoordinateSystem()
        {
            Matrix toLocal = ModelStore.CurrentPlane.TransformationMatrixToLocal;
            Point o = toLocal.Transform(new Point());
            Point x = toLocal.Transform(new Point(1, 0, 0));
            Point y = toLocal.Transform(new Point(0, 1, 0));
            return new CoordinateSystem(o, new Vector(x - o), new Vector(y - o));
        }

        /// <summary>The objects that hang on this one (cuts, fittings, bolts, welds ...); a part's assembly is not one.</summary>
        public virtual ModelObjectEnumerator GetChildren() =>
            new ModelObjectEnumerator(ModelStore.IdsOwnedBy(ModelStore.Resolve(Identifier)).Where(id => ModelStore.TypeOf(id) != typeof(Assembly)).Select(id => ModelStore.Get(id, 0)));

        /// <summary>The component that created the object; objects inserted through the API have none.</summary>
        public BaseComponent GetFatherComponent()
        {
            int owner = ModelStore.OwnerIds(ModelStore.Resolve(Identifier)).FirstOrDefault(id => typeof(BaseComponent).IsAssignableFrom(ModelStore.TypeOf(id)));
            return owner == 0 ? null : ModelStore.Get(owner, 0) as BaseComponent;
        }

        public bool GetPhase(out Phase phase)
        {
            phase = ModelStore.Phases.FirstOrDefault(p => p.PhaseNumber == PhaseNumber) ?? new Phase(PhaseNumber);
            return ModelStore.Resolve(Identifier) != 0;
        }

        public bool SetPhase(Phase phase)
        {
            if (phase == null) return false;
            PhaseNumber = phase.PhaseNumber;
            return ModelStore.Modify(this);
        }

        // ---- user properties: kept with the object, written by Modify-free calls straight to the model ----

        public bool SetUserProperty(string name, string value) => SetUser(name, value);
        public bool SetUserProperty(string name, double value) => SetUser(name, value);
        public bool SetUserProperty(string name, int value) => SetUser(name, value);

        private bool SetUser(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            int id = ModelStore.Resolve(Identifier);
            if (id == 0) return false;
            // an empty text or the no-value number clears the property: it is no longer set
            bool clears = value is string text && text.Length == 0 || value is int n && n == int.MinValue || value is double d && d == int.MinValue;
            lock (ModelStore.Sync)
            {
                // the property goes to the stored object, not only to this copy
                var stored = ModelStore.Get(id, 0);
                Put(stored.userProperties, name, value, clears);
                ModelStore.Modify(stored);
            }
            Put(userProperties, name, value, clears);
            return true;
        }

        private static void Put(Dictionary<string, object> properties, string name, object value, bool clears)
        {
            if (clears) properties.Remove(name);
            else properties[name] = value;
        }

        private bool GetUser<T>(string name, ref T value)
        {
            if (name == null || !StoredUserProperties().TryGetValue(name, out object v)) return false;
            if (v is T t) { value = t; return true; }
            if (typeof(T) == typeof(double) && v is int i) { value = (T)(object)(double)i; return true; }
            return false;
        }

        public bool GetUserProperty(string name, ref string value) => GetUser(name, ref value);
        public bool GetUserProperty(string name, ref double value) => GetUser(name, ref value);
        public bool GetUserProperty(string name, ref int value) => GetUser(name, ref value);

        private Dictionary<string, object> StoredUserProperties()
        {
            int id = ModelStore.Resolve(Identifier);
            return ((id != 0 ? ModelStore.Get(id, 0) : null) ?? this).OwnUserProperties();
        }

        /// <summary>The user properties the object holds; a component's attributes are among them.</summary>
        internal virtual Dictionary<string, object> OwnUserProperties() => userProperties;

        public bool GetAllUserProperties(ref Hashtable values) => CopyUser<object>(ref values);
        public bool GetStringUserProperties(ref Hashtable values) => CopyUser<string>(ref values);
        public bool GetDoubleUserProperties(ref Hashtable values) => CopyUser<double>(ref values);
        public bool GetIntegerUserProperties(ref Hashtable values) => CopyUser<int>(ref values);

        private bool CopyUser<T>(ref Hashtable values)
        {
            values ??= new Hashtable();
            foreach (var p in StoredUserProperties())
                if (p.Value is T) values[p.Key] = p.Value;
            return true;
        }

        // ---- report properties: read from the object's own values ----

        public bool GetReportProperty(string name, ref string value) => Report(name, ref value);
        public bool GetReportProperty(string name, ref double value) => Report(name, ref value);
        public bool GetReportProperty(string name, ref int value) => Report(name, ref value);

        private bool Report<T>(string name, ref T value)
        {
            object v = ReportProperties.Read(this, name);
            if (v == null) return false;
            if (v is T t) { value = t; return true; }
            if (typeof(T) == typeof(double) && v is int i) { value = (T)(object)(double)i; return true; }
            if (typeof(T) == typeof(string) && !(v is string)) { value = (T)(object)Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture); return true; }
            return false;
        }

        public bool GetDoubleReportProperties(ArrayList names, ref Hashtable values) => Reports<double>(names, ref values);
        public bool GetIntegerReportProperties(ArrayList names, ref Hashtable values) => Reports<int>(names, ref values);
        public bool GetStringReportProperties(ArrayList names, ref Hashtable values) => Reports<string>(names, ref values);

        private bool Reports<T>(ArrayList names, ref Hashtable values)
        {
            values ??= new Hashtable();
            bool any = false;
            foreach (object n in names)
            {
                if (!(n is string name)) continue;
                T v = default;
                if (Report(name, ref v)) { values[name] = v; any = true; }
            }
            return any;
        }

        /// <summary>The hierarchic objects (location breakdown, task ...) that hold this object.</summary>
        public ModelObjectEnumerator GetHierarchicObjects()
        {
            int id = ModelStore.Resolve(Identifier);
            return new ModelObjectEnumerator(ModelStore.Where(t => t == typeof(HierarchicObject)).OfType<HierarchicObject>().Where(h => h.Holds(id)));
        }

        internal Dictionary<string, object> UserPropertiesForReport => StoredUserProperties();
    }
}
