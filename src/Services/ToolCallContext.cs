using System;
using System.Threading;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;

namespace TeklaMcpServer.Services
{
    // The MCP side of a tool call: which client dispatched it (progress notifications go back
    // over THIS session) and what activity entry to write progress/timing into. One runs per
    // call, flowing through async continuations via an AsyncLocal.
    public sealed class ToolCallContext
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own value, so concurrent tool calls never see each
        /// other's context, and a value set inside a child task does not leak back to the caller.
        /// </summary>
        private static readonly AsyncLocal<ToolCallContext> CurrentContext = new AsyncLocal<ToolCallContext>();

        /// <summary>
        /// Volatile because progress may be flagged from a continuation on another thread and read
        /// by the thread that finishes the call.
        /// </summary>
        private volatile bool _progressSent;

        private ToolCallContext(McpServer server, ProgressToken? progressToken, ActivityRecord call, string toolName)
        {
            Server = server;
            ProgressToken = progressToken;
            Call = call;
            ToolName = toolName;
        }

        public static ToolCallContext Current => CurrentContext.Value;

        public McpServer Server { get; }

        // Null when the client never asked for progress (no _meta.progressToken).
        public ProgressToken? ProgressToken { get; }

        public ActivityRecord Call { get; }

        public string ToolName { get; }

        // True once at least one progress notification has been sent during this tool call.
        public bool ProgressSent
        {
            get { return _progressSent; }
            internal set { _progressSent = value; }
        }

        /// <summary>
        /// Always dispose the returned handle, typically in a using block, or the context outlives
        /// the call. Nested Enter calls unwind in reverse order.
        /// </summary>
        public static IDisposable Enter(McpServer server, ProgressToken? progressToken, ActivityRecord call, string toolName)
        {
            // The outer context is captured so a nested call restores it rather than clearing to
            // null.
            var previous = CurrentContext.Value;
            CurrentContext.Value = new ToolCallContext(server, progressToken, call, toolName);
            return new Restore(previous);
        }

        private sealed class Restore : IDisposable
        {
            private ToolCallContext _previous;

            public Restore(ToolCallContext previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                // Restores the captured value, not null, so disposing an inner scope leaves the
                // outer call's context intact.
                CurrentContext.Value = _previous;
            }
        }
    }
}
