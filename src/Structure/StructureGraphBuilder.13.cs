namespace TeklaMcpServer.Structure;

public static partial class StructureGraphBuilder
{
}
