using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;

namespace TeklaMcpServer.Services;

/// <summary>
/// Takes the server's replies off the thread that makes them, so a client that has gone away cannot take the state lock
/// with it, and puts a bounded amount between the two.
/// </summary>
internal sealed class QueuedPipeWriter
{
    /// <summary>
    /// How much may wait while the client is away.
    /// </summary>
    public const long MaxQueuedBytes = 64L * 1024 * 1024;

    /// <summary>
    /// The stream is written only by the worker thread, and disposed only after the worker has
    /// ended.
    /// </summary>
    private readonly Stream _stream;
    private readonly bool _disposeAtClose;
    private readonly long _maxQueuedBytes;
    private readonly Action<bool, string> _onProblem;
    private readonly object _sync = new();
    private readonly Queue<byte[]> _queue = new();
    private readonly Thread _thread;
    /// <summary>
    /// Bytes queued, each line counted with its newline; changed only under _sync.
    /// </summary>
    private long _queuedBytes;
    private bool _closing;
    private bool _broken;
    private bool _ended;
    private DateTime? _writingSinceUtc;
    /// <summary>
    /// Set to 1 by the first Report, so the callback runs at most once.
    /// </summary>
    private int _reported;

    public QueuedPipeWriter(Stream stream, string name, bool disposeAtClose, Action<bool, string> onProblem, long maxQueuedBytes = MaxQueuedBytes)
    {
        _stream = stream;
        _disposeAtClose = disposeAtClose;
        _onProblem = onProblem;
        _maxQueuedBytes = maxQueuedBytes;
        // A background thread, so a client stuck mid-write does not keep the process alive.
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }

    /// <summary>
    /// Queues a line, or drops it: returns at once either way, and that is the point.
    /// </summary>
    /// <remarks>
    /// When the line would take the queue past its limit, the stream is marked broken and everything queued is dropped.
    /// </remarks>
    public void Write(byte[] line)
    {
        string overflowed = null;
        lock (_sync)
        {
            if (_closing || _broken)
            {
                return;
            }
            // The newline is counted too, matching what the worker subtracts when it dequeues the
            // line.
            if (_queuedBytes + line.Length + NewLine.Length > _maxQueuedBytes)
            {
                overflowed = (_queuedBytes / (1024 * 1024)).ToString(CultureInfo.InvariantCulture)
                    + " MB were waiting to be written and the other side did not read them";
                // A stream that has lost a line has no framing left to pick back up.
                _broken = true;
                _queue.Clear();
                _queuedBytes = 0;
            }
            else
            {
                _queue.Enqueue(line);
                _queuedBytes += line.Length + NewLine.Length;
            }
            // Wakes the worker, and any WaitEmpty, in either case.
            System.Threading.Monitor.PulseAll(_sync);
        }
        if (overflowed != null)
        {
            // Reported outside the lock, so the callback cannot stall writers or the worker.
            Report(true, overflowed);
        }
    }

    /// <summary>Stops taking lines; what is queued still goes out before the stream is disposed.</summary>
    public void Close()
    {
        bool finished;
        lock (_sync)
        {
            _closing = true;
            // The stream is disposed here only if the worker has already finished; otherwise Run
            // disposes it once it sees _closing.
            finished = _ended;
            System.Threading.Monitor.PulseAll(_sync);
        }
        // The worker disposes it when it is the one winding down: it may be writing to it this instant.
        if (finished && _disposeAtClose)
        {
            try { _stream.Dispose(); }
            catch (IOException) { }
        }
    }

    /// <summary>How long the current write has run, or <c>null</c> when there is none.</summary>
    /// <remarks>The caller's clock, so it is the monitor's time and not this class's.</remarks>
    public TimeSpan? WritingFor(DateTime nowUtc)
    {
        lock (_sync)
        {
            var since = _writingSinceUtc;
            return since == null ? null : nowUtc - since.Value;
        }
    }

    /// <summary>Blocks until the queue and the write in progress are done, or <paramref name="milliseconds"/> pass.</summary>
    public bool WaitEmpty(int milliseconds)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        lock (_sync)
        {
            // A broken or ended writer will never drain, so waiting stops with true instead of
            // running to the deadline.
            while ((_queue.Count > 0 || _writingSinceUtc != null) && !_broken && !_ended)
            {
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero)
                {
                    return false;
                }
                // Woken early by the PulseAll that follows each write and each change of state.
                System.Threading.Monitor.Wait(_sync, left);
            }
            return true;
        }
    }

    private void Run()
    {
        bool finish;
        while (true)
        {
            byte[] line;
            lock (_sync)
            {
                while (_queue.Count == 0 && !_closing && !_broken)
                {
                    System.Threading.Monitor.Wait(_sync);
                }
                // When closing, the queue is drained first; a broken writer drops the rest.
                if (_broken || _queue.Count == 0)
                {
                    break;
                }
                line = _queue.Dequeue();
                _queuedBytes -= line.Length + NewLine.Length;
                // Marks the start of the write for WritingFor, while the stream call runs outside
                // the lock.
                _writingSinceUtc = DateTime.UtcNow;
            }
            string problem = null;
            try
            {
                _stream.Write(line, 0, line.Length);
                _stream.Write(NewLine, 0, NewLine.Length);
                _stream.Flush();
            }
            catch (Exception ex) when (IsClosedStream(ex))
            {
                problem = ex.Message;
            }
            lock (_sync)
            {
                _writingSinceUtc = null;
                if (problem != null)
                {
                    // After a failed write the remaining lines are dropped, and Write refuses new
                    // ones from then on.
                    _broken = true;
                    _queue.Clear();
                    _queuedBytes = 0;
                }
                System.Threading.Monitor.PulseAll(_sync);
            }
            if (problem != null)
            {
                Report(false, problem);
                break;
            }
        }
        lock (_sync)
        {
            _ended = true;
            // Disposes only if Close came first; otherwise Close sees _ended and disposes it
            // itself.
            finish = _disposeAtClose && _closing;
            System.Threading.Monitor.PulseAll(_sync);
        }
        if (finish)
        {
            try { _stream.Dispose(); }
            catch (IOException) { }
        }
    }

    /// <summary>Called once per stream, off the path the lines come through.</summary>
    private void Report(bool overflow, string why)
    {
        // Overflow and write failure can race; only the first of them is reported.
        if (Interlocked.Exchange(ref _reported, 1) != 0)
        {
            return;
        }
        try
        {
            _onProblem?.Invoke(overflow, why);
        }
        catch (Exception)
        {
            // A failing callback must not take the writer down with it.
        }
    }

    /// <summary>What a read or a write on a closed pipe raises: an <see cref="ObjectDisposedException"/> is the runtime's own.</summary>
    private static bool IsClosedStream(Exception ex) => ex is IOException || ex is ObjectDisposedException;

    private static readonly byte[] NewLine = { (byte)'\n' };
}
