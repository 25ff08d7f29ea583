using System.Linq;
using Tekla.Structures.Model;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    /// <summary>The grid locator of a model: its grid lines and levels, which name where a place is.</summary>
    internal static class StructureLocation
    {
        /// <summary>The model's grid lines and levels as a locator; null without a model.</summary>
        public static GridLocator? TryLocator(Model model)
        {
            if (model == null) return null;
            var (lines, levels) = GridOperations.GetGridIndex(model);
            return new GridLocator(
                lines.Select(l => new GridLineInfo { Label = l.Label, Nx = l.Nx, Ny = l.Ny, D = l.D, Grid = l.Grid }),
                levels.Select(l => new LevelInfo { Label = l.Label, Z = l.Z }),
                GridOperations.ReadRadialInfos(model));
        }
    }
}
