using System.Collections.Generic;
using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

/// <summary>
/// Reads of the model's extended properties. Holds the phase list that the phase writes and the design
/// learning read; the other reads of this class are not written yet.
/// </summary>
internal static class PropertyExtOperations
{
    /// <summary>The model's phases by number, each with its name, comment and whether it is the current one.</summary>
    public static PhaseListResultDto ListPhases(Model model)
    {
        var phases = new List<PhaseDto>();
        foreach (Phase phase in model.GetPhases())
        {
            phases.Add(new PhaseDto(phase.PhaseNumber, phase.PhaseName, phase.PhaseComment, phase.IsCurrentPhase != 0));
        }

        return new PhaseListResultDto(phases.OrderBy(p => p.Number).ToList());
    }
}
