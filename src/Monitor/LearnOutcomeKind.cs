namespace TeklaMcpServer.Monitor
{
    internal enum LearnOutcomeKind
    {
        /// <summary>
        /// Values are implicit from zero, so reordering members changes their numbers.
        /// </summary>
        Done,
        Refused,
        Failed,
        Cancelled,
        TimedOut,
    }
}
