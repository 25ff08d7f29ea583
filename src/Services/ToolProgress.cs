using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using ModelContextProtocol;
using ModelContextProtocol.Protocol;

namespace TeklaMcpServer.Services {
	public static class ToolProgress {
		/// <summary>
		/// A progress notification fires at most once per this interval per tool call. A final
		/// notification (done reaching total) is not held back by it.
		/// </summary>
		public static readonly TimeSpan MinInterval = TimeSpan.FromMilliseconds(500);

		/// <summary>
		/// The effective minimum spacing between two sent non-final notifications of one call;
		/// <see cref="MinInterval"/> by default.
		/// </summary>
		internal static TimeSpan Spacing { get; set; } = MinInterval;

		/// <summary>
		/// Receives notifications instead of the server when set (tests).
		/// </summary>
		internal static Action<ProgressToken, ProgressNotificationValue> TestSink { get; set; }

		/// <summary>
		/// Per-call sent state, keyed by the <see cref="ToolCallContext"/> instance (a ConditionalWeakTable:
		/// the entry drops with the context, no unregister plumbing).
		/// </summary>
		private static readonly ConditionalWeakTable<ToolCallContext, SentState> States = new();

		/// <summary>
		/// Progress segments, per async flow: Within() pushes a segment mapping a slice's own 0..total
		/// onto [From, To] of the caller's progress. Null — the whole curve is the caller's.
		/// </summary>
		private static readonly AsyncLocal<Segment> CurrentSegment = new();

		/// <summary>
		/// Progress holds (see <see cref="ProgressHold"/>), per async flow.
		/// </summary>
		private static readonly AsyncLocal<FinalHold?> CurrentHold = new();

		/// <summary>
		/// One call's notification state: the time of its last sent notification (the rate-limit),
		/// plus the highest value sent and its total. Progress is monotonic per progress token, so a
		/// notification at or below the call's high-water mark is dropped, as is a non-final one that
		/// would arrive within <see cref="Spacing"/>.
		/// </summary>
		private sealed class SentState {
			public long LastTicks;
			public bool AnySent;
			public float High;
			public float? HighTotal;
		}

		public static bool Enabled {
			get {
				// Something can actually RECEIVE.
				ToolCallContext c = ToolCallContext.Current;
				return c is { ProgressToken: not null }
					&& (c.Server is not null || TestSink is not null);
			}
		}

		/// <summary>
		/// A notification of this call went out.
		/// </summary>
		public static bool SentInThisCall => ToolCallContext.Current?.ProgressSent ?? false;

		/// <summary>
		/// Reports a percentage (clamped into 0..100) through <see cref="Report"/>. Inside a
		/// <see cref="HoldFinal()"/> scope a final value is held instead of sent and flushed at the
		/// scope's end.
		/// </summary>
		public static void Percent(int percent, string message) {
			Report(Math.Max(0, Math.Min(100, percent)), 100, message);
		}

		/// <summary>
		/// Maps <c>Report(done, total, …)</c> onto the current segment, if any, and sends it.
		/// Progress never fails the tool call.
		/// </summary>
		public static void Report(double done, double? total, string message) {
			try {
				Segment? segment = CurrentSegment.Value;
				// Only a known total can be mapped; a report without one passes through unscaled
				// even inside a slice, since there is no fraction to place.
				if (segment is not null && total is double t) {
					done = Map(segment, done, t);
					// After mapping, the value is a position on the caller's 0..100 curve, so the
					// total becomes 100 for the final check in Send.
					total = 100;
				}
				Send(done, total, message);
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Maps <c>Report(done, total, …)</c> from this tool's own 0..total onto the caller's
		/// [<paramref name="from"/>, <paramref name="to"/>] (clamped into 0..100), nested inside any
		/// enclosing slice. Disposing restores the previous segment.
		/// </summary>
		public static IDisposable Within(double from, double to) {
			Segment? prev = CurrentSegment.Value;
			from = Math.Max(0, Math.Min(100, from));
			// To is never below from, so a reversed range collapses to a single point instead of
			// running backwards.
			to = Math.Max(from, Math.Min(100, to));
			// Nested slices compose: the new bounds are mapped through the enclosing slice, so
			// Within(0, 50) inside Within(50, 100) covers 50..75.
			CurrentSegment.Value = prev is null ? new(from, to) : new(Map(prev, from, 100), Map(prev, to, 100));
			return new RestoreSegment(prev);
		}

		/// <summary>
		/// Restarts the segment curve where this call already stands: the new segment begins at the
		/// highest value this call already sent (see <see cref="ContinueFrom"/>), capped at the current
		/// segment's end, and runs to that end. No-op before any send or without a call context.
		/// </summary>
		public static IDisposable ContinueAfterSent() {
			Segment? prev = CurrentSegment.Value;
			// Read the sent state under its lock, like Send.
			ToolCallContext? ctx = ToolCallContext.Current;
			if (ctx is null || !States.TryGetValue(ctx, out SentState? sent))
				return new RestoreSegment(prev);
			float high;
			float? highTotal;
			lock (sent) { if (!sent.AnySent) return new RestoreSegment(prev); high = sent.High; highTotal = sent.HighTotal; }
			double to = prev?.To ?? 100;
			double high100 = high;
			float? ht = highTotal;
			// The start is capped at the segment end so an already high mark can never push the
			// new segment past its own end.
			double floor = Math.Min(to, ContinueFrom(high100, ht is null ? null : ht.Value));
			// The start never falls below the enclosing segment's start either.
			CurrentSegment.Value = new(Math.Max(floor, prev?.From ?? 0), to);
			return new RestoreSegment(prev);
		}

		/// <summary>
		/// Where a continuing caller's progress begins after this call's own <paramref name="high"/>:
		/// the high value, or its fraction of <paramref name="total"/> scaled to 0..100 when that is
		/// higher. Clamped into 0..100.</summary>
		internal static double ContinueFrom(double high, double? total) {
			// A high of 5 against a total of 10 scales to 50; a zero or missing total leaves the
			// raw high.
			double scaled = total is > 0 ? 100 * high / total.Value : high;
			return Math.Max(0, Math.Min(100, Math.Max(high, scaled)));
		}

		/// <summary>
		/// Maps done/total (clamped into 0..1) onto [from, to]; an unknown or zero total maps to the end.
		/// </summary>
		internal static double MapInto(double from, double to, double done, double total)
			=> from + (to - from) * Math.Max(0, Math.Min(1, total > 0 ? done / total : 1));

		/// <summary>This call's own claim, mapped into a <see cref="Within"/> slice.</summary>
		private static double Map(Segment s, double done, double total)
			=> MapInto(s.From, s.To, done, total);

		/// <summary>
		/// Sends one notification to the call's progress token: a final value inside a hold is held
		/// instead, and values below the high-water mark or too soon after the last one are dropped.
		/// </summary>
		private static void Send(double done, double? total, string message) {
			try {
				ToolCallContext ctx = ToolCallContext.Current;
				if (ctx?.ProgressToken is not ProgressToken token)
					return;
				var server = ctx.Server;
				Action<ProgressToken, ProgressNotificationValue> sink = TestSink;
				if (server is null && sink is null)
					return;

				// A report is final once done reaches a known total; a report without a total is
				// never final and stays rate-limited.
				bool final = total is double t && done >= t;
				if (final) {
					FinalHold? hold = CurrentHold.Value;
					if (hold is not null) {
						// Within one hold only the largest final value survives; a lower one
						// arriving later is ignored.
						if (hold.Held is not { } held || done >= held.Done)
							hold.Held = (done, total, message);
						return;
					}
				}

				float value = (float)done;
				SentState state = States.GetValue(ctx, _ => new SentState());
				long now = Stopwatch.GetTimestamp();
				// The high mark and the timestamp are read and written under one lock, so
				// concurrent reports on one call cannot both pass the checks.
				lock (state) {
					// Equal values are dropped too, so a repeated report sends nothing even when
					// the spacing has passed.
					if (state.AnySent && value <= state.High)
						return;
					// Final values skip only the spacing check, not the high-water check.
					if (!final && state.AnySent && now - state.LastTicks < Spacing.TotalSeconds * Stopwatch.Frequency)
						return;
					state.AnySent = true;
					state.High = value;
					state.HighTotal = total.HasValue ? (float)total.Value : null;
					state.LastTicks = now;
				}
				// This is set before the actual send, so it records that a notification was
				// accepted, not that it was delivered.
				ctx.ProgressSent = true;

				ProgressNotificationValue notification = new() {
					Progress = value,
					Total = total.HasValue ? (float)total.Value : null,
					Message = message,
				};
				if (sink is not null) {
					sink(token, notification);
					return;
				}
				// The continuation observes a faulted send so its exception is not left
				// unobserved; the send itself is not awaited.
				server.NotifyProgressAsync(token, notification, null, default(CancellationToken)).ContinueWith(
					task => task.Exception,
					CancellationToken.None,
					TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously,
					TaskScheduler.Default);
			} catch (Exception) {
			}
		}

		/// <summary>
		/// One segment of the curve: maps a claim's own 0..total space onto [<c>From</c>, <c>To</c>]
		/// of the caller's.
		/// </summary>
		private sealed record Segment(double From, double To);

		/// <summary>
		/// Restores the previous segment.
		/// </summary>
		private sealed class RestoreSegment(Segment? previous) : IDisposable {
			public void Dispose() => CurrentSegment.Value = previous;
		}

		/// <summary>
		/// A hold scope's held final claim: a final report inside the scope overwrites
		/// <see cref="Held"/> unless it is lower, and the disposing end sends the held value.
		/// </summary>
		internal sealed class FinalHold {
			/// <summary>The (done, total, message) a final Report inside the scope holds.</summary>
			public (double Done, double? Total, string Message)? Held;
		}

		/// <summary>
		/// Holds this call's final progress off the wire (see <see cref="Percent"/>) until the
		/// returned scope is disposed; disposing it flushes any held value, so the scope's exit must
		/// precede the caller's completion.
		/// </summary>
		public static ProgressHold HoldFinal() {
			FinalHold? previous = CurrentHold.Value;
			FinalHold hold = new();
			CurrentHold.Value = hold;
			return new(previous, hold);
		}

		/// <summary>
		/// A hold scope: disposing it restores the enclosing hold and sends the held value, if any.
		/// </summary>
		public sealed class ProgressHold : IDisposable {
			private readonly FinalHold? _previous;
			private readonly FinalHold _hold;

			internal ProgressHold(FinalHold? previous, FinalHold hold) {
				_previous = previous;
				_hold = hold;
			}

			private bool _dropped;

			/// <summary>Discards the held value: disposing then sends nothing.</summary>
			public void Drop() => _dropped = true;

			private bool _disposed;

			public void Dispose() {
				// A second Dispose does nothing, so a held value is flushed at most once.
				if (_disposed) return;
				_disposed = true;
				// The enclosing hold is restored before the flush, so the held value goes to that
				// hold if there is one and is sent only by the outermost scope.
				CurrentHold.Value = _previous;
				if (!_dropped && _hold.Held is { } held) Send(held.Done, held.Total, held.Message);
			}
		}
	}
}
