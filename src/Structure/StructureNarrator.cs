/*
 * Turns model input into a narrated structure description. BuildGraph makes a GridLocator from the
 * grid lines, levels and radial grids, then hands it to StructureGraphBuilder.Build. The first
 * Describe chains that build into the second Describe, which calls StructureNarrator.Narrate and
 * wraps the text, facts and graph in a StructureDescription. The second Describe can also narrate
 * a graph the caller already holds. EmptyModel builds no graph and describes only the grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Structure
{
    public sealed class StructureDescription
    {
        public string Text { get; set; } = string.Empty;
        public StructureFacts Structure { get; set; } = new StructureFacts();
        /// <summary>
        /// The graph is kept for callers but is left out of JSON output.
        /// </summary>
        [JsonIgnore]
        public StructureGraph Graph { get; set; } = new StructureGraph();
    }

    public static class StructureNarration
    {
        public const string NoPartsText = "The model has no parts yet.";

        public static (StructureGraph Graph, GridLocator Grid) BuildGraph(
            LearnInput input,
            IEnumerable<GridLineInfo> gridLines,
            StructureBuildOptions options = null,
            IEnumerable<RadialGridInfo> radials = null)
        {
            var grid = new GridLocator(gridLines, input.Levels, radials);
            var graph = StructureGraphBuilder.Build(input, grid, options);
            return (graph, grid);
        }

        public static StructureDescription Describe(
            LearnInput input,
            IEnumerable<GridLineInfo> gridLines,
            string model,
            string scope,
            bool truncated,
            StructureBuildOptions options = null)
        {
            var (graph, grid) = BuildGraph(input, gridLines, options);
            // A null options object counts as unscoped, because Scoped must be exactly true.
            return Describe(graph, grid, input, model, scope, truncated, options?.Scoped == true);
        }

        public static StructureDescription Describe(
            StructureGraph graph,
            GridLocator grid,
            LearnInput input,
            string model,
            string scope,
            bool truncated,
            bool scoped)
        {
            var (runText, facts) = StructureNarrator.Narrate(graph, grid, input, model, scope, truncated, scoped);
            return new StructureDescription
            {
                Text = runText,
                Structure = facts,
                Graph = graph
            };
        }

        public static StructureDescription EmptyModel(
            IEnumerable<GridLineInfo> gridLines,
            IEnumerable<LevelInfo> levels,
            string model,
            string scope)
        {
            var grid = new GridLocator(gridLines, levels);
            var facts = new StructureFacts { Model = model, Scope = scope };
            facts.Grid.AddRange(StructureNarrator.GridFacts(grid, null));
            var text = NoPartsText;
            // With no grid facts, the text stays the bare NoPartsText.
            if (facts.Grid.Count > 0)
            {
                // Counts distinct grid names: facts from two grids give "The grids are", and facts
                // from one grid give "The grid is".
                var plural = facts.Grid.Select(g => g.Grid).Distinct().Count() > 1;
                // Replacing "; grid " with "; " removes the repeated word grid between entries,
                // since the sentence already opens with "The grid".
                text = text + " The grid" + (plural ? "s are" : " is") + " " + StructureNarrator.GridText(facts.Grid).Replace("; grid ", "; ") + ".";
            }

            return new StructureDescription { Text = text, Structure = facts };
        }
    }
}
