using Microsoft.Extensions.Logging;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Services.Sharing
{
    /// <summary>
    /// Logging for the sharing layer.  Nothing is logged until a logger is set with Use, and a
    /// failure while logging never reaches the caller.
    /// </summary>
    public static class SharingLog
    {
        private static ILogger _logger;

        /// <summary>
        /// Set once at startup; until then Info and Warn do nothing.
        /// </summary>
        public static void Use(ILogger logger) => _logger = logger;

        public static void Info(string message)
        {
            // Copied to a local so a concurrent Use cannot swap the logger between the null check
            // and the call.
            ILogger logger = _logger;
            if (logger != null) QuietLog.Try(() => logger.LogInformation("{Message}", message));
        }

        public static void Warn(string message)
        {
            ILogger logger = _logger;
            if (logger != null) QuietLog.Try(() => logger.LogWarning("{Message}", message));
        }
    }
}
