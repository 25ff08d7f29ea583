using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The outcome of a restore: what came back beyond what was requested, which
    /// requested items could not be restored, and any notes.
    /// </summary>
    public sealed record RestoreReport(
        IReadOnlyList<string> ExtraRestored,
        IReadOnlyList<string> RequestedProblems,
        IReadOnlyList<string> Notes);
}
