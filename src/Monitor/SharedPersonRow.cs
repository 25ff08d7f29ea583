using System;
using System.Collections.Generic;
using System.Linq;
using TeklaMcpServer.Services.Sharing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>One row of the "Catalogs from other people" list.</summary>
    internal sealed record SharedPersonRow(
        SharedPersonFile Person, bool IsMe, IReadOnlyDictionary<string, int> Counts)
    {
        /// <summary>The name shown: the person's own if they set one, else their account.</summary>
        public string Name => string.IsNullOrWhiteSpace(Person.DisplayName)
            ? SharingIdentity.UserOf(Person.Account) : Person.DisplayName;

        /// <summary>Items across every kind.</summary>
        public int Total => Counts.Values.Sum();

        /// <summary>Where they shared from.</summary>
        public string Machines => string.Join(", ", Person.Machines);

        /// <summary>Last activity, as a displayable time.</summary>
        public string LastSeen => Person.LastSeenUtc is null
            ? string.Empty : SharedWrite.Time(DateTime.SpecifyKind(Person.LastSeenUtc.Value, DateTimeKind.Utc));

        /// <summary>Items of one kind.</summary>
        public int Count(string kind) => Counts.TryGetValue(kind, out var number) ? number : 0;
    }
}
