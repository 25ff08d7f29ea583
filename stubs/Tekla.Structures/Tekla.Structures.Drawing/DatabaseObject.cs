// Stand-in for the CAD host's Open API (drawing assembly), written from the callers in src, not the
// host's own code: every drawing object lives in an in-memory store (DrawingStore) with an id given
// on insert, and user properties kept on the object.
using System;
using System.Collections;
using System.Collections.Generic;
using Tekla.Structures.Geometry3d;

namespace Tekla.Structures.Drawing
{
    /// <summary>The answer code of an object's last database call.</summary>
    public enum QueryReturnValue { Ok, NotInserted, NotFound, Refused }

    /// <summary>An object of the drawing database: an identifier, user properties, and the calls that store it.</summary>
    public abstract class DatabaseObject
    {
        internal Identifier Id = new Identifier();
        internal readonly Dictionary<string, object> UserProperties = new Dictionary<string, object>(StringComparer.Ordinal);

        public QueryReturnValue QueryReturnValue { get; internal set; } = QueryReturnValue.NotInserted;

        internal bool IsStored => Id.ID > 0 && !Deleted;
        internal bool Deleted;

        public Identifier GetIdentifier() => Id;

        public virtual bool Insert() => Answer(DoInsert(), QueryReturnValue.Refused);
        public virtual bool Modify() => Answer(IsStored && DoModify(), IsStored ? QueryReturnValue.Refused : QueryReturnValue.NotInserted);
        public virtual bool Delete() => Answer(IsStored && DoDelete(), IsStored ? QueryReturnValue.Refused : QueryReturnValue.NotFound);
        public virtual bool Select() => Answer(IsStored, QueryReturnValue.NotFound);

        internal virtual bool DoInsert() => false;
        internal virtual bool DoModify() { DrawingStore.Touch(this); return true; }
        internal virtual bool DoDelete() { Deleted = true; DrawingStore.Touch(this); return true; }

        internal bool Answer(bool ok, QueryReturnValue failure)
        {
            QueryReturnValue = ok ? QueryReturnValue.Ok : failure;
            return ok;
        }

        public bool SetUserProperty(string name, string value) => SetProperty(name, value);
        public bool SetUserProperty(string name, int value) => SetProperty(name, value);
        public bool SetUserProperty(string name, double value) => SetProperty(name, value);

        public bool GetUserProperty(string name, ref string value) => GetProperty(name, ref value);
        public bool GetUserProperty(string name, ref int value) => GetProperty(name, ref value);
        public bool GetUserProperty(string name, ref double value) => GetProperty(name, ref value);

        private bool SetProperty(string name, object value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            UserProperties[name] = value;
            DrawingStore.Touch(this);
            return true;
        }

        private bool GetProperty<T>(string name, ref T value)
        {
            if (name == null || !UserProperties.TryGetValue(name, out var stored)) return false;
            if (stored is T typed) { value = typed; return true; }
            try { value = (T)Convert.ChangeType(stored, typeof(T), System.Globalization.CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }
    }
}

namespace Tekla.Structures.DrawingInternal
{
    /// <summary>Reads a drawing database object's identifier.</summary>
    public static class DatabaseObjectExtensions
    {
        public static Identifier GetIdentifier(Tekla.Structures.Drawing.DatabaseObject obj) => obj.GetIdentifier();
    }
}
