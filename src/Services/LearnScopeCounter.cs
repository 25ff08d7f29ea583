/*
 * Declares immutable records that carry model-scope counts (parts, bolt groups, welds, components,
 * per-phase parts), plus an exception for an empty scope.
 */
using System.Collections.Generic;
using Tekla.Structures.Filtering;
using Tekla.Structures.Filtering.Categories;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services
{
    internal sealed record LearnPhaseCount(int Number, string Name, int Parts);

    /// <summary>
    /// Phases, Filters and Notes are exposed as read-only lists next to the numeric totals.
    /// </summary>
    internal sealed record LearnScopeCount(
        string Model,
        string ModelFolder,
        int Parts,
        int BoltGroups,
        int Welds,
        int Components,
        IReadOnlyList<LearnPhaseCount> Phases,
        int SelectionParts,
        IReadOnlyList<string> Filters,
        IReadOnlyList<string> Notes);

    /// <summary>
    /// Handlers that catch ModelEditValidationException also catch this type.
    /// </summary>
    internal sealed class LearnScopeEmptyException : ModelEditValidationException
    {
        public LearnScopeEmptyException(string message) : base(message)
        {
        }
    }
}
