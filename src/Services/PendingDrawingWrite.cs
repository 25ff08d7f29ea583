using System;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// A drawing write whose result may only be known once the drawing is
    /// committed: a delete is only queued until the commit, so its outcome is
    /// built from the commit result. Writes that need no commit pass their
    /// result directly and keep reporting done.
    /// </summary>
    internal sealed class PendingDrawingWrite<T> where T : class
    {
        private readonly T _done;
        private readonly Func<DrawingCommitResult, T> _afterCommit;

        /// <summary>
        /// Exactly one of the two fields is set; a non-null _afterCommit is what marks a write as
        /// pending.
        /// </summary>
        private PendingDrawingWrite(T done, Func<DrawingCommitResult, T> afterCommit)
        {
            _done = done;
            _afterCommit = afterCommit;
        }

        public static PendingDrawingWrite<T> Done(T result)
        {
            return new PendingDrawingWrite<T>(result, null);
        }

        public static PendingDrawingWrite<T> AfterCommit(Func<DrawingCommitResult, T> afterCommit)
        {
            return new PendingDrawingWrite<T>(null, afterCommit);
        }

        public bool NeedsCommit => _afterCommit != null;

        /// <summary>
        /// Completes the write: runs <paramref name="commit"/> only when a commit
        /// is still needed, then builds the final result. The commit delegate is
        /// a factory, not a result, so a "done" write never commits.
        /// </summary>
        public T Complete(Func<DrawingCommitResult> commit)
        {
            // The commit factory is only invoked for a pending write; a done write returns its
            // result and never commits.
            if (_afterCommit != null) return _afterCommit(commit());
            return _done;
        }

        /// <summary>
        /// Completes the write with a commit already made by the caller; a write
        /// that still needs a commit and is given none is refused.
        /// </summary>
        public T Complete(DrawingCommitResult commit)
        {
            if (_afterCommit != null)
            {
                // A null commit on a pending write throws; a done write ignores the commit it is
                // given, null or not.
                return _afterCommit(commit ?? throw new InvalidOperationException("A pending drawing write was completed without the call's commit."));
            }
            return _done;
        }
    }
}
