using System;
using System.Collections.Generic;
using Tekla.Structures;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Model-side information for drawing grid symbols: a symbol carries only the numeric model identifier of the object
/// it annotates, never a part mark or an assembly position, so the dossier names the part through the model. Every id
/// yields either its information or the reason it has none, so a reader can tell a missing part from a failure.
/// </summary>
internal static class DrawingModelLookup
{
    /// <summary>
    /// Ids resolved per drawing before the rest are counted as unresolved: a badly damaged drawing cannot turn the model
    /// selection into an unbounded read.
    /// </summary>
    public const int MaxIds = 1000;

    /// <summary>
    /// Reads every id (bounded by <see cref="MaxIds"/> and <see cref="TimeBudget"/>) from the open model in one batch.
    /// Per id the result is either the object's information or the reason it has none; ids beyond the bounds are absent
    /// from the returned dictionary (a caller counts them unresolved).
    /// </summary>
    public static IReadOnlyDictionary<int, DrawingModelObjectDto> Read(Model model, IReadOnlyCollection<int> ids, out bool truncated)
    {
        var resolved = new Dictionary<int, DrawingModelObjectDto>();
        var budget = new ItemTimeBudget(MaxIds, TimeBudget);
        truncated = false;
        foreach (int id in ids)
        {
            // Once the id count or the wall-clock budget runs out, the remaining ids are left out
            // entirely rather than marked, and the caller counts them unresolved.
            if (!budget.TryTakeItem())
            {
                truncated = true;
                break;
            }
            // A repeated id overwrites its earlier entry but still takes an item from the budget.
            resolved[id] = ReadOne(model, id);
        }

        return resolved;
    }

    private static DrawingModelObjectDto ReadOne(Model model, int id)
    {
        try
        {
            ModelObject? modelObject = model.SelectModelObject(new Identifier(id));
            if (modelObject == null)
            {
                return new DrawingModelObjectDto(null, null, null, null, null, null, "No model object with id " + id + " exists (deleted since the drawing was last updated?).");
            }

            string? part = null;
            string? profile = null;
            string? material = null;
            if (modelObject is Part modelPart)
            {
                part = modelPart.Name;
                profile = modelPart.Profile?.ProfileString;
                material = modelPart.Material?.MaterialString;
            }

            string? assemblyPosition = null;
            string hierarchy = string.Empty;
            // The report property leaves the ref string untouched on failure, so an empty or blank
            // answer means no assembly position.
            if (modelObject.GetReportProperty("ASSEMBLY_POS", ref hierarchy) && !string.IsNullOrWhiteSpace(hierarchy))
            {
                assemblyPosition = hierarchy;
            }

            Guid guid = modelObject.Identifier.GUID;
            // An empty GUID is given as null rather than the all-zero text.
            return new DrawingModelObjectDto(modelObject.GetType().Name, part, profile, material, assemblyPosition,
                                             guid == Guid.Empty ? null : guid.ToString(), null);
        }
        catch (Exception e)
        {
            // A throw for one id is kept as that id's reason, so one bad object does not end the
            // whole batch.
            return new DrawingModelObjectDto(null, null, null, null, null, null, "Reading it threw: " + e.Message);
        }
    }

    /// <summary>Wall-clock cap over one model read.</summary>
    private static readonly TimeSpan TimeBudget = TimeSpan.FromSeconds(30);
}
