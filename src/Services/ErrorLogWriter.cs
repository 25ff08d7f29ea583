using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TeklaMcpServer.Logging;

namespace TeklaMcpServer.Services;

/// <summary>
/// Writes one self-contained block to the error log for every call that failed.
/// </summary>
public sealed class ErrorLogWriter
{
    private readonly FileLoggerProvider? _file;

    /// <param name="file">The provider the block is written through.</param>
    public ErrorLogWriter(FileLoggerProvider? file) => _file = file;

    /// <summary>Writes the block for a failed call. Successful and cancelled calls are skipped.</summary>
    public void Record(ActivityRecord call, Exception? exception)
    {
        // Any failure while checking or writing is swallowed, so recording a failure never throws
        // into the caller.
        try
        {
            // A cancelled call is a normal, requested outcome - the caller asked to stop - so it
            // does not get a block here.
            if ((string.Equals(call.Outcome, "ok", StringComparison.Ordinal) && exception == null) ||
                call.Outcome == "cancelled")
            {
                return;
            }
            // With no file provider the block is built but not written.
            _file?.WriteRaw(Format(call, exception));
        }
        catch
        {
            // A failed write is not a second failure to raise; the local log is best-effort.
        }
    }

    /// <summary>
    /// One human-readable block: a header line, the call's details, what was asked of the user and
    /// the client's model, and the exception when there was one.
    /// </summary>
    public static string Format(ActivityRecord call, Exception? exception)
    {
        StringBuilder sb = new();
        // Header timestamp is local time with offset, at the moment of writing, not the call's
        // start.
        sb.AppendLine(string.Concat(
            DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture), " ",
            FileLoggerProvider.PidTag, " [CALL ", call.Outcome.ToUpperInvariant(), "] ", call.DisplayTool,
            " (", call.Ms.ToString(CultureInfo.InvariantCulture), " ms)",
            call.Replayed == true ? " (marked for replay after restart)" : string.Empty));
        sb.Append("  id: ").Append(call.Id)
          .Append("  client: ").Append(call.Client ?? "(unknown)")
          .Append("  model: ").AppendLine(call.Model ?? "(none)");
        sb.Append("  started: ").AppendLine(call.Started.ToString("yyyy-MM-dd HH:mm:ss.fffzzz", CultureInfo.InvariantCulture));
        if (call.Target != null)
        {
            sb.Append("  target: ").AppendLine(call.Target);
        }
        // Raw JSON arguments when they were parsed, otherwise the stored text.
        string? args = call.Args.HasValue ? call.Args.Value.GetRawText() : call.ArgsText;
        sb.Append("  arguments: ").AppendLine(args ?? "(none)");
        // The whole message, not only its visible beginning.
        sb.Append("  message: ").AppendLine(call.FullMessage ?? call.Message ?? "(none)");
        if (call.Images != null)
        {
            sb.Append("  images: ").Append(call.Images.Value.ToString(CultureInfo.InvariantCulture))
              .Append(" (").Append((call.ImageBytes ?? 0).ToString(CultureInfo.InvariantCulture)).AppendLine(" bytes)");
        }
        // Null lists are read as empty, so a call with no questions writes no lines.
        foreach (ElicitedEntry ask in call.Elicited ?? new List<ElicitedEntry>())
        {
            sb.Append("  asked the user: ").Append(ask.Question).Append(" -> ").Append(ask.Outcome)
              .AppendLine(ask.Answer == null ? string.Empty : ": " + ask.Answer);
        }
        foreach (SampledEntry ask in call.Sampled ?? new List<SampledEntry>())
        {
            sb.Append("  asked the client's model: ").Append(ask.RequestChars.ToString(CultureInfo.InvariantCulture))
              .Append(" characters -> ").Append(ask.Outcome).Append(", ").Append(ask.AnswerChars.ToString(CultureInfo.InvariantCulture)).AppendLine(" characters");
        }
        if (exception != null)
        {
            sb.Append("  exception: ").Append(exception.GetType().FullName).Append(": ").AppendLine(exception.Message);
            // ToString adds the stack trace and inner exceptions after the one-line summary.
            sb.AppendLine(exception.ToString());   
        }
        // Trimmed so the block ends without a trailing newline.
        return sb.ToString().TrimEnd();
    }
}
