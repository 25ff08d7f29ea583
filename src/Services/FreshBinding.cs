namespace TeklaMcpServer.Services
{
    // The resolver's actual answer in this server process.
    public sealed record FreshBinding(
        string BinPath,         // directory that supplied the Tekla.Structures.dll actually loaded
        string BinSource,       // which resolver rung supplied it
        string BinVersion,      // file version of that directory's Tekla.Structures.dll
        string ChannelVersion); // resolved channel's own version
}
