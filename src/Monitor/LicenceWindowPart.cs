namespace TeklaMcpServer.Monitor
{
    internal enum LicenceWindowPart
    {
        /// <summary>
        /// AccountKey is the zero value, so it is the default part.
        /// </summary>
        AccountKey,
        Seats,
        LicenceKey,
    }
}
