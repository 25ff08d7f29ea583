using System.Collections.Generic;
using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One write applied to one object: a property path and the value requested for it.
    /// </summary>
    public sealed record PropertyWriteRequest(PropertyPath Path, RequestedValue Value);

    /// <summary>
    /// One object's writes: its index in the request, its GUID and the writes applied to it.
    /// </summary>
    public sealed record ObjectPropertyWriteRequest(
        int Index, string Guid, IReadOnlyList<PropertyWriteRequest> Paths);
}
