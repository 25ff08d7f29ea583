namespace TeklaMcpServer.Models;

/// <summary>One defect from <c>check_model</c> that numbering could not fix. Only emitted when something in the model cannot be renumbered and must be repaired in the modeler.</summary>
/// <param name="Id">Tekla model id of the part/assembly carrying the defect.</param>
/// <param name="Guid">Tekla GUID of the offending object.</param>
/// <param name="Kind">"Part" or "Assembly".</param>
/// <param name="State">"UnnumberedInModel" or "ExcludedFromNumbering".</param>
/// <param name="Mark">Mark the check wants the object to have.</param>
/// <param name="Name">Tekla object name.</param>
/// <param name="Profile">Profile name (parts only).</param>
public sealed record NumberingNotNumberedDto(
    int Id,
    string Guid,
    string Kind,
    string State,
    string Mark,
    string? Name = null,
    string? Profile = null);
