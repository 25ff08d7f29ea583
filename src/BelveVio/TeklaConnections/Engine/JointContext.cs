// The connection engine the connection plug-ins are compiled against (from source, into every plug-in body, beside
// the author's Joint.cs and the generated entries): written from the server's callers (PluginGenerator,
// ConnectionPreviewHost, PluginRangeCheck); the maker's separate engine project is not in the repository.
// This file: what Joint.Build(JointContext ctx) is handed: the members or inputs, the parameter values, and the
// ways to insert, note, limit and refuse.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

namespace BelveVio.TeklaConnections.Engine
{
    /// <summary>The joint's run: Joint.Build's only parameter.</summary>
    public sealed class JointContext
    {
        private readonly List<ModelObject> _inserted = new List<ModelObject>();

        internal JointContext(Model model, JointParameters parameters, bool checkOnly)
        {
            Model = model;
            Parameters = parameters;
            CheckOnly = checkOnly;
        }

        public Model Model { get; }

        /// <summary>The primary member of a connection; null for a component.</summary>
        public MemberFrame? Primary { get; internal set; }

        public List<MemberFrame> Secondaries { get; } = new List<MemberFrame>();

        /// <summary>A component's inputs in pick order.</summary>
        public List<JointInput> Inputs { get; } = new List<JointInput>();

        public JointParameters Parameters { get; }

        /// <summary>True in a check-only preview: the values are judged and reported, and what is built is discarded.</summary>
        public bool CheckOnly { get; }

        internal List<Identifier> Created { get; } = new List<Identifier>();

        internal List<string> Notes { get; } = new List<string>();

        internal List<JointIssue> Issues { get; } = new List<JointIssue>();

        /// <summary>Inserts the object into the model and records it as built; throws when Tekla does not insert it.</summary>
        public T Insert<T>(T obj) where T : ModelObject
        {
            if (!obj.Insert()) throw new InvalidOperationException("Tekla did not insert the " + obj.GetType().Name + ".");
            _inserted.Add(obj);
            Created.Add(obj.Identifier);
            return obj;
        }

        /// <summary>A line for the joint's log (the run's notes).</summary>
        public void Note(string text) => Notes.Add(text ?? string.Empty);

        /// <summary>Ends the run as refused, with the reason; what was inserted is deleted again.</summary>
        public void Refuse(string reason) => throw new JointRefusal(reason);

        /// <summary>
        /// A range of the parameter that depends on these members (NaN: no bound). False, and an issue, when the value is
        /// outside it; an issue refuses the run once Build returns, except in a check-only preview.
        /// </summary>
        public bool Limit(string parameter, double min, double max, string why)
        {
            JointDefinition.Parameter p = Parameters.Find(parameter);
            double value = Parameters.Number(p);
            if (!JointRunner.Outside(value, min, max)) return true;
            Issues.Add(JointRunner.Issue(p, value, Parameters.Given(p.Name) ? null : "default", min, max, null, why, "members"));
            return false;
        }

        /// <summary>Deletes what the run inserted, the last first; the count deleted.</summary>
        internal int DeleteInserted()
        {
            int deleted = 0;
            for (int i = _inserted.Count - 1; i >= 0; i--)
                if (_inserted[i].Delete()) deleted++;
            _inserted.Clear();
            Created.Clear();
            return deleted;
        }
    }

    /// <summary>The refusal Refuse throws and the runner catches.</summary>
    internal sealed class JointRefusal : Exception
    {
        public JointRefusal(string reason) : base(reason) { }
    }

    /// <summary>The parameter values: the value given, else the definition's default.</summary>
    public sealed class JointParameters
    {
        private readonly JointDefinition _definition;
        private readonly Dictionary<string, object> _given;

        internal JointParameters(JointDefinition definition, Dictionary<string, object> given)
        {
            _definition = definition;
            _given = given;
        }

        public double Double(string name)
        {
            JointDefinition.Parameter p = Find(name);
            double value = Number(p);
            if (double.IsNaN(value)) throw new ArgumentException(name + " = '" + Text(name) + "' is not a number.", nameof(name));
            return value;
        }

        public int Int(string name) => (int)Math.Round(Double(name));

        public string Text(string name)
        {
            object value = Value(Find(name));
            return value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        internal JointDefinition.Parameter Find(string name) =>
            _definition.Parameters.FirstOrDefault(p => p.Name == name)
            ?? throw new ArgumentException("'" + name + "' is not a parameter of " + _definition.Name + " (" + string.Join(", ", _definition.Parameters.Select(p => p.Name)) + ").", nameof(name));

        internal bool Given(string name) => _given.ContainsKey(name);

        /// <summary>True when the parameter has a value: given or a default.</summary>
        internal bool Has(JointDefinition.Parameter p) => _given.ContainsKey(p.Name) || p.Default != null;

        /// <summary>The value as a number; NaN when it is not one.</summary>
        internal double Number(JointDefinition.Parameter p)
        {
            object value = Value(p);
            if (value is string text) return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed) ? parsed : double.NaN;
            return value is IConvertible ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
        }

        private object Value(JointDefinition.Parameter p) =>
            _given.TryGetValue(p.Name, out object value) ? value
            : p.Default ?? throw new ArgumentException(p.Name + " has no value: none was given and " + _definition.Name + " gives no default.");
    }

    /// <summary>A member of the joint: its part, profile, material, line and coordinate system.</summary>
    public sealed class MemberFrame
    {
        private MemberFrame(Part part)
        {
            Part = part;
            Frame = part.GetCoordinateSystem();
            if (part is Beam beam)
            {
                Start = beam.StartPoint;
                End = beam.EndPoint;
            }
            else
            {
                ArrayList line = part.GetCenterLine(false);
                Start = line.Count > 0 ? (Point)line[0] : Frame.Origin;
                End = line.Count > 0 ? (Point)line[line.Count - 1] : Frame.Origin;
            }
            Axis = new Vector(End - Start).GetNormal();
        }

        public Identifier Id => Part.Identifier;

        public Part Part { get; }

        public string Profile => Part.Profile.ProfileString;

        public string Material => Part.Material.MaterialString;

        public Point Start { get; }

        public Point End { get; }

        /// <summary>The unit vector from Start to End.</summary>
        public Vector Axis { get; }

        /// <summary>The part's coordinate system.</summary>
        public CoordinateSystem Frame { get; }

        /// <summary>A number report property of the part, such as HEIGHT; throws when the part has none.</summary>
        public double Property(string name)
        {
            double value = 0;
            if (!Part.GetReportProperty(name, ref value)) throw new ArgumentException("The report property " + name + " of " + Profile + " could not be read.", nameof(name));
            return value;
        }

        internal static MemberFrame Of(Model model, Identifier id, string what) =>
            new MemberFrame(model.SelectModelObject(id) as Part ?? throw new ArgumentException(what + " " + id + " is not a part of the model."));
    }

    /// <summary>One input of a component: a part, a point or a route of points.</summary>
    public sealed class JointInput
    {
        /// <summary>part, point or points.</summary>
        public string Kind { get; private set; } = string.Empty;

        public MemberFrame? Member { get; private set; }

        public Point? Point { get; private set; }

        public List<Point>? Points { get; private set; }

        internal static JointInput Of(Model model, object input, int index)
        {
            if (input is Identifier id) return new JointInput { Kind = "part", Member = MemberFrame.Of(model, id, "inputs[" + index.ToString(CultureInfo.InvariantCulture) + "]") };
            if (input is Point point) return new JointInput { Kind = "point", Point = point };
            if (input is IEnumerable points) return new JointInput { Kind = "points", Points = points.Cast<Point>().ToList() };
            throw new ArgumentException("inputs[" + index.ToString(CultureInfo.InvariantCulture) + "] is " + (input?.GetType().Name ?? "null") + ", not a part, a point or points.");
        }
    }
}
