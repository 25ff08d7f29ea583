namespace TeklaMcpServer.Models
{
    /// <summary>A mark-affecting setting that changed, with its value before and after.</summary>
    public sealed record NumberingMarkChangeDto(int Id, string Kind, string Before, string After);
}
