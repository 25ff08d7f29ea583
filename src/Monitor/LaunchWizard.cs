namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The Tekla Structures processes a launch wizard has taken for its own run, which the bind
    /// dialog leaves out. This program holds no launch wizard, so no process is ever taken.
    /// </summary>
    internal static class LaunchWizard
    {
        public static bool IsUsed(int? pid) => false;
    }
}
