namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// A shared entry that waits for this user's approval: what it is, which revision, who wrote
    /// it and how the author's check came out, with the entry it was read from for the approval.
    /// </summary>
    internal sealed record SharedWaiting(SharedKind Kind, string Name, string Scope, int? Revision,
        string AuthorAccount, string AuthorName, string AuthorCheck, bool Trusted, bool CanTrust, object Entry)
    {
        /// <summary>Tells which entry it is across refreshes.</summary>
        public string Key => Kind + "|" + Scope + "|" + Name;

        /// <summary>One line for the status bar and the tooltip.</summary>
        public string Line => KindText + " " + Name + (Revision == null ? string.Empty : " revision " + Revision) + " (" + Scope + ") by "
            + (AuthorName ?? AuthorAccount ?? "an unknown author") + " waits for your approval.";

        public string KindText => Kind switch
        {
            SharedKind.Plugin => "Plug-in",
            SharedKind.SavedTool => "Saved tool",
            _ => "Catalog entry",
        };
    }
}
