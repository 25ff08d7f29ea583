using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using ModelObject = Tekla.Structures.Model.ModelObject;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The <c>Globals</c> type of every compiled script: Model, Drawings, Print, Result, Args,
    /// CancellationToken and Resolve/Selected for reads; the recorded Insert/Modify/Delete/SetUda
    /// calls for writes; __WriteBlocked for write calls that are refused.
    /// </summary>
    public sealed class ScriptGlobals
    {
        private readonly HostSession _session;
        private readonly object _model;
        private readonly bool _offline;
        private readonly bool _writesRecorded;
        private object _drawings;
        private object _result;

        internal ScriptGlobals(HostSession session, object model, bool offline)
        {
            _session = session;
            _model = model;
            _offline = offline;
            // Fixed for the whole run from the request: the recorded write calls below work only
            // when writes are both allowed and recorded.
            _writesRecorded = session.Request.AllowWrites && session.Request.RecordWrites;
            Args = new ScriptArgs(session.Request.ArgumentsJson);
        }

        /// <summary>Named arguments passed by the calling MCP tool.</summary>
        public ScriptArgs Args { get; }

        /// <summary>The open model (null in offline test mode).</summary>
        public Tekla.Structures.Model.Model Model { get { return (Tekla.Structures.Model.Model)_model; } }

        /// <summary>The drawing handler, created on first use (null in offline test mode).</summary>
        public DrawingHandler Drawings
        {
            // Created on first use and then cached; offline it stays null, so each access tries
            // again and returns null again.
            get { return (DrawingHandler)(_drawings ?? (_drawings = _offline ? null : ScriptHost.TeklaSide.NewDrawingHandler())); }
        }

        /// <summary>What the script handed back; when set it replaces the return value.</summary>
        public object Result { get { return _result; } set { _result = value; ResultSet = true; } }

        /// <summary>Whether the script assigned <c>Result</c>.</summary>
        internal bool ResultSet { get; private set; }

        /// <summary>The run's cancellation token.</summary>
        public CancellationToken CancellationToken { get { return _session.Token; } }

        /// <summary>Writes a line to the run's output. Use this, never Console.</summary>
        public void Print(object value)
        {
            // Output is culture-invariant and ends each entry with a "\n" newline; null is printed
            // as the text "null".
            _session.Output.Append((value == null ? "null" : Convert.ToString(value, CultureInfo.InvariantCulture)) + "\n");
        }

        /// <summary>Resolves a GUID (or a bare numeric model id) to the open model's object, or throws.</summary>
        public ModelObject Resolve(string guidOrId)
        {
            if (_offline || _model == null)
                throw new InvalidOperationException("Resolve is not available in offline test mode (no Tekla connection).");
            string error;
            // A null lookup throws with the resolver's own error text rather than handing null
            // back to the script.
            return (ModelObject)(ScriptHost.TeklaSide.Resolve(_model, guidOrId, out error) ?? throw new ArgumentException(error));
        }

        /// <summary>Reads the selected objects.</summary>
        public List<ModelObject> Selected()
        {
            if (_offline || _model == null)
                throw new InvalidOperationException("Selected is not available in offline test mode (no Tekla connection).");
            return (List<ModelObject>)ScriptHost.TeklaSide.Selected();
        }

        /// <summary>A refused write call; never returns.</summary>
        public void __WriteBlocked(string call, int line)
        {
            throw new InvalidOperationException(ScriptReadOnlyGuard.BlockedMessage(call, line));
        }

        /// <summary>A refused value-producing write call; never returns.</summary>
        public T __WriteBlocked<T>(string call, int line)
        {
            throw new InvalidOperationException(ScriptReadOnlyGuard.BlockedMessage(call, line));
        }

        /// <summary>Object-wrapped Insert request, through the write recorder when there is one.</summary>
        public bool __ObdedorInsert(object target)
        {
            // This check comes first, so a write is refused before anything reaches the model when
            // recording is off.
            RequireRecordedRun("Insert");
            ScriptWriteRecorder recorder = _session.Recorder;
            // With no recorder (an offline recorded run), the call goes straight through
            // ScriptWriteRecorder.Plain unrecorded.
            return recorder == null ? ScriptWriteRecorder.Plain.Call(target, "Insert", null, null) : recorder.Insert(target);
        }

        /// <summary>Object-wrapped Modify request, through the write recorder when there is one.</summary>
        public bool __ObdedorModify(object target)
        {
            RequireRecordedRun("Modify");
            ScriptWriteRecorder recorder = _session.Recorder;
            return recorder == null ? ScriptWriteRecorder.Plain.Call(target, "Modify", null, null) : recorder.Modify(target);
        }

        /// <summary>Object-wrapped Delete request, through the write recorder when there is one.</summary>
        public bool __ObdedorDelete(object target)
        {
            RequireRecordedRun("Delete");
            ScriptWriteRecorder recorder = _session.Recorder;
            return recorder == null ? ScriptWriteRecorder.Plain.Call(target, "Delete", null, null) : recorder.Delete(target);
        }

        /// <summary>Object-wrapped String SetUserProperty request.</summary>
        public bool __ObdedorSetUda(object target, string name, string value)
        {
            return SetUda(target, name, value);
        }

        /// <summary>Object-wrapped Integer SetUserProperty request.</summary>
        public bool __ObdedorSetUda(object target, string name, int value)
        {
            return SetUda(target, name, value);
        }

        /// <summary>Object-wrapped Double SetUserProperty request.</summary>
        public bool __ObdedorSetUda(object target, string name, double value)
        {
            return SetUda(target, name, value);
        }

        /// <summary>
        /// All three typed overloads come here, so they share the same check and the same recorder
        /// path.
        /// </summary>
        private bool SetUda(object target, string name, object value)
        {
            RequireRecordedRun("SetUserProperty");
            ScriptWriteRecorder recorder = _session.Recorder;
            return recorder == null ? ScriptWriteRecorder.Plain.Call(target, "SetUserProperty", name, value) : recorder.SetUda(target, name, value);
        }

        private void RequireRecordedRun(string call)
        {
            if (!_writesRecorded)
                throw new InvalidOperationException(ScriptReadOnlyGuard.RecorderBlockedMessage(call));
        }
    }
}
