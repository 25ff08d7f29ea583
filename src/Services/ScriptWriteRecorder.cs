using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Records the writes an inline C# script makes to the model and, once the run is over,
    /// reads the parts it modified again so the record can say how each part actually ended up.
    /// </summary>
    internal sealed class ScriptWriteRecorder
    {
        private readonly object _model;

        /// <summary>
        /// How many distinct parts are read again at the end. The reading is what the record is
        /// for; a script that rewrote ten thousand parts still gets the first ones, which is
        /// better than holding the model while nothing asks for them.
        /// </summary>
        public const int MaxAfterReads = 20000;

        public ScriptWriteRecorder(object model)
        {
            _model = model;
            Log = new ScriptChangeLog();
        }

        /// <summary>What the writes log into. The run adds what it created, when the code throws and when it stops.</summary>
        public ScriptChangeLog Log { get; }

        public bool Insert(object target)
        {
            return TeklaSide.Insert(Log, _model, target);
        }

        public bool Modify(object target)
        {
            return TeklaSide.Modify(Log, _model, target);
        }

        public bool Delete(object target)
        {
            return TeklaSide.Delete(Log, _model, target);
        }

        public bool SetUda(object target, string name, object value)
        {
            return TeklaSide.SetUda(Log, _model, target, name, value);
        }

        /// <summary>
        /// Reads the objects the run modified, now it has finished, and returns the record with
        /// what each of them is after. A model that will not answer is reported rather than
        /// raised: the run has already done its work and throwing here would lose the result.
        /// </summary>
        public ScriptChangeRecord Finish()
        {
            Dictionary<int, ScriptObjectState> after = null;
            string afterProblem = null;
            try
            {
                after = TeklaSide.ReadAfter(_model, Log.ModifiedExisting());
            }
            catch (Exception ex)
            {
                afterProblem = "the modified parts could not be read after the run (" + ex.GetType().Name + ": " + ex.Message + ")";
            }

            var record = Log.Build(after);
            if (afterProblem != null)
            {
                // Put first so the failure to read the modified parts is the opening entry a
                // reader meets, ahead of anything the log itself recorded as not undoable.
                record.NotUndoable.Insert(0, afterProblem);
            }

            return record;
        }

        /// <summary>
        /// The record when the run could not finish — a thrown exception, cancellation, or the
        /// timeout — which is precisely when it has to be right. Null when even that could not be
        /// assembled: a failure being reported is never swallowed in order to report it better.
        /// </summary>
        public ScriptChangeRecord Partial()
        {
            try
            {
                var record = Log.Build(null);
                // Built with no after states, so the note says why every modified part lacks one;
                // it goes first for the same reason as in Finish.
                record.NotUndoable.Insert(0, "the script was stopped before the record was finished: the parts it modified were not read again");
                return record;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Performs a write by name on a <see cref="ModelObject"/>: Insert, Modify or Delete, and
        /// for anything else sets the user-defined attribute <paramref name="name"/> to
        /// <paramref name="value"/>, as an int, a double or a string.
        /// </summary>
        internal static class Plain
        {
            /// <summary>
            /// Kept out of line so that Tekla types are only touched when this method itself runs,
            /// not when a caller is compiled; the same holds for each method of TeklaSide.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static bool Call(object target, string what, string name = null, object value = null)
            {
                switch (what)
                {
                    case "Insert": return ((ModelObject)target).Insert();
                    case "Modify": return ((ModelObject)target).Modify();
                    case "Delete": return ((ModelObject)target).Delete();
                }
                
                // A boxed int or double is matched before the string fallback, so the attribute is
                // written with the model type the value has; anything else, null included, is
                // written as its invariant-culture text or as an empty string.
                if (value is int intValue)
                {
                    return ((ModelObject)target).SetUserProperty(name, intValue);
                }
                
                if (value is double doubleValue)
                {
                    return ((ModelObject)target).SetUserProperty(name, doubleValue);
                }
                
                return ((ModelObject)target).SetUserProperty(name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
            }
        }

        internal static class TeklaSide
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static bool Insert(ScriptChangeLog log, object model, object target)
            {
                var modelObject = (ModelObject)target;
                if (!modelObject.Insert())
                {
                    log.Failed();
                    return false;
                }

                log.Inserted(modelObject.Identifier.ID, GuidOf((Model)model, modelObject), modelObject.GetType().Name);
                return true;
            }

            /// <summary>
            /// What the object is before the Modify is taken here, and only for the object types
            /// whose state can be read back: reading an object that Tekla has already changed tells
            /// the record nothing about what changed it.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static bool Modify(ScriptChangeLog log, object model, object target)
            {
                var modelObject = (ModelObject)target;
                int id = modelObject.Identifier.ID;
                var before = (ScriptObjectState) null;
                string beforeProblem = null;
                // Only the first Modify of an existing object in a run needs its before state; an
                // id of zero or less is an object not yet in the model, and only recorded part
                // types can be read back.
                if (id > 0 && log.NeedsBefore(id) && ScriptObjectState.IsRecordedPart(modelObject.GetType().Name))
                {
                    try
                    {
                        // The object is selected afresh rather than read from the wrapper, because
                        // the wrapper holds the values the script has already set and not what the
                        // model still has.
                        before = StateOf(((Model)model).SelectModelObject(modelObject.Identifier));
                        if (before == null)
                        {
                            beforeProblem = "it could not be selected before the Modify";
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed read does not stop the Modify; the reason travels with the
                        // record instead.
                        beforeProblem = ex.Message;
                    }
                }

                if (!modelObject.Modify())
                {
                    log.Failed();
                    return false;
                }

                log.Modified(id, GuidOf((Model)model, modelObject), modelObject.GetType().Name, before, beforeProblem);
                return true;
            }

            /// <summary>
            /// Captures the object before the delete and, afterwards, what else went with it. An
            /// object this run created itself is not captured.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static bool Delete(ScriptChangeLog log, object model, object target)
            {
                var modelObject = (ModelObject)target;
                int id = modelObject.Identifier.ID;
                string guid = GuidOf((Model)model, modelObject);
                string type = modelObject.GetType().Name;

                var pending = (DeletedObjectCapture.Pending) null;
                // An object this run inserted has nothing before it to restore, and without a GUID
                // the capture has nothing to look it up by.
                if (id > 0 && !log.IsCreated(id) && guid.Length > 0)
                {
                    try
                    {
                        pending = DeletedObjectCapture.Before((Model)model, new[] { guid }, NullLogger.Instance);
                    }
                    catch (Exception)
                    {
                        // what else went with it cannot be reported; the delete itself still runs
                    }
                }

                if (!modelObject.Delete())
                {
                    log.Failed();
                    return false;
                }

                var moreDeleted = new List<PlanHistoryDeleted>();
                var moreProblems = new List<string>();
                if (pending != null)
                {
                    try
                    {
                        (var more, var problems) = DeletedObjectCapture.Gone((Model)model, pending, NullLogger.Instance);
                        moreDeleted.AddRange(more);
                        moreProblems.AddRange(problems);
                    }
                    catch (Exception ex)
                    {
                        moreProblems.Add(type + " " + guid + ": what went with it could not be checked (" + ex.Message + ")");
                    }
                }
                else if (!log.IsCreated(id))
                {
                    moreProblems.Add(type + " " + (guid.Length > 0 ? guid : id.ToString(CultureInfo.InvariantCulture)) + ": it could not be read before the delete");
                }

                log.Deleted(id, guid, type, moreDeleted, moreProblems);
                return true;
            }

            /// <summary>
            /// The value a UDA had is read with the type the value being set has, because
            /// <c>GetUserProperty</c> only fills the overload that matches — a user-defined
            /// attribute is an int, a double or a string in the model and nothing else.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static bool SetUda(ScriptChangeLog log, object model, object target, string name, object value)
            {
                var modelObject = (ModelObject)target;
                int id = modelObject.Identifier.ID;
                string before = null;
                bool hadBefore = false;
                // As with Modify, only the first set of a given attribute on an existing object
                // needs the value it had.
                if (id > 0 && log.NeedsUdaBefore(id, name))
                {
                    try
                    {
                        // Read with the type of the new value, so an attribute that was stored
                        // under another type reads as absent and before stays null while hadBefore
                        // is true.
                        before = ReadUda(modelObject, name, value);
                        // hadBefore separates a read that found nothing, where before is null,
                        // from a read that was never made or threw.
                        hadBefore = true;
                    }
                    catch (Exception)
                    {
                        // a failed read leaves the before unknown rather than failing the set
                    }
                }

                bool ok;
                switch (value)
                {
                    case int i:
                        ok = modelObject.SetUserProperty(name, i);
                        break;
                    case double d:
                        ok = modelObject.SetUserProperty(name, d);
                        break;
                    default:
                        ok = modelObject.SetUserProperty(name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);
                        break;
                }

                if (!ok)
                {
                    log.Failed();
                    return false;
                }

                log.UdaSet(id, GuidOf((Model)model, modelObject), modelObject.GetType().Name, name, before, hadBefore);
                return true;
            }

            private static string ReadUda(ModelObject obj, string name, object value)
            {
                switch (value)
                {
                    case int _:
                        int asInt = 0;
                        return obj.GetUserProperty(name, ref asInt) ? asInt.ToString(CultureInfo.InvariantCulture) : null;
                    case double _:
                        double asDouble = 0;
                        // Written with "R" so the text turns back into exactly the same double.
                        return obj.GetUserProperty(name, ref asDouble) ? asDouble.ToString("R", CultureInfo.InvariantCulture) : null;
                    default:
                        string asString = string.Empty;
                        return obj.GetUserProperty(name, ref asString) ? asString : null;
                }
            }

            /// <summary>
            /// Reads each modified object again, once. An object that cannot be read is entered
            /// with a null state.
            /// </summary>
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public static Dictionary<int, ScriptObjectState> ReadAfter(object model, IReadOnlyList<(int id, string guid, string type)> modified)
            {
                var states = new Dictionary<int, ScriptObjectState>();
                // Takes only the first MaxAfterReads entries; objects beyond that get no entry at
                // all, which differs from an entry with a null state.
                foreach (var (id, guid, _) in modified.Take(ScriptWriteRecorder.MaxAfterReads))
                {
                    try
                    {
                        // the object is looked up by its GUID, and by its identifier when it has none
                        string key = guid.Length > 0 ? guid : id.ToString(CultureInfo.InvariantCulture);
                        // Resolved from the model by key rather than from the script's wrapper, so
                        // the state is the one the model ended up holding.
                        states[id] = StateOf(ModelEditOperations.Resolve((Model)model, key, out _));
                    }
                    catch (Exception)
                    {
                        // A null here means the object was looked for and could not be read, which
                        // can also be an object that was deleted later in the same run.
                        states[id] = null;
                    }
                }

                return states;
            }

            /// <summary>
            /// One object — <c>null</c> only when there is no object; anything that is not a
            /// recorded part comes back with its type alone.
            /// </summary>
            internal static ScriptObjectState StateOf(ModelObject obj)
            {
                // Cast to object so that any == overload on the Tekla type is not used for the
                // null test.
                if ((object) obj == null)
                {
                    return null;
                }

                var state = new ScriptObjectState { Type = obj.GetType().Name };
                state.IsPart = ScriptObjectState.IsRecordedPart(state.Type);
                // A type name counted as a recorded part that is not a Part in fact is still
                // returned with its type alone.
                if (!state.IsPart || !(obj is Part part))
                {
                    return state;
                }

                var fields = new Dictionary<string, string>(StringComparer.Ordinal);
                // Only beams get the start and end offset fields on top of the common part fields.
                var names = obj is Beam ? PartFields.Concat(BeamOffsetFields) : PartFields;
                foreach (string field in names)
                {
                    // the same read Modify Part uses, with no UDAs
                    fields[field] = PartModifyOperations.ReadField(part, field, NoUdas);
                }

                state.Fields = fields;
                state.Points = obj switch
                {
                    Beam b => new List<double[]> { DeletedObjectCapture.Xyz(b.StartPoint), DeletedObjectCapture.Xyz(b.EndPoint) },
                    ContourPlate c => ContourPoints(c.Contour),
                    PolyBeam p => ContourPoints(p.Contour),
                    _ => null,
                };
                return state;
            }

            private static List<double[]> ContourPoints(Contour contour)
            {
                var points = contour?.ContourPoints;
                if (points == null)
                {
                    return null;
                }

                var list = new List<double[]>();
                foreach (var item in points)
                {
                    // Entries that are not points are left out, so the list can be shorter than
                    // the contour.
                    if (item is Tekla.Structures.Geometry3d.Point p)
                    {
                        list.Add(DeletedObjectCapture.Xyz(p));
                    }
                }

                return list;
            }

            /// <summary>
            /// The guid of an object, resolved against the model when the wrapper's copy answers
            /// with nothing or with a number rather than one.
            /// </summary>
            private static string GuidOf(Model model, ModelObject obj)
            {
                string guid = DeletedObjectCapture.GuidOf(obj);
                // A GUID that parses as an integer is taken as an identifier standing in for one,
                // and is resolved again from the model.
                if (guid.Length > 0 && !int.TryParse(guid, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                {
                    return guid;
                }

                try
                {
                    var fresh = model.SelectModelObject(obj.Identifier);
                    // When the object cannot be selected, the wrapper's answer is kept, even if it
                    // is empty or numeric.
                    return fresh != null ? DeletedObjectCapture.GuidOf(fresh) : guid;
                }
                catch (Exception)
                {
                    return guid;
                }
            }

            private static readonly IReadOnlyDictionary<string, string> NoUdas = new Dictionary<string, string>();

            private static readonly string[] PartFields =
            {
                "profile", "material", "class", "name", "finish", "partPrefix", "partStartNumber",
                "assemblyPrefix", "assemblyStartNumber", "position.plane", "position.planeOffset",
                "position.rotation", "position.rotationOffset", "position.depth", "position.depthOffset",
            };

            private static readonly string[] BeamOffsetFields =
            {
                "startOffset.dx", "startOffset.dy", "startOffset.dz", "endOffset.dx", "endOffset.dy", "endOffset.dz",
            };
        }
    }
}
