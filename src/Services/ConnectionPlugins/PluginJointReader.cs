/*
 * Reads an existing Tekla joint back from the model into a PlacedPluginJoint for the preview. Read
 * finds the joint from a GUID or ID argument, or else from the single joint selected in Tekla. It
 * then collects the joint's members by kind: primary and secondary parts for a Connection or Seam,
 * the primary part for a Detail, and the input items for a Component. Finally it reads every
 * parameter that the supplied definition lookup names, keeping only set values and listing the
 * names whose reads failed. AddPart writes each member to Parts, Inputs and Members in a single
 * step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// An existing joint as read back from the model: its identity, its members, its component inputs and the attribute values its definition names.
    /// </summary>
    public sealed class PlacedPluginJoint
    {
        public string Guid { get; set; }
        public int Id { get; set; }
        /// <summary>
        /// Set to true only in the Component branch, where members come from component inputs
        /// rather than from primary and secondary parts.
        /// </summary>
        public bool IsComponent { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Type { get; set; } = string.Empty;
        /// <summary>
        /// Keys built by Key: the GUID, or "id" plus the ID when the GUID is empty.
        /// </summary>
        public List<string> Parts { get; set; } = new List<string>();
        /// <summary>
        /// Prefixed entries: "part:" for a member, "point:" for one picked point, and "points:" for
        /// a group of points.
        /// </summary>
        public List<string> Inputs { get; set; } = new List<string>();
        /// <summary>
        /// One pick per input model object or single point, and one pick for each ArrayList's group
        /// of points.
        /// </summary>
        public List<ConnectionPreviewPick> Picks { get; set; } = new List<ConnectionPreviewPick>();
        public List<string> Members { get; set; } = new List<string>();
        /// <summary>
        /// Only attributes that were found and hold a set value; unset and blank values are left
        /// out.
        /// </summary>
        public List<ConnectionPreviewValue> Values { get; set; } = new List<ConnectionPreviewValue>();
        /// <summary>
        /// Names of parameters whose read threw an exception. A read that only returns false is
        /// skipped and not listed here.
        /// </summary>
        public List<string> Unread { get; set; } = new List<string>();
    }

    /// <summary>
    /// What an existing plug-in joint holds, read BACK from the model: its name, its component inputs, its parts, and every attribute its definition names,
    /// in the attribute form the preview uses. Reading runs in the global work plane.
    /// </summary>
    public static class PluginJointReader
    {
        /// <summary>
        /// Equals int.MinValue as a double, so unset int and double attributes are detected by the
        /// same number.
        /// </summary>
        const double DefaultMarker = -2147483648.0;   // the marker of an unset double attribute

        /// <summary>
        /// The joint addressed by the tool's joint GUID argument, else the selection in Tekla.
        /// </summary>
        public static PlacedPluginJoint Read(Model model, string identifier, Func<string, PluginDefinition> definitionOf)
        {
            return GlobalPlane.Run(model, () =>
            {
                BaseComponent joint = Resolve(model, identifier);
                PlacedPluginJoint placed = new PlacedPluginJoint
                {
                    Guid = joint.Identifier.GUID.ToString(),
                    Id = joint.Identifier.ID,
                    Name = joint.Name ?? string.Empty,
                    Type = joint.GetType().Name
                };

                // At most one of these branches runs. A BaseComponent of any other kind gets no
                // members, but its values are still read.
                Connection connection = joint as Connection;
                if (connection != null)
                {
                    AddPart(placed, connection.GetPrimaryObject(), "primary");
                    // A null secondary list is treated as empty, and OfType drops any entry that
                    // is not a ModelObject.
                    foreach (ModelObject secondary in (connection.GetSecondaryObjects() ?? new ArrayList()).OfType<ModelObject>())
                        AddPart(placed, secondary, "secondary");
                }
                else if (joint is Component)
                {
                    placed.IsComponent = true;
                    ReadInputs(placed, (Component)joint);
                }
                else if (joint is Detail)
                {
                    AddPart(placed, ((Detail)joint).GetPrimaryObject(), "primary");
                }
                else if (joint is Seam)
                {
                    AddPart(placed, ((Seam)joint).GetPrimaryObject(), "primary");
                    foreach (ModelObject secondary in (((Seam)joint).GetSecondaryObjects() ?? new ArrayList()).OfType<ModelObject>())
                        AddPart(placed, secondary, "secondary");
                }

                // the definition's own parameters in the attribute form
                PluginDefinition definition = definitionOf(placed.Name);
                // The lookup uses the joint's Name. If there is no definition or no parameter
                // list, Values stays empty.
                foreach (PluginParameter parameter in definition?.Parameters ?? new List<PluginParameter>())
                {
                    if (parameter == null) continue;
                    try
                    {
                        // Any field type other than "int" or "double" is read as a string.
                        switch (PluginDefinitionRules.FieldType(parameter.Type))
                        {
                            case "int":
                                int number = 0;
                                // int.MinValue counts as unset, so a stored value of exactly that
                                // number is dropped as well.
                                if (joint.GetAttribute(parameter.Name, ref number) && number != int.MinValue)
                                    placed.Values.Add(new ConnectionPreviewValue { Name = parameter.Name, Kind = "int", Number = number });
                                break;
                            case "double":
                                double value = 0.0;
                                // For example, -2147483648.0 and NaN are skipped, while 12.5 is
                                // kept.
                                if (joint.GetAttribute(parameter.Name, ref value) && Math.Abs(value - DefaultMarker) >= 1e-6 && !double.IsNaN(value))
                                    placed.Values.Add(new ConnectionPreviewValue { Name = parameter.Name, Kind = "double", Number = value });
                                break;
                            default:
                                string word = string.Empty;
                                // Whitespace-only strings are skipped, and kept strings are
                                // trimmed before they are stored.
                                if (joint.GetAttribute(parameter.Name, ref word) && !string.IsNullOrWhiteSpace(word))
                                    placed.Values.Add(new ConnectionPreviewValue { Name = parameter.Name, Kind = "string", Text = word.Trim() });
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        placed.Unread.Add(parameter.Name);            // an unreadable value is counted honestly, never faked as empty
                    }
                }
                return placed;
            });
        }

        /// <summary>
        /// A non-null identifier, even an empty one, always goes through
        /// ModelEditOperations.Resolve. Only a null identifier falls back to the Tekla selection.
        /// </summary>
        static BaseComponent Resolve(Model model, string identifier)
        {
            if (identifier != null)
            {
                string error;
                // If the lookup returns null, its error text becomes the ArgumentException
                // message.
                ModelObject found = ModelEditOperations.Resolve(model, identifier, out error) ?? throw new ArgumentException(error);
                // A resolved object that is not a BaseComponent, such as a beam, is rejected, and
                // its type is named in the message.
                return found as BaseComponent ?? throw new ArgumentException(identifier + " is a " + found.GetType().Name + ", not a joint: give the plug-in joint itself (the component, shown as a cone), e.g. from obdedor_list_components on a member.");
            }
            List<BaseComponent> selected = new List<BaseComponent>();
            // Non-joint objects are counted only to pick the clearer of the two "nothing found"
            // messages.
            int parts = 0;
            ModelObjectEnumerator all = new Tekla.Structures.Model.UI.ModelObjectSelector().GetSelectedObjects();
            while (all.MoveNext())
            {
                ModelObject current = all.Current;
                if (current is BaseComponent) selected.Add((BaseComponent)current);
                else if (current != null) parts++;
            }
            // Exactly one selected joint is required. For example, two selected cones raise "2
            // joints are selected in Tekla".
            switch (selected.Count)
            {
                case 1:
                    return selected[0];
                case 0:
                    throw new ArgumentException(parts > 0
                        ? "joint is not given and the Tekla selection holds no joint (only parts): select the plug-in joint itself (its cone), or give joint (its GUID or ID)."
                        : "joint is not given and nothing is selected in Tekla: select the plug-in joint (its cone), or give joint (its GUID or ID).");
                default:
                    throw new ArgumentException(selected.Count + " joints are selected in Tekla; select one, or give joint (its GUID or ID).");
            }
        }

        static void AddPart(PlacedPluginJoint joint, ModelObject member, string role)
        {
            // A missing member, such as a null primary object, adds nothing to any list.
            if (member == null) return;
            string part = Key(member);
            joint.Parts.Add(part);
            joint.Inputs.Add("part:" + part);
            joint.Members.Add(role + " " + Describe(member));
        }

        /// <summary>
        /// Other InputItem data types are ignored. Model objects add both a part and a pick made
        /// from the raw GUID, while Key may fall back to the ID.
        /// </summary>
        static void ReadInputs(PlacedPluginJoint joint, Component plugin)
        {
            ComponentInput inputs = plugin.GetComponentInput();
            // A component without input data leaves Inputs, Picks and Members empty.
            if (inputs == null) return;
            foreach (object entry in inputs)
            {
                InputItem item = entry as InputItem;
                if (item == null) continue;
                object data = item.GetData();
                switch (data)
                {
                    case ModelObject one:
                        AddPart(joint, one, "input");
                        joint.Picks.Add(new ConnectionPreviewPick { Guid = one.Identifier.GUID.ToString() });
                        break;
                    case Point point:
                        joint.Inputs.Add("point:" + PluginRunRecords.PointText(point.X, point.Y, point.Z));
                        joint.Picks.Add(new ConnectionPreviewPick { Point = new PluginPoint { X = point.X, Y = point.Y, Z = point.Z } });
                        // Each coordinate is shown with at most one decimal; for example, 1250.04
                        // is shown as 1250.
                        joint.Members.Add(string.Format("point ({0:0.#}, {1:0.#}, {2:0.#})", point.X, point.Y, point.Z));
                        break;
                    case ArrayList many:
                        // Model objects in the list are handled one by one, just like a single
                        // ModelObject entry.
                        foreach (ModelObject model in many.OfType<ModelObject>())
                        {
                            AddPart(joint, model, "input");
                            joint.Picks.Add(new ConnectionPreviewPick { Guid = model.Identifier.GUID.ToString() });
                        }
                        // All points in one list become a single "points:" input and a single
                        // pick, in list order.
                        List<Point> points = many.OfType<Point>().ToList();
                        if (points.Count > 0)
                        {
                            joint.Inputs.Add("points:" + string.Join(";", points.Select(p => PluginRunRecords.PointText(p.X, p.Y, p.Z))));
                            joint.Picks.Add(new ConnectionPreviewPick { Points = points.Select(p => new PluginPoint { X = p.X, Y = p.Y, Z = p.Z }).ToList() });
                            joint.Members.Add(points.Count.ToString(CultureInfo.InvariantCulture) + " points");
                        }
                        break;
                }
            }
        }

        static string Key(ModelObject member)
        {
            Guid guid = member.Identifier.GUID;
            // For example, an empty GUID with ID 42 gives "id42".
            return guid != Guid.Empty ? guid.ToString() : "id" + member.Identifier.ID.ToString(CultureInfo.InvariantCulture);
        }

        static string Describe(ModelObject member)
        {
            if (member is Part part)
                return string.Format("{0} {1} ({2})", part.Profile?.ProfileString, part.Name, part.Identifier.GUID).Trim();
            return string.Format("{0} ({1})", member.GetType().Name, member.Identifier.GUID);
        }
    }
}
