// Stand-in for the CAD host's Open API (Tekla.Structures): written from the callers in src, not the
// host's own code. An object's identity in the model: a number, and a GUID given on insert.
using System;

namespace Tekla.Structures
{
    /// <summary>Identifies one object of the model by its number and its GUID.</summary>
    [Serializable]
    public class Identifier : IEquatable<Identifier>
    {
        public int ID { get; set; }
        public Guid GUID { get; set; }

        public Identifier() { }
        public Identifier(int id) { ID = id; }
        public Identifier(Guid guid) { GUID = guid; }
        public Identifier(string guid) { GUID = Guid.TryParse(guid, out Guid g) ? g : Guid.Empty; }

        /// <summary>True once the identifier names an object: a number or a GUID.</summary>
        public bool IsValid() => ID > 0 || GUID != Guid.Empty;

        public bool Equals(Identifier other) =>
            other is not null && (ID > 0 && other.ID > 0 ? ID == other.ID : GUID == other.GUID);
        public override bool Equals(object obj) => obj is Identifier other && Equals(other);
        public override int GetHashCode() => ID > 0 ? ID : GUID.GetHashCode();
        public override string ToString() => ID.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
