using System;

namespace TeklaMcpServer.Services
{

    /// <summary>
    /// Outcome of storing a connection drawing: the entry, whether it replaced an earlier one,
    /// where it was written, its size in bytes and when it was written.
    /// </summary>
    internal sealed record StoredConnection(ConnectionLibraryEntry Entry, bool Replaced, string Path, long Bytes, DateTime WrittenUtc);

    /// <summary>
    /// One store's whereabouts: its scope, its own path and layout, where its drawings are
    /// actually read from and in which layout, whether it is offline, and an optional note
    /// on what that location means.
    /// </summary>
    internal sealed record ConnectionStoreLocation(string Scope, bool PerEntry, string Path, string ReadPath, bool ReadPerEntry, bool Offline, string Note = null);
}
