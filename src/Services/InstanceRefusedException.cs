using System.Linq;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A command was refused for the instance the relay is bound to. It derives from the validation exception so the agent
    /// receives the same error shape as a failed model edit.
    /// </summary>
    public sealed class InstanceRefusedException : ModelEditValidationException
    {
        /// <summary>
        /// Only the message is passed to the base; the shape of the error the agent sees comes from
        /// ModelEditValidationException.
        /// </summary>
        public InstanceRefusedException(string message) : base(message)
        {
        }
    }
}
