/*
 * Runs one learn child process on a thread-pool task that the constructor starts, so Completion
 * exists as soon as the object does. Execute starts the child and routes its standard error into
 * either progress events or a bounded tail of other lines. It then waits up to the guard and turns
 * the exit code and result file into a LearnOutcome through LearnRunner.ReadResult. Cancel and the
 * guard timeout both kill the child under _sync, and the cancelled flag decides whether the run
 * reports Cancelled or TimedOut.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TeklaMcpServer.Monitor;

/// <summary>
/// One running learn child process and its reading of the result.
///
/// The reading never blocks the caller's thread: <see cref="Completion"/> is a task, and
/// <see cref="Cancel"/> kills the child so the task ends as cancelled. Progress comes
/// from the child's standard error — lines the reader writes as it goes, which do not
/// go through the JSON-RPC channel.
/// </summary>
internal sealed class LearnRun : IDisposable
{
    /// <summary>
    /// Kept for its CountOnly and Drawings choices, which pick the cancel message and how the
    /// result file is read.
    /// </summary>
    private readonly LearnRequest _request;
    /// <summary>
    /// Total wall time the child may run before it is killed and reported as timed out.
    /// </summary>
    private readonly TimeSpan _guard;
    /// <summary>
    /// Guards _cancelled and _process together, so a cancel and the start of the child cannot
    /// interleave.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Standard error lines that are not progress lines. It is locked on itself because the stream
    /// events arrive on another thread.
    /// </summary>
    private readonly StringBuilder _tail = new();
    /// <summary>
    /// Stays null until the child has started inside _sync.
    /// </summary>
    private Process? _process;
    private bool _cancelled;
    private bool _disposed;

    internal LearnRun(LearnRequest request, string outFile, string arguments, TimeSpan guard)
    {
        _request = request;
        OutFile = outFile;
        Arguments = arguments;
        _guard = guard;
        Completion = Task.Run(Execute);
    }

    public string OutFile { get; }

    public string Arguments { get; }

    public Task<LearnOutcome> Completion { get; }

    /// <summary>
    /// Raised on the standard error reader thread with a percent from 0 to 100 and its text. An
    /// exception thrown by a handler is swallowed.
    /// </summary>
    public event Action<int, string>? Progress;

    public bool IsCancelled => _cancelled;

    /// <summary>
    /// The flag is set before the kill, so Execute reports Cancelled whether the child has not
    /// started yet or is already being waited on.
    /// </summary>
    public void Cancel()
    {
        lock (_sync)
        {
            _cancelled = true;
            Kill();
        }
    }

    /// <summary>
    /// Called only while _sync is held. An exception from a child that exits between the check and
    /// the kill is swallowed.
    /// </summary>
    private void Kill()
    {
        try
        {
            var process = _process;
            if (process is { HasExited: false })
            {
                _process!.Kill();
            }
        }
        catch
        {
            // Already gone.
        }
    }

    private LearnOutcome Execute()
    {
        Process process;
        try
        {
            // The temp folder may not exist yet, and the child needs it to write its result file.
            Directory.CreateDirectory(Path.GetDirectoryName(OutFile)!);
            process = new Process
            {
                StartInfo = LearnRunner.CreateStartInfo(Arguments),
                EnableRaisingEvents = true,
            };
            process.ErrorDataReceived += (_, e) => OnErrorLine(e.Data);
            // Standard output is read and thrown away, so the child cannot stall on a full pipe.
            process.OutputDataReceived += (_, _) => { };
            // Checking the flag and starting under one lock means a Cancel either comes first, so
            // nothing runs, or finds _process set and kills it.
            lock (_sync)
            {
                if (_cancelled)
                {
                    process.Dispose();
                    return Cancelled();
                }

                process.Start();
                _process = process;
            }

            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            try
            {
                // Closing standard input at once gives the child end of input, so it never waits
                // on the console.
                process.StandardInput.Close();
            }
            catch
            {
                // Already closed.
            }
        }
        catch (Exception exception)
        {
            // An exit code of -1 marks that no process exit code exists.
            return new LearnOutcome(LearnOutcomeKind.Failed, "The learn process could not be started: " + exception.Message, -1);
        }

        var timedOut = false;
        try
        {
            // WaitForExit takes int milliseconds. A guard longer than int.MaxValue ms, about 24.8
            // days, is capped.
            if (!process.WaitForExit((int)Math.Min(int.MaxValue, _guard.TotalMilliseconds)))
            {
                lock (_sync)
                {
                    // A timeout that follows a Cancel stays a cancellation.
                    if (!_cancelled)
                    {
                        timedOut = true;
                    }

                    Kill();
                }
            }

            // The wait without a timeout lets the redirected stream readers drain, so the tail
            // holds the child's last lines.
            process.WaitForExit();
            var exitCode = process.ExitCode;
            if (_cancelled)
            {
                return Cancelled();
            }

            var tail = Tail();
            if (timedOut)
            {
                return new LearnOutcome(LearnOutcomeKind.TimedOut, "The learn process did not finish within " + _guard.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s and was stopped. A scan that had not finished has written nothing.", exitCode, StderrTail: tail);
            }

            var (outcome, unreadable) = LearnRunner.ReadResult(OutFile, exitCode, _request.CountOnly, tail);
            if (outcome is null)
            {
                return new LearnOutcome(LearnOutcomeKind.Failed, unreadable + " (exit code " + exitCode.ToString(CultureInfo.InvariantCulture) + ")" + (string.IsNullOrWhiteSpace(tail) ? string.Empty : "\r\n" + tail), exitCode, StderrTail: tail);
            }

            // The file may report success while the exit code is not zero. Code 2 becomes Refused
            // and any other non-zero code becomes Failed. For example, exit 3 with the message
            // "Done." gives "The learn process exited with code 3. Done."
            return outcome.Kind == LearnOutcomeKind.Done && exitCode != 0
                ? outcome with { Kind = exitCode == 2 ? LearnOutcomeKind.Refused : LearnOutcomeKind.Failed, Message = "The learn process exited with code " + exitCode.ToString(CultureInfo.InvariantCulture) + ". " + outcome.Message }
                : outcome;
        }
        catch (Exception exception)
        {
            return new LearnOutcome(LearnOutcomeKind.Failed, "The learn process could not be followed: " + exception.Message, -1, StderrTail: Tail());
        }
        finally
        {
            // Removes the result file after every run that got past start, including cancelled and
            // timed-out ones.
            try
            {
                if (File.Exists(OutFile))
                {
                    File.Delete(OutFile);
                }
            }
            catch
            {
                // A leftover temp file is harmless and is in the temp directory.
            }

            process.Dispose();
        }
    }

    /// <summary>
    /// Drawing runs keep what they read, other scans keep nothing, and a count keeps nothing to
    /// mention.
    /// </summary>
    private LearnOutcome Cancelled()
        => new(
            LearnOutcomeKind.Cancelled,
            _request.CountOnly
                ? "Cancelled."
                : _request.Drawings
                    ? "Cancelled. The drawings read so far are kept: learning again with the same choices continues from there."
                    : "Cancelled. A scan that had not finished has written nothing.",
            -1,
            StderrTail: Tail());

    /// <summary>
    /// A null line marks the end of the stream.
    /// </summary>
    private void OnErrorLine(string? line)
    {
        if (line is null)
        {
            return;
        }

        if (LearnRunner.TryParseProgress(line, out var percent, out var text))
        {
            try
            {
                Progress?.Invoke(percent, text);
            }
            catch
            {
                // A window that has gone away must not fail the run.
            }

            return;
        }

        lock (_tail)
        {
            _tail.AppendLine(line);
            // Past 8000 characters only the last 6000 are kept. At 8100 the first 2100 go, so the
            // first kept line may start midway.
            if (_tail.Length > 8000)
            {
                _tail.Remove(0, _tail.Length - 6000);
            }
        }
    }

    private string Tail()
    {
        lock (_tail)
        {
            // Returns at most the last 8 non-empty lines, joined with CRLF.
            var all = _tail.ToString().Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
            return string.Join("\r\n", all.Skip(Math.Max(0, all.Length - 8)));
        }
    }

    /// <summary>
    /// Kills a running child, so Completion ends with a Cancelled outcome. A second call does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        Cancel();
    }
}
