namespace TeklaMcpServer.Services
{
    /// <summary>Parsed physical dimensions of a section by family.</summary>
    public sealed record ProfileDimensions(
        double? Height,
        double? Width,
        double? Thickness,
        double? Lip,
        double? Diameter);
}
