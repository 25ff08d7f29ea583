using System.Linq;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;

namespace TeklaMcpServer.Services;

/// <summary>
/// Budget and scoping for the read-backs that confirm a write.
/// Each call opens a scope that limits the number of objects read back and the time spent on it.
/// The scope also collects the call's verification checks, created ids and tagged ids.
/// </summary>
public sealed class PostWriteScope : IDisposable
{
    /// <summary>Most objects read back per call.</summary>
    public const int MaxObjects = 2000;

    /// <summary>Most time spent on read-backs per call.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(30);

    /// <summary>
    /// AsyncLocal keeps the open scope with the logical call, so concurrent calls on other async
    /// flows each see their own scope.
    /// </summary>
    private static readonly AsyncLocal<PostWriteScope?> CurrentScope = new();

    /// <summary>
    /// Scopes nest; the outer scope is put back when this one is disposed.
    /// </summary>
    private readonly PostWriteScope? _previous;
    private readonly object _sync = new();
    /// <summary>
    /// Ids are matched without regard to case, so a tag recorded in one casing counts for any
    /// other.
    /// </summary>
    private readonly HashSet<string> _tagged = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<(string Label, WriteVerificationDto Check)> _checks = new();
    private readonly List<string> _created = new();

    /// <summary>
    /// The time budget runs from the moment the scope opens, not from the first read-back.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private int _read;

    /// <summary>The scope open on the current call, if any.</summary>
    public static PostWriteScope? Current => CurrentScope.Value;

    /// <summary>Opens a scope on the current call; dispose it when the call's verification is done.</summary>
    public static PostWriteScope Begin(string tool, string callId)
    {
        // The scope open before this one is captured first so Dispose can restore it.
        var scope = new PostWriteScope(tool, callId, CurrentScope.Value);
        CurrentScope.Value = scope;
        return scope;
    }

    private PostWriteScope(string tool, string callId, PostWriteScope? previous)
    {
        Tool = tool;
        CallId = callId;
        _previous = previous;
    }

    public string Tool { get; }

    public string CallId { get; }

    /// <summary>A cell write tagged an object, so the model needs a commit.</summary>
    public bool TagsNeedCommit { get; set; }

    /// <summary>Why the budget is spent, or null while it lasts.</summary>
    public string? BudgetSpent
    {
        get
        {
            lock (_sync)
            {
                // The object count is checked before time, so when both limits are exceeded the
                // reason names the object limit.
                if (_read >= MaxObjects)
                {
                    return $"the read-back budget of {MaxObjects} objects per call was spent";
                }

                return _clock.Elapsed > Budget
                    ? $"the read-back budget of {Budget.TotalSeconds:0} s per call was spent"
                    : null;
            }
        }
    }

    public int ObjectsLeft
    {
        get
        {
            lock (_sync)
            {
                // Reads may run past the limit because NoteRead does not refuse counts; clamped so
                // callers never see a negative allowance.
                return Math.Max(0, MaxObjects - _read);
            }
        }
    }

    /// <summary>Time left in the budget, never negative.</summary>
    public TimeSpan TimeLeft
        => Budget - _clock.Elapsed is { } left && left > TimeSpan.Zero ? left : TimeSpan.Zero;

    /// <summary>Counts objects read back.</summary>
    public void NoteRead(int count)
    {
        lock (_sync)
        {
            // The count is not validated; the caller decides whether to stop once BudgetSpent is
            // non-null.
            _read += count;
        }
    }

    /// <summary>Whether this call already tagged the object.</summary>
    public bool WasTagged(string id)
    {
        lock (_sync)
        {
            return _tagged.Contains(id);
        }
    }

    /// <summary>Records objects tagged.</summary>
    public void NoteTagged(IEnumerable<string> ids)
    {
        lock (_sync)
        {
            _tagged.UnionWith(ids);
        }
    }

    /// <summary>Adds a check the report must show, with the ids the write created.</summary>
    public void AddCheck(string label, WriteVerificationDto check, IEnumerable<string> created)
    {
        lock (_sync)
        {
            _checks.Add((label, check));
            _created.AddRange(created);
        }
    }

    public IReadOnlyList<(string Label, WriteVerificationDto Check)> Checks
    {
        get
        {
            lock (_sync)
            {
                // A copy is returned so callers can enumerate while other threads keep adding
                // checks.
                return _checks.ToList();
            }
        }
    }

    public IReadOnlyList<string> Created
    {
        get
        {
            lock (_sync)
            {
                // The same id may arrive through several checks; duplicates are dropped ignoring
                // case, keeping first-seen order.
                return _created.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            }
        }
    }

    /// <summary>Restores the previous scope.</summary>
    public void Dispose()
    {
        // Only the scope currently open restores the previous one, so disposing an outer scope
        // first does not overwrite the inner one's value.
        if (ReferenceEquals(CurrentScope.Value, this))
        {
            CurrentScope.Value = _previous;
        }
    }
}
