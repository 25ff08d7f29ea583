using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// One blocking reason with whether it actually blocked in this run. A reason can be blocking at
/// the run level while a part of selected series numbered anyway.
/// </summary>
/// <param name="Reason">One of the BlockingReasonNames tokens.</param>
/// <param name="Blocking">True when the reason actually blocked at least one item in this run.</param>
public sealed record NumberingBlockingReasonDto(string Reason, bool Blocking);

/// <summary>
/// One existing material series in the model - every element, not just the run scope.
/// </summary>
/// <param name="Series">The zero-padded series key (according to <c>appliedSettings.PartPrefix</c>).</param>
/// <param name="MaxNumber">The highest persisted assembly number in this series, or null when nothing persisted.</param>
/// <param name="NextNumber">The next number Autonumber would assign for this series, or null when <c>MaxNumber</c> is null.</param>
/// <param name="IntentIndex">0-based position among the run scope's material intents; null for out-of-scope series.</param>
public sealed record NumberingSeriesOutlookDto(
    string Series,
    int? MaxNumber,
    int? NextNumber,
    int? IntentIndex);

/// <summary>
/// Result of a Tekla.Numbering renumber run (Autonumber checker).
/// <para>
/// Owns the post-numbering model commit: a non-dry-run run commits elements whose number report is empty.
/// Before any command is applied the tool reads the model's own numbering settings (<see cref="Settings"/>,
/// how the cast-unit and assembly starting numbers are actually determined from model data) and,
/// unless the model is already up to date, collects one <see cref="NumberingMarkChangeDto"/> per
/// selected element (old mark read from the model vs the new mark read back after Autonumber).
/// Start-number decisions then use the model's own Autonumber report rows: the start kernel
/// plans a predicted start Autonumber on a throwaway clone (ModelAccess.PlanStartAutonumberRows) without
/// consuming the persisted CIS counter, and the start series plan item keeps the tri-state. A zero <c>nextAssemblyStart</c>
/// is reported as null. Elements already in a committed state are
/// skipped - re-committing those would restamp creationDate/creationTime, making every later
/// <c>compare</c> report them as changed although their content is untouched.
/// </para>
/// </summary>
/// <param name="Full">Whether the full-model mode (NumberingAssistant -full) was requested.</param>
/// <param name="SelectedSeriesOnly">Whether only syncing parts are considered.</param>
/// <param name="DryRun">True when no persistent renumber/commit was performed (only a report).</param>
/// <param name="Applied">True when the numbering commands were really applied.</param>
/// <param name="Committed">True when the numbered model data was committed (ModelObject.CommitChanges).</param>
/// <param name="WasUpToDate">True when the numbering report indicated an already up-to-date model (before the run).</param>
/// <param name="IsUpToDate">True when the numbering report indicated an up-to-date model (after the run).</param>
/// <param name="Message">Human readable summary message.</param>
/// <param name="Settings">Parsed model settings the run used (<see cref="NumberingSettingsDto"/>), or null when not resolved.</param>
/// <param name="RenumberedCount">Number of items that received a new number (= <see cref="Renumbered"/> count; for dry runs: planned renumber changes), or null.</param>
/// <param name="Renumbered">Old/new number per item that will be (or was just) renumbered; each item has its own old/new pair (no shared part/assembly offset), or null when the model is already up to date.</param>
/// <param name="LateSeries">Number intervals (gap + next plan) for late non-start series - renumbering candidates, or null.</param>
/// <param name="AskUser">
/// When non-null (i.e. <c>NeedsConfirmation</c> is true), a ready-made user-facing
/// question in German explaining that the model must be saved and re-opened first as it is still in
/// the initial state (nothing numbered yet) and Tekla would only persist a tiny fraction of
/// the numbers otherwise. Empty otherwise. Single source of truth
/// for the assistant.
/// </param>
/// <param name="MarksNote">Set when the run involved writing back the legacy flat benutzerdefinierte Eigenschaften numbers (e.g. the model's cast-unit auto-numbering start is reported as null because the workspace's writePrivateAttributes claims both the cast-unit and the first assembly start) so the user can update stale flat attributes such as "UDA_KAA" - the native assembly/marks numbers are unaffected. Null when not applicable.</param>
/// <param name="NeedsConfirmation">True when agents MUST discuss <see cref="AskUser"/> with the user before retrying (e.g. BlockingReasons / full-model start refusal with non-empty scope - only empty-model starts run without confirmation).</param>
/// <param name="Outlook">Model-wide material series outlook and blocking reasons, independent of the run scope. Null in dry-run verdict projections.</param>
/// <param name="NotNumberedCount">Elements Autonumber reported without number (with ReportText), or null in dry-run verdict projections.</param>
/// <param name="NotNumbered">The unnumbered elements with their verbatim report text and the three-way status - NotNumberedCount entries kept exact even when truncated, or null in dry-run verdict projections.</param>
public sealed record NumberingResultDto(
    bool Full,
    bool SelectedSeriesOnly,
    bool DryRun,
    bool Applied,
    bool Committed,
    bool? WasUpToDate,
    bool? IsUpToDate,
    string Message,
    NumberingSettingsDto? Settings = null,
    int? RenumberedCount = null,
    IReadOnlyList<NumberingMarkChangeDto>? Renumbered = null,
    IReadOnlyList<NumberingSeriesGapDto>? LateSeries = null,
    string? AskUser = null,
    string? MarksNote = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool NeedsConfirmation = false,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    NumberingOutlookDto? Outlook = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    int? NotNumberedCount = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<NumberingNotNumberedDto>? NotNumbered = null)
{
    /// <summary>
    /// True when the element scope has items but checker readback shows unchanged marks (both readbacks empty,
    /// initial state routinely reports both zeros, or all allowed marks equal original). Solo user-facing note:
    /// AssemblyStartDecisionBitMismatch without stats (live Autonumber reports nitem!=1 on all-new scope, no standard
    /// setting can substitute the derived item); empty scope uses
    /// the Message route instead.
    /// Dry-run "can these marks be assigned?".
    /// Machine-oriented, not part of the user's question checklist.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NoMarksAssigned { get; init; }

    /// <summary>
    /// <c>TeklaStructures.Version</c> of the installed Tekla edition.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TeklaEdition { get; init; }
}
