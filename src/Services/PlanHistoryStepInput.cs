using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// One step of a plan's history: the tool that ran, its status, whether it wrote or created,
    /// its arguments, its result and the ids it created.
    /// </summary>
    public sealed record PlanHistoryStepInput(
        string Id,
        string Tool,
        string Status,
        bool Writes,
        bool Creates,
        IReadOnlyDictionary<string, JsonElement> Args,
        JsonObject Result,
        IReadOnlyList<string> Created)
    {
        /// <summary>
        /// Set only with init, so it can be given when the step is built but not changed
        /// afterwards.
        /// </summary>
        public HistoryCapture.Collector Captured { get; init; }
    }
}
