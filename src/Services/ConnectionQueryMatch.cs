using System;
using System.Linq;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Services
{
    /// <summary>The filters of the connection list: the query text and the owner.</summary>
    internal static class ConnectionQueryMatch
    {
        /// <summary>No query matches every entry; else the text is found, ignoring case, in the name, description, profiles or source.</summary>
        public static bool Matches(ConnectionLibraryEntry entry, string? query) =>
            string.IsNullOrWhiteSpace(query)
            || new[] { entry.Name, entry.Description, entry.PrimaryProfile, entry.SecondaryProfile, entry.Source }
                .Any(t => t != null && t.IndexOf(query!.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>No owner matches every entry; else the entry's owner (its recorded owner, else its author) by account, user name, display name or "me".</summary>
        public static bool OwnedBy(ConnectionLibraryEntry entry, string? owner) =>
            string.IsNullOrWhiteSpace(owner)
            || SharingIdentity.Matches(SharedOwnership.EffectiveOwner(entry.Owner, entry.Author), entry.OwnerName, owner);

        /// <summary>A hand-made joint: its steps run through obdedor_run_plan.</summary>
        public static bool IsPlan(ConnectionLibraryEntry entry) => entry.Tool == "obdedor_run_plan";
    }
}
