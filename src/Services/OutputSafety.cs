/*
 * Records describing an output file's state and how it has changed.
 */
using System;

namespace TeklaMcpServer.Services
{
    internal sealed record OutputFileSnapshot(string Path, bool Existed, DateTime LastWriteUtc, long Length);

    internal sealed record OutputFileChange(bool Exists, bool Changed, bool Created);
}
