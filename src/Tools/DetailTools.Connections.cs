/*
 * Reports which parts touch or run into a given part, through one read-only tool. The tool checks
 * the tolerance and the GUID inside Run, and ExecuteFindConnected passes both to the
 * connected-parts service inside modelService.Execute.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        [McpServerTool(Name = "obdedor_find_connected_parts", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("which beams connect to this column, parts touching a part, members framing into a column, beams at the flanges of a column, what is connected to this beam")]
        [Description("Finds the parts that touch or run into a given part - e.g. the beams framing into a column, including beams modelled to the column's centre line (overlap = how far they run in) - measured from the solids, and says how each meets it: its contactSide and gap, whether a member's START or END is at the target (start-at / end-at) or it touches along its length, and whether it meets the target's OUTER face (for an I/H column: a flange) or a RECESSED face (the web between the flanges), with the depth of that face from the target's centre line. Use it before inserting a connection to pick the right secondary parts (e.g. 'beams at the column flanges' = relation end-at/start-at with targetFace outer), and to check a member really reaches the part it should. Parts further than tolerance are not listed. At most 200 parts are listed and the search stops after 5,000 candidates or 60 s; truncated=true says it stopped early. Read-only.")]
        public ConnectedPartsResultDto FindConnectedParts([Description("GUID of the part to inspect, e.g. a column.")] string guid,
            [Description("How close counts as touching, mm. Default 5.")] double tolerance = 5)
        {
            // Run turns a refusal into an MCP error prefixed with the tool name, and logs it as a
            // warning.
            return Run("obdedor_find_connected_parts", () =>
            {
                // Non-finite values are refused first, by name. NaN would otherwise pass the range
                // test below, because every comparison with NaN is false.
                ModelEditValidation.RequireFinite(tolerance, nameof(tolerance));
                // Zero is allowed and 1000 mm is the upper bound; 5 mm is used when the parameter
                // is omitted.
                if (tolerance < 0 || tolerance > 1000)
                    throw new ModelEditValidationException("tolerance must be between 0 and 1000 mm.");
                // The GUID is normalized only after the tolerance has passed, so a bad tolerance
                // is reported first.
                return ExecuteFindConnected(ModelEditValidation.NormalizeGuids([guid], 1)[0], tolerance);
            });
        }

        /// <summary>ConnectedPartsOperations.FindConnectedParts, in its own method.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private ConnectedPartsResultDto ExecuteFindConnected(string guid, double tolerance) =>
            modelService.Execute("obdedor_find_connected_parts", model => ConnectedPartsOperations.FindConnectedParts(model, guid, tolerance));
    }
}
