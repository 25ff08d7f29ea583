/*
 * Immutable result of a report creation: success flag, output path, file-state flags, message and
 * optional report content.
 */
namespace TeklaMcpServer.Models;

public sealed record CreateReportResultDto(
	bool Success,
	string OutputFile,
	bool FileExists,
	bool FileCreatedOrUpdated,
	string Message
)
{
	/// <summary>
	/// When Content is null, System.Text.Json omits the property from the output.
	/// </summary>
	[System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
	public ReportContentDto? Content { get; init; }

}
