/*
 * Records a reported tool gap as one local entry. ReportGap first rejects an empty wanted, checked
 * through ToolGapLog.Clean, so nothing is appended. It then builds the entry with ToolGapLog.Build
 * from the caller's text plus the client's name and version, and appends it to
 * ToolGapLog.FilePath. The count that Append returns becomes both Recorded and the gap number in
 * the reply. IO and access failures come back as a result with Success set to false instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using ModelContextProtocol.Protocol;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// Recorded is the count from Append, or 0 when the write failed; Utc is the entry's timestamp
    /// either way, and Path is where the write happened or was attempted.
    /// </summary>
    public sealed record ToolGapResultDto(
        bool Success,
        string? Message,
        string? Path,
        int Recorded,
        string? Utc);

    // Reports tool gaps: when no tool does what the user asked for, the agent records it
    // here as one line in a local file the user can send to the developers. Local only:
    // reads nothing of the model and sends nothing anywhere.
    [McpServerToolType]
    public sealed class ToolGapTools
    {
        private readonly ILogger<ToolGapTools> _logger;

        /// <summary>
        /// A const, so the same name serves the McpServerTool attribute, the Run call and the log.
        /// </summary>
        public const string ToolName = "obdedor_report_gap";

        public ToolGapTools(ILogger<ToolGapTools> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Idempotent is false because each successful call appends another entry, so repeating a
        /// call records it twice.
        /// </summary>
        [ToolSearchTerms(
            "no tool can do this, missing tool, missing feature, feature request, the "
            + "server cannot do what the user wants, unsupported request, report a "
            + "limitation, tell the developers")]
        [McpServerTool(
            Name = ToolName,
            ReadOnly = true,
            Destructive = false,
            Idempotent = false,
            OpenWorld = false)]
        [Description(
            "Reports a missing tool: call it when no obdedor tool fits what the user asked for, "
            + "after obdedor_find_tools found nothing that does it. Records what the user wanted, "
            + "what you tried and what is missing as one line in a local file for the OBDEDOR "
            + "Detailer developers (feedback/tool-gaps.jsonl in the data folder); nothing is "
            + "sent anywhere and the model is not touched. Then tell the user, and offer the "
            + "nearest thing the tools can do.")]
        public ToolGapResultDto ReportGap(
            RequestContext<CallToolRequestParams> context,
            [Description("What the user asked for, in their words.")] string wanted,
            [Description("What you tried and what it returned (tools, refusals).")] string? tried = null,
            [Description("What no tool does: the missing capability or parameter.")] string? missing = null,
            [Description("Names of the tools you tried.")] IReadOnlyList<string>? tools = null)
        {
            return OutputToolRunner.Run(
                _logger,
                ToolName,
                () =>
                {
                    // The check runs before Build and Append, so a blank request throws and leaves
                    // the file untouched.
                    if (ToolGapLog.Clean(wanted) == null)
                    {
                        throw new ArgumentException("wanted is empty: say what the user asked for. Nothing was recorded.");
                    }

                    // Agent is null when there is no server or no ClientInfo; Trim drops the space
                    // left by an empty or null Version, so "client" with no version becomes
                    // "client".
                    var agent = context.Server?.ClientInfo is { } info
                        ? (info.Name + " " + info.Version).Trim()
                        : null;
                    var entry = ToolGapLog.Build(wanted, tried, missing, tools, agent);

                    // The path is read once, so the reply, the failure result and the log all
                    // report the same location.
                    var path = ToolGapLog.FilePath;
                    int recorded;
                    try
                    {
                        // Append's return value is taken as the number of gaps recorded, and it is
                        // also used as this entry's number.
                        recorded = ToolGapLog.Append(entry, path);
                    }
                    catch (Exception ex) when (IsFileProblem(ex))
                    {
                        // Only IOException and UnauthorizedAccessException, as chosen by
                        // IsFileProblem, land here; any other exception propagates to
                        // OutputToolRunner.Run.
                        return new ToolGapResultDto(
                            Success: false,
                            Message: "Could not write the gap record to " + path + ": " + ex.Message,
                            Path: path,
                            Recorded: 0,
                            Utc: entry.Utc);
                    }

                    // Long requests are shortened for the log and the reply.
                    var shown = entry.Wanted.Length <= 80 ? entry.Wanted : entry.Wanted.Substring(0, 77) + "...";
                    // Shown is at most 80 characters: a 100-character request becomes its first 77
                    // characters plus "...". It is cut from entry.Wanted, not from the raw wanted
                    // argument.
                    _logger.LogInformation(
                        "Tool gap recorded ({Count} in {Path}): {Wanted}", recorded, path, shown);

                    // The message reuses recorded as the gap number and shown as the text, so the
                    // reply matches the log line.
                    return new ToolGapResultDto(
                        Success: true,
                        Message: string.Format(
                            "Recorded gap {0}: {1}. Saved only on this PC (nothing was sent);"
                            + " the user can send the file with a support request.",
                            recorded,
                            shown),
                        Path: path,
                        Recorded: recorded,
                        Utc: entry.Utc);
                });
        }

        /// <summary>
        /// The is-or pattern also matches subclasses of IOException, such as a missing directory.
        /// </summary>
        private static bool IsFileProblem(Exception ex)
            => ex is System.IO.IOException or UnauthorizedAccessException;
    }
}
