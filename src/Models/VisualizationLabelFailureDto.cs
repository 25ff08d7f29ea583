namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One entry in the failures array of an embed_error_labels result —
    /// pairs the affected guid with a reason for the failure.
    /// </summary>
    public sealed record VisualizationLabelFailureDto(
        string Guid,
        string Reason);
}
