namespace TeklaMcpServer.Monitor
{
    internal enum StatusTone
    {
        /// <summary>
        /// Neutral is the zero value, so a default StatusTone is Neutral.
        /// </summary>
        Neutral,
        Success,
        Warning,
        Error,
        Busy,
    }
}
