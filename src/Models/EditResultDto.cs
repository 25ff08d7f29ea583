namespace TeklaMcpServer.Models;

using System.Text.Json.Serialization;

// The summary of a whole batch — what a caller reads before any per-edit detail.
public sealed record EditSummaryDto(
    int Requested,
    int Succeeded,
    int Failed,
    bool DryRun,
    bool Committed,
    string Status,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] int NotRun = 0);

// The applied translation, in Tekla model units (mm).
public sealed record TranslationDto(double Dx, double Dy, double Dz);
