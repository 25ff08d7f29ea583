using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;
using ModelContextProtocol.Server;
using Microsoft.Extensions.Logging;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>MCP tools for Tekla detailing: bolt groups, welds, fittings and cut planes, grid axis notches in contour plates, member frames and work points, connected parts, assemblies, and end-plate and beam-to-beam connections built from basic parts.</summary>
    [McpServerToolType]
    public sealed partial class DetailTools
    {
        /// <summary>
        /// Every Tekla call goes through this service's Execute, so all tool bodies reach the model
        /// only by way of the Execute wrappers below.
        /// </summary>
        private readonly TeklaModelService modelService;
        private readonly ConnectionLibrarySettings librarySettings;
        private readonly ClientFeatures features;
        private readonly SketchStore sketches;
        private readonly UserQuestions questions;
        private readonly ILogger<DetailTools> logger;

        /// <summary>Parameter text for dryRun on the write tools: what a dry run does.</summary>
        private const string DryRunDescription = "Only report what would be created.";
        /// <summary>Parameter text for commit: one undo step at the end.</summary>
        private const string CommitDescription = "Commit at the end (one undo step).";
        /// <summary>Parameter text for commitMessage: the Tekla log line, next to commit=true.</summary>
        private const string CommitMessageDescription = "Commit message (with commit=true).";
        /// <summary>Parameter text for confirm: the guard of the tools that destroy existing work.</summary>
        private const string ConfirmDescription = "Must be true when dryRun=false: the notches permanently remove material.";
        /// <summary>Parameter text for a where-is-it point: grid strings, global pins, member frames.</summary>
        private const string LocationDescription = "{x, y, z} (global), {grid: \"A/1\", z | level} or {frame: {part, from: start|end, along, up, side}} (obdedor_get_member_frame)"
            + ", with optional global dx/dy/dz. grid also takes \"B+3000/3\" (mm off a line), \"x 83000, y 31000\" and \"B/3 +4.000\" (level in metres; then no z).";
        /// <summary>Appended to creates that a user may not expect, where a dedicated builder exists.</summary>
        private const string EndPlateRedirectShort = " For a bolted END PLATE from a beam into a column flange or web (even from basic parts) use obdedor_build_end_plate_connection.";
        /// <summary>Parameter text for the parts a write tool acts on: GUIDs or the Tekla selection.</summary>
        private const string WriteGuidsDescription = "GUIDs or IDs (max 100). Omit to use the current Tekla selection; an empty list is refused.";
        /// <summary>Parameter text for the seat stiffener under a beam.</summary>
        private const string SeatStiffenerText = "A triangle under the beam {length, height, thickness, weldSize?} in its web plane, welded to it and the end plate.";

        /// <summary>
        /// All six dependencies are kept as given; the tools use questions for confirm and bolt
        /// standard prompts, and features and sketches only for the connection sketches.
        /// </summary>
        public DetailTools(TeklaModelService modelService, ConnectionLibrarySettings librarySettings,
            ClientFeatures features, SketchStore sketches, UserQuestions questions, ILogger<DetailTools> logger)
        {
            this.modelService = modelService;
            this.librarySettings = librarySettings;
            this.features = features;
            this.sketches = sketches;
            this.questions = questions;
            this.logger = logger;
        }

        /// <summary>A result as one JSON text block, with the global plane restore warning attached.</summary>
        private static CallToolResult Json<T>(T payload) where T : class =>
            new CallToolResult
            {
                // The result is always exactly one text block, so a client reads the whole payload
                // from Content[0].
                Content = new List<ContentBlock>(1)
                {
                    new TextContentBlock
                    {
                        // The restore warning is attached before serializing, so a warning
                        // recorded during the call travels inside the JSON text.
                        Text = JsonSerializer.Serialize(GlobalPlaneLog.AttachRestoreWarning(payload), ToolJson.Options)
                    }
                }
            };

        /// <summary>Runs a tool body: validation failures and errors are logged and returned as MCP errors.</summary>
        private T Run<T>(string operation, Func<T> body)
        {
            try
            {
                // The plane log is cleared first so that a warning left by an earlier call is
                // never attached to this one's result.
                GlobalPlaneLog.Reset();
                // The warning is attached to the returned value too, which covers tools returning
                // a DTO instead of a CallToolResult.
                return GlobalPlaneLog.AttachRestoreWarning(body());
            }
            catch (McpException)
            {
                // An McpException is already in its final form, for example from a nested Run or a
                // question helper, so it is rethrown untouched instead of being wrapped a second
                // time.
                throw;
            }
            catch (ModelEditValidationException ex)
            {
                // A refusal is expected input handling, so it is logged as a warning without a
                // stack trace, and the message keeps the operation name in front.
                logger.LogWarning("{Operation} refused: {Message}", operation, ex.Message);
                throw new McpException($"{operation}: {ex.Message}", ex);
            }
            catch (Exception ex) when (TeklaRuntimeDiagnostics.IsAssemblyLoadFailure(ex))
            {
                // Load failures get their own message pointing at teklaBinPath, because the raw
                // exception text would not tell the user which setting to check.
                logger.LogError(ex, "{Operation} failed: Tekla assemblies could not be loaded (teklaBinPath).", operation);
                throw new McpException($"{operation} failed: {TeklaRuntimeDiagnostics.Describe(ex)}", ex);
            }
            catch (Exception ex)
            {
                // This is the catch-all: any other error still comes back as an MCP error naming
                // the operation rather than escaping the tool.
                logger.LogError(ex, "{Operation} failed.", operation);
                throw new McpException($"{operation} failed: {ex.Message}", ex);
            }
        }
    }
}
