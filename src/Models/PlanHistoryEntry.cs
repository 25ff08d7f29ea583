/*
 * Holds the serializable record of one executed plan and of each object it deleted, read and
 * written with System.Text.Json. Nullable members are marked to be left out of the JSON while
 * null, so an entry carries only the sections that apply to its run. Unmarked collections start
 * empty and are written even when empty. PlanHistoryDeleted can nest another PlanHistoryDeleted
 * through Operative.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// One executed plan in the plan history: what ran, when, and what it created, changed or deleted.
/// </summary>
public sealed class PlanHistoryEntry
{
    /// <summary>
    /// New entries start at 2, and JSON read without a Format member keeps that 2, since
    /// System.Text.Json leaves properties absent from the input at their initializer values.
    /// </summary>
    public int Format { get; set; } = 2;
    public string Kind { get; set; } = "plan";
    public string RunId { get; set; } = string.Empty;
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Stopped { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? RolledBack { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PlanHistoryDeleted>? Deleted { get; set; }
    /// <summary>
    /// Being nullable, this count is omitted while null but written when set to 0, so an absent
    /// member and an explicit 0 stay distinct after a round trip.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? CreatedThenDeleted { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? Unchecked { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? FingerprintError { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PlanHistoryUndone? Undone { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Undoes { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PlanHistoryAction>? Actions { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, string>? Recreated { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Tool { get; set; }
    /// <summary>
    /// These four lists are never null on a new entry and have no ignore condition, so they appear
    /// as [] in the JSON when nothing was recorded.
    /// </summary>
    public List<PlanHistoryStep> Steps { get; set; } = new();
    public List<string> Created { get; set; } = new();
    public List<PlanHistoryChange> Modified { get; set; } = new();
    public List<PlanHistoryNote> NotUndoable { get; set; } = new();
    /// <summary>
    /// The comparer given here makes outer-key lookups ignore case, so "Abc" and "ABC" reach the
    /// same entry; the inner dictionaries use whatever comparer they were built with.
    /// </summary>
    public Dictionary<string, Dictionary<string, string>> Fingerprints { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string ModelName { get; set; } = string.Empty;
    public string ModelPath { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable and always written; left unset it serializes as DateTime.MinValue.
    /// </summary>
    public DateTime Time { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Client { get; set; }
    /// <summary>
    /// Always written, as false for an uncommitted run, while CommitMessage and CommitError appear
    /// only when set.
    /// </summary>
    public bool Committed { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CommitMessage { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? CommitError { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string? Summary { get; set; }
}

/// <summary>
/// An object deleted during a plan step, with the data recorded about it.
/// </summary>
public sealed class PlanHistoryDeleted
{
    public string Step { get; set; } = string.Empty;
    /// <summary>
    /// Id is left out when null, whereas Guid and Type are always written and fall back to empty
    /// strings.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public int? Id { get; set; }
    public string Guid { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// JsonElement values keep each property's raw JSON, whatever its kind, without mapping it to a
    /// fixed type.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, JsonElement>? Properties { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double[]>? Points { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double[]>? Chamfers { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double[]>? Frame { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double[]>? Positions { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double>? SpacingX { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<double>? SpacingY { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Dictionary<string, List<string>>? Refs { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PlanHistoryComponentInput>? Inputs { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double[]? ReferencePoint { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<ComponentAttributeDto>? Attributes { get; set; }
    /// <summary>
    /// Same type as the enclosing class, so entries can chain one inside another; a null here ends
    /// the chain and is not written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PlanHistoryDeleted? Operative { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<ComponentAttributeDto>? Udas { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PlanHistoryLeg>? Legs { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<PlanHistoryCurve>? Curves { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public double[]? Extent { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public PlanHistoryAssemblyLink? Assembly { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public List<string>? Notes { get; set; }
}
