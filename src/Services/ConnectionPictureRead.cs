namespace TeklaMcpServer.Services
{
    /// <summary>
    /// What is on disk about an entry's picture: the PNG's path, its sidecar (null when it cannot be
    /// read), and whether the picture matches the entry as it is now.
    /// </summary>
    public sealed record ConnectionPictureRead(string PngPath, ConnectionPictureInfo Info, bool Current);
}
