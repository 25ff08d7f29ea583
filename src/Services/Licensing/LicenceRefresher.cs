using System;
using System.Globalization;
using System.Threading;

namespace TeklaMcpServer.Services.Licensing
{
    public static class LicenceRefresher
    {
        public static readonly TimeSpan Every = TimeSpan.FromHours(24);

        public static readonly TimeSpan RetryAfter = TimeSpan.FromHours(1);

        /// <summary>
        /// The Local\ prefix limits the lock to processes in this Windows session, so processes of
        /// another user session refresh on their own.
        /// </summary>
        internal const string MutexName = @"Local\MibeTiaLicenceRefresh";

        public const string FirstDelayVariable = "TEKLA_MCP_TEST_LICENCE_REFRESH_DELAY";

        private static readonly TimeSpan LookEvery = TimeSpan.FromHours(1);

        // Only the first call starts the refresh thread.
        private static int _started;

        // Seconds from the variable (0 to 3600), otherwise one minute.
        public static TimeSpan FirstDelay
        {
            get
            {
                int seconds;
                if (int.TryParse(EnvVars.Get(FirstDelayVariable)?.Trim(),
                                 NumberStyles.Integer, CultureInfo.InvariantCulture,
                                 out seconds) && seconds >= 0 && seconds <= 3600)
                    return TimeSpan.FromSeconds(seconds);
                return TimeSpan.FromSeconds(60);
            }
        }

        public static void StartInBackground()
        {
            // Exchange sets the flag before the thread is made, so a failed start is never tried
            // again in this process.
            if (Interlocked.Exchange(ref _started, 1) == 1) return;
            try
            {
                // Suppressing flow keeps the caller's execution context, such as its culture and
                // logical call data, off the long-lived thread.
                using (ExecutionContext.SuppressFlow())
                    new Thread(Loop) { IsBackground = true, Name = "OBDEDOR licence refresh",
                                       Priority = ThreadPriority.BelowNormal }
                        .Start();
            }
            catch
            {
                // A process that cannot make one thread runs without refreshes;
                // the user then refreshes by hand.
            }
        }

        private static void Loop()
        {
            try
            {
                // The first check waits, one minute unless the variable says otherwise, so a
                // refresh does not compete with the start of the process.
                Thread.Sleep(FirstDelay);
                while (true)
                {
                    RunIfDue(false);
                    // The loop looks every hour, while IsDue decides whether a server call is
                    // actually made; a refresh therefore lands within an hour of falling due.
                    Thread.Sleep(LookEvery);
                }
            }
            catch
            {
                // A refresh and everything beside it degrades to none, quietly.
            }
        }

        /// One refresh attempt: timing, the server call, the state; nothing
        /// here throws. force: refresh even when not due, waiting up to 30
        /// seconds for another process that is refreshing.
        public static RefreshOutcome RunIfDue(bool force)
        {
            try
            {
                string nonRefreshing = Licence.HandIssuedWins();
                if (nonRefreshing != null)
                    return new RefreshOutcome(false, "not needed: " + nonRefreshing);
                if (!OnlineLicence.HasSecret)
                    return new RefreshOutcome(false, "no online licence on this computer");
                if (!LicenceService.Available)
                    return new RefreshOutcome(false, "no licence server in this build");

                using (Mutex mutex = new Mutex(false, MutexName))
                {
                    bool acquired;
                    try
                    {
                        // Without force the wait is zero, so the background job simply skips a
                        // round while another process holds the lock.
                        acquired = mutex.WaitOne(force ? TimeSpan.FromSeconds(30) : TimeSpan.Zero);
                    }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired)
                        return new RefreshOutcome(false, "another MibeTia process is refreshing");
                    try
                    {
                        DateTimeOffset now = DateTimeOffset.UtcNow;
                        RefreshState state = OnlineLicence.ReadRefreshState();
                        if (!force && !IsDue(state, now))
                            return new RefreshOutcome(false, "not due (last refresh "
                                + (OnlineJson.InstantText(state.LastSuccessUtc) ?? "never") + ")");

                        LicenceCallResult result = LicenceService.Refresh();
                        // A skipped call writes no state, so the next check treats the refresh as
                        // exactly as due as before.
                        if (result.Code == "skipped")
                            return new RefreshOutcome(false, result.Message, result);
                        // The secret is checked again because it can be removed while the server
                        // call runs.
                        if (OnlineLicence.HasSecret)
                            OnlineLicence.WriteRefreshState(result.Ok
                                ? new RefreshState(now, now, null)
                                : new RefreshState(now, state.LastSuccessUtc,
                                                   result.Code + ": " + result.Message));
                        // else the online licence is gone meanwhile: no state is written.
                        return new RefreshOutcome(true,
                            result.Ok ? "refreshed" : result.Code, result);
                    }
                    finally { mutex.ReleaseMutex(); }
                }
            }
            catch (Exception ex)
            {
                return new RefreshOutcome(false, "failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// Holds the refresh lock: acquires it within the wait and returns a
        /// handle whose Dispose releases it, or null on timeout or failure.
        internal static IDisposable Hold(TimeSpan wait)
        {
            Mutex mutex = null;
            try
            {
                mutex = new Mutex(false, MutexName);
                bool acquired;
                // As in RunIfDue, an abandoned mutex is owned on return and is treated as held.
                try { acquired = mutex.WaitOne(wait); }
                catch (AbandonedMutexException) { acquired = true; }
                if (acquired)
                    return new Held(mutex);
                mutex.Dispose();
                return null;
            }
            catch
            {
                if (mutex != null)
                    mutex.Dispose();
                return null;
            }
        }

        private sealed class Held : IDisposable
        {
            private Mutex _mutex;

            public Held(Mutex mutex) { _mutex = mutex; }

            public void Dispose()
            {
                // Releasing from a thread that does not own the mutex throws, so Dispose must run
                // on the thread that called Hold; the exception is swallowed so the handle is
                // still closed.
                try { _mutex.ReleaseMutex(); }
                catch { }
                _mutex.Dispose();
            }
        }

        /// A recent success is not due; a recently failed attempt is not due
        /// either, which keeps a blocked path from being asked at every start.
        /// A lasting failure (the account ended, the secret unknown) is retried
        /// once a day, not every RetryAfter. Times ahead of this computer's
        /// clock count as due.
        internal static bool IsDue(RefreshState state, DateTimeOffset nowUtc)
        {
            // The success <= nowUtc test makes a success stamped ahead of the clock count as
            // absent rather than holding the refresh off.
            if (state.LastSuccessUtc is DateTimeOffset success
                && nowUtc - success < Every && success <= nowUtc)
                return false;
            if (state.LastAttemptUtc is DateTimeOffset attempt
                && nowUtc - attempt < (IsLasting(state.LastProblem) ? Every : RetryAfter)
                && attempt <= nowUtc)
                return state.LastSuccessUtc == state.LastAttemptUtc;
            return true;
        }

        /// <summary>
        /// Ordinal prefix checks work because failed states store the problem as "code: message".
        /// </summary>
        internal static bool IsLasting(string problem) =>
            problem != null && (problem.StartsWith(LicenceRules.AccountEnded, StringComparison.Ordinal)
                                || problem.StartsWith("secretUnknown", StringComparison.Ordinal));
    }
}
