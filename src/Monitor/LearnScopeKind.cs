namespace TeklaMcpServer.Monitor
{
    internal enum LearnScopeKind
    {
        /// <summary>
        /// Whole is the zero value, so a default scope covers the whole model.
        /// </summary>
        Whole,
        Selection,
        Phases,
        Filter,
        Grid,
    }
}
