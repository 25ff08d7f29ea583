using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A primitive that refuses an unsafe or malformed operation. The plugin's outer dispatch maps it
    /// to a tool RESULT with <c>IsError=true</c>, while unrelated programming defects remain handler
    /// faults, logged once with a reference number (review 2026-08-23).
    /// </summary>
    public class ModelEditValidationException : ArgumentException
    {
        /// <summary>
        /// Only a message is passed, so ParamName stays null. Callers tell this apart from a plain
        /// ArgumentException by its type alone.
        /// </summary>
        public ModelEditValidationException(string message)
            : base(message)
        {
        }
    }
}
