namespace TeklaMcpServer.Monitor
{
    // What a project's 🗑 removes: everything, only the project's memory, or only its profile.
    internal enum ProjectDeleteKind
    {
        /// <summary>
        /// Everything is the zero value, so an unset ProjectDeleteKind means removing everything.
        /// </summary>
        Everything,
        MemoryOnly,
        ProfileOnly,
    }
}
