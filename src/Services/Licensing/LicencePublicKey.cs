using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>One signing key and what it may sign.</summary>
    public sealed record LicencePublicKey(string X, string Y, IReadOnlyList<string>? Kinds)
    {
        /// <summary>A key that may sign every kind of licence.</summary>
        public LicencePublicKey(string X, string Y) : this(X, Y, null)
        {
        }

        /// <summary>Whether this key may sign a licence of the given kind; a key that names no kinds may sign any.</summary>
        public bool MaySign(string kind) => Kinds is null || Kinds.Contains(kind, System.StringComparer.Ordinal);

        /// <summary>Whether the key belongs to a signing service or a test rather than being the production key.</summary>
        public bool Online { get; init; }
    }
}
