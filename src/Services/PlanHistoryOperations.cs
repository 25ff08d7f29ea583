using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Tekla.Structures.Geometry3d;
using TG = Tekla.Structures.Geometry3d;
using TeklaMcpServer.Models;
using TS = Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    /// <summary>Fingerprints of model objects: the last state the plan server has seen of each
    /// object, so the next plans of the same client can say what changed since.</summary>
    public static class PlanHistoryOperations
    {
        /// <summary>The client's identity for the history store: its title and its path. The
        /// title names the client folder; the path's hash keeps two clients apart that happen
        /// to be named the same.</summary>
        public static (string Title, string Path) Identify(TS.Model model)
        {
            var path = ModelOutputOperations.GetModelPath(model);
            var title = PlanHistory.DisplayName(model.GetInfo()?.ModelName);
            // With no model name, the client takes the last folder of the path; the trailing
            // separators are trimmed first so that the name is not empty.
            return (string.IsNullOrWhiteSpace(title) ? System.IO.Path.GetFileName(path.TrimEnd('\\', '/')) : title, path);
        }

        /// <summary>What the present model says about each of <paramref name="ids"/> (up to
        /// <paramref name="max"/>, reading for no longer than <paramref name="budget"/>): one
        /// entry per id, its value <c>null</c> when the object could not be resolved.
        /// Each <paramref name="udas"/> entry names the user properties and attributes to read
        /// for that id.</summary>
        public static Dictionary<string, Dictionary<string, string>> Fingerprints(TS.Model model,
            IReadOnlyList<string> ids, IReadOnlyDictionary<string, List<string>> udas, int max, TimeSpan budget)
        {
            return GlobalPlane.Run(model, () =>
            {
                // Ids are matched without regard to case, so two spellings of one id share a
                // single entry.
                var fingerprints = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                var watch = Stopwatch.StartNew();
                // Ids past max are never read on this pass; like ids cut off by the budget, they
                // stay out of the result, which is not the same as a null entry.
                foreach (var id in ids.Take(max))
                {
                    // The budget is checked before each read, so one slow object can still run
                    // past it; the limit holds only between objects.
                    if (watch.Elapsed > budget)
                    {
                        break; // The rest stays absent until a later pass reads it.
                    }

                    var obj = ModelEditOperations.Resolve(model, id, out _);
                    if (obj is null)
                    {
                        fingerprints[id] = null; // Gone, or never was.
                        continue;
                    }

                    // If Of throws, the id gets no entry at all, so a throwing object reads as
                    // unknown, not as gone.
                    try
                    {
                        fingerprints[id] = Of(obj, udas != null && udas.TryGetValue(id, out var names) ? names : null);
                    }
                    catch (Exception)
                    {
                        // The fingerprint is an aid, not a truth: a save must not die of a model property that throws.
                    }
                }

                return fingerprints;
            });
        }

        /// <summary>The attributes of one object: its type and GUID, the text properties and
        /// numbering of a part with its position and points, a bolt group's points, bolt and
        /// spacing, a weld's sizes and types, a cut's plane, a component's name and number, an
        /// assembly's numbering and main part, and the user properties named.</summary>
        private static Dictionary<string, string> Of(TS.ModelObject obj, IReadOnlyList<string> udaNames)
        {
            var fingerprint = new Dictionary<string, string>(StringComparer.Ordinal) { ["type"] = obj.GetType().Name };
            var guid = obj.Identifier.GUID;
            // An empty GUID is left out, so the key is absent rather than a row of zeros.
            if (guid != Guid.Empty)
            {
                fingerprint["guid"] = guid.ToString();
            }

            switch (obj)
            {
                case TS.Part part:
                    fingerprint["profile"] = part.Profile?.ProfileString ?? string.Empty;
                    fingerprint["material"] = part.Material?.MaterialString ?? string.Empty;
                    fingerprint["class"] = part.Class ?? string.Empty;
                    fingerprint["name"] = part.Name ?? string.Empty;
                    fingerprint["finish"] = part.Finish ?? string.Empty;
                    // Prefix and start number of part and assembly, joined by "|" so an empty
                    // prefix still keeps each field in place, for example "P|1|A|1".
                    fingerprint["numbering"] = $"{part.PartNumber?.Prefix}|{part.PartNumber?.StartNumber.ToString(CultureInfo.InvariantCulture)}|{part.AssemblyNumber?.Prefix}|{part.AssemblyNumber?.StartNumber.ToString(CultureInfo.InvariantCulture)}";
                    var position = part.Position;
                    if (position != null)
                    {
                        // Placement enums with their offsets in one line, so a change to any of
                        // them changes the fingerprint.
                        fingerprint["position"] = $"{position.Plane} {Num(position.PlaneOffset)} {position.Rotation} {Num(position.RotationOffset)} {position.Depth} {Num(position.DepthOffset)}";
                    }

                    switch (part)
                    {
                        case TS.Beam beam:
                            fingerprint["points"] = Points(beam.StartPoint, beam.EndPoint);
                            fingerprint["offsets"] = $"{Offset(beam.StartPointOffset)};{Offset(beam.EndPointOffset)}";
                            break;
                        case TS.ContourPlate plate:
                            fingerprint["points"] = Contour(plate.Contour?.ContourPoints);
                            break;
                        case TS.PolyBeam poly:
                            fingerprint["points"] = Contour(poly.Contour?.ContourPoints);
                            break;
                    }

                    break;
                case TS.BoltGroup bolt:
                    fingerprint["points"] = Points(bolt.FirstPosition, bolt.SecondPosition);
                    fingerprint["bolt"] = $"{Num(bolt.BoltSize)} {bolt.BoltStandard}";
                    // Only the count of distinct parts is kept, not which parts, so swapping one
                    // bolted part for another leaves this value the same.
                    fingerprint["boltParts"] = BoltedParts(bolt).ToString(CultureInfo.InvariantCulture);
                    fingerprint["boltMore"] = $"{bolt.BoltType} {Num(bolt.Tolerance)} {Num(bolt.CutLength)} {Num(bolt.ExtraLength)} {bolt.ThreadInMaterial} {bolt.Bolt} {bolt.Washer1} {bolt.Washer2} {bolt.Washer3} {bolt.Nut1} {bolt.Nut2} {bolt.HoleType} {Num(bolt.SlottedHoleX)} {Num(bolt.SlottedHoleY)} {bolt.RotateSlots}";
                    if (bolt is TS.BoltArray array)
                    {
                        fingerprint["spacing"] = $"{Join(BoltLayoutEditOperations.Distances(array.GetBoltDistXCount(), array.GetBoltDistX))};{Join(BoltLayoutEditOperations.Distances(array.GetBoltDistYCount(), array.GetBoltDistY))}";
                    }

                    break;
                case TS.BaseWeld weld:
                    fingerprint["weld"] = $"{Num(weld.SizeAbove)} {weld.TypeAbove} {Num(weld.SizeBelow)} {weld.TypeBelow}";
                    fingerprint["weldMore"] = $"{weld.ShopWeld} {weld.AroundWeld} {Num(weld.AngleAbove)} {Num(weld.AngleBelow)}" + (weld is TS.Weld plainWeld ? $" {plainWeld.Position}" : string.Empty);
                    fingerprint["weldText"] = weld.ReferenceText ?? string.Empty;
                    break;
                // Fitting and CutPlane are handled before BaseComponent and after Part, since the
                // first matching case wins; a case without a plane falls through to the later
                // cases.
                case TS.Fitting fitting when fitting.Plane != null:
                    fingerprint["plane"] = $"{Points(fitting.Plane.Origin)};{Vector(fitting.Plane.AxisX)};{Vector(fitting.Plane.AxisY)}";
                    break;
                case TS.CutPlane cut when cut.Plane != null:
                    fingerprint["plane"] = $"{Points(cut.Plane.Origin)};{Vector(cut.Plane.AxisX)};{Vector(cut.Plane.AxisY)}";
                    break;
                case TS.BaseComponent part:
                    fingerprint["name"] = part.Name ?? string.Empty;
                    fingerprint["number"] = part.Number.ToString(CultureInfo.InvariantCulture);
                    break;
                case TS.Assembly assembly:
                    fingerprint["numbering"] = $"{assembly.AssemblyNumber?.Prefix}|{assembly.AssemblyNumber?.StartNumber.ToString(CultureInfo.InvariantCulture)}";
                    // The main part is kept by GUID, so a different main part shows up even when
                    // the assembly number stays the same.
                    fingerprint["mainPart"] = assembly.GetMainPart() is TS.ModelObject main ? main.Identifier.GUID.ToString() : string.Empty;
                    break;
            }

            foreach (var name in udaNames ?? Array.Empty<string>())
            {
                // A name starting with attr. names a component attribute; any other name a user property.
                if (name.StartsWith("attr.", StringComparison.Ordinal))
                {
                    if (obj is TS.BaseComponent component)
                    {
                        var text = Attribute(component, name.Substring("attr.".Length));
                        // The key keeps the "attr." prefix, while user properties get "uda.", so
                        // the two kinds never collide in one fingerprint.
                        fingerprint[name] = text ?? "(not set)";   // null is an attribute nothing ever wrote
                    }
                }
                else
                {
                    var text = Uda(obj, name);
                    // "(not set)" sets an unassigned property apart from one set to an empty text.
                    fingerprint["uda." + name] = text ?? "(not set)";   // null is a property no one ever assigned a value to
                }
            }

            return fingerprint;
        }

        private static string Attribute(TS.BaseComponent component, string name)
        {
            // Component attributes are text, an integer or a number; try them in that order.
            var text = string.Empty;
            // The reads run in a fixed order, and the first one that succeeds gives the value, so
            // an attribute stored as text is never read as a number.
            if (component.GetAttribute(name, ref text))
            {
                return text;
            }

            var number = 0;
            if (component.GetAttribute(name, ref number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }

            var real = 0.0;

            return component.GetAttribute(name, ref real) ? Num(real) : null;
        }

        private static string Join(IEnumerable<double> values) => string.Join(" ", values.Select(Num));

        /// <summary>
        /// Counted by id in a set, so a part named both as main and as another part, or listed
        /// twice, counts once; null entries are skipped.
        /// </summary>
        private static int BoltedParts(TS.BoltGroup bolt)
        {
            var ids = new HashSet<int>();
            foreach (var obj in new TS.ModelObject[] { bolt.PartToBoltTo, bolt.PartToBeBolted }
                .Concat(bolt.OtherPartsToBolt?.OfType<TS.ModelObject>() ?? Array.Empty<TS.ModelObject>()))
            {
                if (obj != null)
                {
                    ids.Add(obj.Identifier.ID);
                }
            }

            return ids.Count;
        }

        /// <summary>Take one part out of a bolt group's list of other parts to bolt and write the
        /// change into the model. Returns whether the part is no longer bolted by the group,
        /// with a message that says why.</summary>
        public static (bool Done, string Why) RemoveBoltedPart(TS.Model model, string groupId, string partId)
        {
            // The bolt group must be readable first: an id that names nothing is a defect to name.
            if (ModelEditOperations.Resolve(model, groupId, out var groupError) is not TS.BoltGroup group)
            {
                return (false, $"the bolt group {groupId} could not be read: {groupError}");
            }

            // A part that no longer resolves cannot be bolted by anything, so a missing part
            // counts as done rather than as a failure.
            if (ModelEditOperations.Resolve(model, partId, out _) is not TS.Part part)
            {
                return (true, $"{partId} is gone already; nothing to take out of bolt group {groupId}.");
            }

            // Select fills the group's fields from the model; without it the part to bolt to, the
            // part to be bolted and the other parts could be empty.
            group.Select();
            var host = part.Identifier.ID;
            if (group.PartToBoltTo?.Identifier.ID == host || group.PartToBeBolted?.Identifier.ID == host)
            {
                // The group's own main parts are left alone.
                return (false, $"{partId} is the part to bolt to or the part to be bolted of bolt group {groupId}, not an added part: left as it is.");
            }

            // Compared by the model's numeric id, since the objects in the list need not be the
            // same instances as the resolved part.
            if (group.OtherPartsToBolt?.OfType<TS.ModelObject>().Any(o => o.Identifier.ID == host) != true)
            {
                return (true, $"{partId} is not bolted by bolt group {groupId} (any more); nothing to take out.");
            }

            // Tekla may refuse the change; report it rather than force it.
            if (!group.RemoveOtherPartToBolt(part) || !group.Modify())
            {
                return (false, $"Tekla did not take {partId} out of bolt group {groupId}.");
            }

            // Read the group again after Modify so the check below sees what the model now holds,
            // not the list as it was before the change.
            group.Select();
            return group.OtherPartsToBolt?.OfType<TS.ModelObject>().Any(o => o.Identifier.ID == host) == true
                ? (false, $"{partId} is still bolted by bolt group {groupId} after Tekla accepted the change.")
                : (true, $"Took {partId} out of bolt group {groupId}.");
        }

        /// <summary>One user property of an object, checked the way a designer enters it: text,
        /// then an integer, then a number.</summary>
        private static string Uda(TS.ModelObject obj, string name)
        {
            var text = string.Empty;
            if (obj.GetUserProperty(name, ref text))
            {
                return text;
            }

            var number = 0;
            if (obj.GetUserProperty(name, ref number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }

            var real = 0.0;
            return obj.GetUserProperty(name, ref real) ? Num(real) : null;
        }

        private static string Contour(ArrayList points)
        {
            if (points == null)
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var entry in points)
            {
                // Entries that are not points are skipped and add no separator, so they leave no
                // trace in the string.
                if (entry is not TG.Point point)
                {
                    continue;
                }

                if (builder.Length > 0)
                {
                    builder.Append(';');
                }

                builder.Append(Points(point));
                // A chamfer is added only when it is set, so an unchamfered corner keeps the plain
                // "x,y,z" form, and a chamfer added later changes the string.
                if (entry is TS.ContourPoint contour && contour.Chamfer is { } chamfer && chamfer.Type != TS.Chamfer.ChamferTypeEnum.CHAMFER_NONE)
                {
                    builder.Append(' ').Append((int)chamfer.Type).Append(' ').Append(Num(chamfer.X)).Append(' ').Append(Num(chamfer.Y));
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// A null point becomes an empty field, so the ";" separators stay and each point keeps its
        /// place.
        /// </summary>
        private static string Points(params TG.Point[] points) => string.Join(";", points.Select(p => p == null ? string.Empty : Num(p.X) + "," + Num(p.Y) + "," + Num(p.Z)));

        private static string Vector(TG.Vector v) => v == null ? string.Empty : Num(v.X) + "," + Num(v.Y) + "," + Num(v.Z);

        /// <summary>
        /// A missing offset is written as zero, so it compares equal to an offset of 0,0,0.
        /// </summary>
        private static string Offset(TS.Offset o) => o == null ? "0,0,0" : Num(o.Dx) + "," + Num(o.Dy) + "," + Num(o.Dz);

        /// <summary>
        /// At most three decimals in invariant culture: 12.34567 gives "12.346" and 5.0 gives "5",
        /// so noise below a thousandth and the machine's locale do not count as a change.
        /// </summary>
        private static string Num(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    }
}
