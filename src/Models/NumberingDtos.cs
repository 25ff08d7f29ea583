using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// Parsed model settings the numbering run actually used (tool.input.md section 9.3). The two source fields report their own literal tokens (e.g. startingNumberSource, prefixSource), so
/// the agent sees where each value came from and whether the advanced option still on its default
/// or the workspace legacy write-back could differ.
/// </summary>
/// <param name="SuperAssemblyAutoNumbering">Whether assigning parts to an assembly auto-assigns an assembly number (advanced option XS_SUPER_ASSEMBLY_AUTO_NUMBERING).</param>
/// <param name="SuperAssemblyIncludesEndPost">
/// Whether assemblies keep end posts and also get their own assembly number (advanced option XS_SUPER_ASSEMBLY_INCLUDES_END_POST). When true, the main-part item gets an ASSEMBLY number AND the parent assembly gets an ASSEMBLY_POS number from the same XS_ASSEMBLY_START_NUMBER counter - so a part may show ASSEMBLY_POS "2" while another assembly also shows a main part at assembly prefix "2".
/// </param>
/// <param name="StartingNumbersDerived">
/// Whether the starting numbers were derived from model data rather than read from an explicit setting (tool.input.md section 9.3.1). Always true here: the value comes from the
/// numbering result's start series plan. The prefixes remain the explicit fields below.
/// </param>
/// <param name="AssemblyStartNumber">Derived assembly starting number (the nAssembly value the model would use) from the start series plan item; null when no item.</param>
/// <param name="CastUnitStartNumber">
/// Derived numbering counter (the cast-unit starting number, nItem item) from the start series plan item; null when no item. The literal cast-unit start advanced option (XS_CAST_UNIT_START_NUMBER) is unused and ignored.
/// </param>
/// <param name="PartPrefix">Parsed XS_PART_PREFIX value, or empty when not present in the settings.</param>
/// <param name="AssemblyPrefix">Parsed XS_ASSEMBLY_PREFIX value, or empty.</param>
/// <param name="ParsedPartStyle">
/// How the model's part-number format parsed when no explicit part prefix is set: "split" (XS_ASSEMBLY_POSITION_FORMAT present and a separator found, e.g. "1-"), "format"
/// (format present with no separator) or "unknown" (no format either), letting the agent explain the
/// "?"/"-"/"prefix"/"-1" shapes in part marks (tool.input.md section 9.3.1 part numbers).
/// </param>
/// <param name="StartingNumberSource">
/// Provenance of the starting-number values (tool.input.md section 9.3 and 9.3.1): always "derived" here - the starting numbers are derived unconditionally from the start
/// series plan item. (Definitions in .sdd/5-spec/5.4-design.md section 7.1.3 and AGENTS.md.)
/// </param>
/// <param name="PrefixSource">
/// Provenance of the Part/Assembly prefix (tool.input.md section 9.3.1): "explicit" (the XS_PART_PREFIX/XS_ASSEMBLY_PREFIX setting value was non-empty -
/// explicitPart/explicitAssembly true) or "noPrefix" (no prefix - empty string).
/// </param>
/// <param name="AdvancedNumbering"><c>XS_ADVANCED_NUMBERING</c> - structure-level numbering block; see <c>NumberingSettingsParser.AdvancedNumbering</c>.</param>
/// <param name="SingleElementAssembly"><c>XS_SEPARATE_ASSEMBLY_FOR_SINGLE_ELEMENTS</c> - whether single-element part groups get their own assembly.</param>
/// <param name="SubAssemblyModeling"><c>XS_SUB_ASSEMBLIES_ARE_MODELLED</c> - how sub-assemblies are materialised; see <c>NumberingSettingsParser.SubAssemblyModeling</c>.</param>
public sealed record NumberingSettingsDto(
    bool SuperAssemblyAutoNumbering,
    bool SuperAssemblyIncludesEndPost,
    bool StartingNumbersDerived,
    int? AssemblyStartNumber,
    int? CastUnitStartNumber,
    string PartPrefix,
    string AssemblyPrefix,
    string ParsedPartStyle,
    string StartingNumberSource,
    string PrefixSource,
    string AdvancedNumbering,
    string SingleElementAssembly,
    string SubAssemblyModeling);

/// <summary>
/// One planned old/new number change for an element that will be (or was just) renumbered
/// (tool.input.md section 9.3). <c>old*</c> are the persisted values at call time; <c>new*</c> come from the start series plan item, or from the committed readback for committed
/// items. Each item has its own old/new pair (no shared part/assembly offset).
/// </summary>
/// <param name="Id">Element identifier.</param>
/// <param name="Type">Element type (Part or ContourPlate).</param>
/// <param name="OldPartMark">Persisted part mark string at call time, or null when the mark is unreadable.</param>
/// <param name="NewPartMark">Part mark string from the series plan, or null when the element has no mark plan item.</param>
/// <param name="OldAssemblyMark">Persisted assembly mark string at call time, or null when unreadable.</param>
/// <param name="NewAssemblyMark">Assembly mark string from the series plan, or null when the element has no assembly item.</param>
/// <param name="BlockedReason">
/// Why this element stays unnumbered despite being selected / in scope: assemblyState (an assembly plan item was allowed but skipped - often derived padding), assemblyPosState (a model-sync
/// gap plan item was allowed but skipped), scopeSelection | scopeWholeModel | scopeUnsaved,
/// alreadyNumbered (numbers already persisted), nonSynchronizationAssembly (a subassembly member
/// outside chunk scope - Tekla synchronizes the main assembly only), atStartState (loaded model has no numbers;
/// save+reload then re-run), plan (numbering run refused before reporting this element - e.g. cast unit
/// commands unavailable before Tekla's SetCIS_AutoNumbering on not-initialized added parts),
/// or null when not blocked. Part/assembly blocks combine with "+" (drawingUpdate omitted;
/// .sdd/5-spec/5.4-design.md section 7.1.4). Advisory for callers: Tekla
/// computes AutoNumber internally regardless (.sdd/5-spec/5.4-design.md section 7.1.1).
/// </param>
public sealed record NumberingMarkChangeDto(
    int Id,
    string? Type,
    string? OldPartMark,
    string? NewPartMark,
    string? OldAssemblyMark,
    string? NewAssemblyMark,
    string? BlockedReason);

/// <summary>
/// One blocking reason with whether it actually blocked in this run. A reason can be blocking at
/// the run level while a part of selected series numbered anyway (tool.input.md section
/// 9.3 Number series 8.6 completion).
/// </summary>
/// <param name="Reason">One of the BlockingReasonNames tokens.</param>
/// <param name="Blocking">True when the reason actually blocked at least one item in this run.</param>
public sealed record NumberingBlockingReasonDto(string Reason, bool Blocking);

/// <summary>
/// One existing material series in the model - every element, not just the run scope
/// (tool.input.md section 9.3 seriesOutlook, .sdd/5-spec/5.4-design.md section 7.1.2).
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
/// Model-wide numbering outlook independent of the run scope (tool.input.md section 9.3
/// outlook, .sdd/5-spec/5.4-design.md section 7.1.2).
/// </summary>
/// <param name="Settings">The three parsed numbering advanced options (AdvancedNumbering, SingleElementAssembly, SubAssemblyModeling).</param>
/// <param name="ElementCount">Number of elements considered model-wide.</param>
/// <param name="ModelEmpty">True when the model has no elements yet.</param>
/// <param name="Series">Material series outlook entries.</param>
/// <param name="BlockingReasons">Reasons numbering cannot run right now (NumberingBlockingReasons tokens, in priority order), with whether each actually blocked this run.</param>
public sealed record NumberingOutlookDto(
    NumberingSettingsDto Settings,
    int ElementCount,
    bool ModelEmpty,
    IReadOnlyList<NumberingSeriesOutlookDto> Series,
    IReadOnlyList<NumberingBlockingReasonDto> BlockingReasons);

/// <summary>
/// A non-numbered element with its verbatim Tekla report text (tool.input.md section 9.3
/// Number series, .sdd/5-spec/5.4-design.md section 7.1.6).
/// </summary>
/// <param name="Id">Element identifier.</param>
/// <param name="Type">Element type (Part or ContourPlate).</param>
/// <param name="Profile">Profile name read from the model (may be null).</param>
/// <param name="Material">Material name read from the model (may be null).</param>
/// <param name="Status">The three-way outcome: newlyNumbered | autoIgnored | notNumbered (a Tekla auto-ignore is not an error).</param>
/// <param name="ReportText">Tekla's own diagnostic text (the report tuples joined verbatim), or null for a clean newly-numbered element.</param>
public sealed record NumberingNotNumberedDto(
    int Id,
    string? Type,
    string? Profile,
    string? Material,
    string Status,
    string? ReportText);

/// <summary>
/// A gap in a late (non-start) series: numbers between the element scope result and the next
/// assembly plan (.sdd/5-spec/5.4-design.md section 7.1.5). Software-produced renumbering
/// candidates - Tekla exposes no real gap API.
/// </summary>
/// <param name="Series">The assignment series for which the gap was detected.</param>
/// <param name="ScopeNumber">The assembly number of the last element in scope.</param>
/// <param name="NextPlanNumber">The assembly number Tekla would assign next.</param>
/// <param name="GapCount">Number of unassigned numbers between scope and the next plan.</param>
/// <param name="GapNumbers">The concrete numbers that fall into the gap, for predictable renumbering intervals.</param>
/// <param name="SeriesScoped">Indicates whether the highest number of this series has been determined relative to the current run range (currently always false, because the highest number per series is not determined in memory).</param>
public sealed record NumberingSeriesGapDto(
    string Series,
    int ScopeNumber,
    int NextPlanNumber,
    int GapCount,
    int[] GapNumbers,
    bool SeriesScoped);

/// <summary>
/// Result of a Tekla.Numbering renumber run (Autonumber checker).
/// <para>
/// Owns the post-numbering model commit (.sdd/5-spec/5.4-design.md section 7.1.3): a non-dry-run run commits elements whose number report is empty.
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
/// the numbers otherwise (tool.input.md section 9.3). Empty otherwise. Single source of truth
/// for the assistant (tool.input.md section 9.3).
/// </param>
/// <param name="MarksNote">Set when the run involved writing back the legacy flat benutzerdefinierte Eigenschaften numbers (e.g. the model's cast-unit auto-numbering start is reported as null because the workspace's writePrivateAttributes claims both the cast-unit and the first assembly start) so the user can update stale flat attributes such as "UDA_KAA" - the native assembly/marks numbers are unaffected (tool.input.md section 9.3). Null when not applicable.</param>
/// <param name="NeedsConfirmation">True when agents MUST discuss <see cref="AskUser"/> with the user before retrying (e.g. BlockingReasons / full-model start refusal with non-empty scope - only empty-model starts run without confirmation).</param>
/// <param name="Outlook">Model-wide material series outlook and blocking reasons, independent of the run scope (tool.input.md section 9.3). Null in dry-run verdict projections (tool.input.md section 9.9).</param>
/// <param name="NotNumberedCount">Elements Autonumber reported without number (with ReportText), or null in dry-run verdict projections.</param>
/// <param name="NotNumbered">The unnumbered elements with their verbatim report text and the three-way status - NotNumberedCount entries kept exact even when truncated (tool.input.md section 9.3 Number series), or null in dry-run verdict projections.</param>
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
    /// setting can substitute the derived item; .sdd/5-spec/5.4-design.md section 7.1.3); empty scope uses
    /// the Message route instead.
    /// Dry-run "can these marks be assigned?" (.sdd/5-spec/5.4-design.md section 7.1.6).
    /// Machine-oriented, not part of the user's question checklist (tool.input.md section 9.1.6.1).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool NoMarksAssigned { get; init; }

    /// <summary>
    /// <c>TeklaStructures.Version</c> of the installed Tekla edition. <c>tool.input.md</c> section 9.3 (<c>startingNumbers.teklaEdition</c>).
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TeklaEdition { get; init; }
}
