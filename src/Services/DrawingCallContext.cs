using Tekla.Structures.Drawing;
using Drawing = Tekla.Structures.Drawing.Drawing;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The drawing handler and model key carried for one tool invocation.
    ///
    /// <see cref="Refreshed"/> records whether a refresh has already been done.
    /// <see cref="TruncatedReason"/> names why a drawing-derived listing is incomplete.
    /// </summary>
    internal sealed class DrawingCallContext
    {
        /// <summary>
        /// One instance is made for each tool call.
        /// </summary>
        internal DrawingCallContext(DrawingHandler handler, string modelKey)
        {
            Handler = handler;
            ModelKey = modelKey;
        }

        public DrawingHandler Handler { get; }

        public string ModelKey { get; }

        /// <summary>
        /// Set by callers so the handler is refreshed only once per call.
        /// </summary>
        public bool Refreshed { get; set; }

        public string TruncatedReason { get; set; }
    }
}
