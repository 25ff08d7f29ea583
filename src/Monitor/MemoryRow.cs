using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// One remembered entry in one memory scope.
    ///
    /// Problems lists the rules the entry breaks. A row with problems is
    /// flagged as hidden.
    /// </summary>
    internal sealed record MemoryRow(
        MemoryEntry Entry,
        MemoryScopeItem Scope,
        System.Collections.Generic.IReadOnlyList<string> Problems)
    {
        /// <summary>
        /// True when the entry breaks at least one rule.
        /// </summary>
        public bool Hidden => Problems.Count > 0;

        /// <summary>
        /// Only the exact lowercase status "archived" counts; any other spelling is not archived.
        /// </summary>
        public bool Archived => Entry.Status == "archived";
        public bool Expired => Entry.IsExpired;

        /// <summary>
        /// Archived or expired: the entry is no longer in use.
        /// </summary>
        public bool OutOfUse => Archived || Expired;

        /// <summary>
        /// Lists every state that applies, joined with ", ", so a pinned archived row reads
        /// "pinned, archived"; a row with no state reads "active".
        /// </summary>
        public string State
        {
            get
            {
                var states = new System.Collections.Generic.List<string>();
                if (Entry.Pinned)
                    states.Add("pinned");
                if (Archived)
                    states.Add("archived");
                if (Expired)
                    states.Add("expired");
                // Hidden comes from Problems, not from the entry, so the same entry can be hidden
                // in one scope and not another.
                if (Hidden)
                    states.Add("hidden: breaks a rule");
                return states.Count > 0
                    ? string.Join(", ", states)
                    : "active";
            }
        }

        /// <summary>
        /// Separates the copies two scopes may both hold of one entry.
        /// </summary>
        public string Key => Scope.Path + "|" + Entry.Id;
    }
}
