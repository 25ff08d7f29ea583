using System.IO;

namespace TeklaMcpServer.Monitor
{
    /// <summary>One memory store root: a project's or the user's.</summary>
    internal sealed record MemoryScopeItem(string Label, string Path, bool IsUser, string ModelName)
    {
        /// <summary>Displays the label.</summary>
        public override string ToString() => Label;
    }
}
