using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Tekla.Structures.Model;

namespace TeklaMcpServer.Services;

/// <summary>
/// Funnels every work-plane switch through one lock: work runs on the global plane (or a
/// given local plane) and the previous plane is restored afterwards.
/// </summary>
public static class GlobalPlane {
	/// <summary>
	/// Per-thread nesting depths let CurrentMatrixToGlobal know whether this thread is already
	/// inside Run or WithLocalPlane.
	/// </summary>
	[ThreadStatic] private static int t_globalDepth;
	[ThreadStatic] private static int t_localDepth;

	private static Model? _lastModel;
	private static Tekla.Structures.Geometry3d.Matrix? _userMatrix;
	/// <summary>
	/// Environment.TickCount wraps, but the subtraction in int still gives the right elapsed time
	/// across the wrap.
	/// </summary>
	private static int _userMatrixTicks;

	private static readonly object PlaneSync = new();

	/// <summary>Holds the plane lock until the returned handle is disposed.</summary>
	internal static IDisposable HoldCurrentPlane() {
		// The lock stays held until PlaneHold is disposed; the caller must dispose it on the same
		// thread, because Monitor.Exit requires the owning thread.
		System.Threading.Monitor.Enter(PlaneSync);
		return new PlaneHold();
	}

	/// <summary>Runs the action on the global work plane, then restores the user's plane.</summary>
	public static T Run<T>(Model model, Func<T> action) {
		lock (PlaneSync) {
			return RunLocked(model, action);
		}
	}

	internal static void Bind(Model model) {
		_lastModel = model;
	}

	/// <summary>
	/// The current work plane's matrix to global, or null when coordinates are already
	/// global (inside <see cref="Run{T}"/>) or no model is bound. The user's plane is
	/// cached for a quarter of a second.
	/// </summary>
	internal static Tekla.Structures.Geometry3d.Matrix? CurrentMatrixToGlobal() {
		// Inside Run with no local plane nested, coordinates are already global, so no matrix is
		// needed.
		if (t_globalDepth > 0 && t_localDepth == 0)
			return null;
		Model? model = _lastModel;
		if (model is null)
			return null;
		lock (PlaneSync) {
			try {
				int now = Environment.TickCount;
				// Only the user's own plane is cached for 250 ms; a matrix read under a local
				// plane is returned but never stored.
				if (t_localDepth == 0 && _userMatrix is not null && now - _userMatrixTicks < 250)
					return _userMatrix;
				Tekla.Structures.Geometry3d.Matrix matrix =
					model.GetWorkPlaneHandler().GetCurrentTransformationPlane().TransformationMatrixToGlobal;
				if (t_localDepth == 0) {
					_userMatrix = matrix;
					_userMatrixTicks = now;
				}
				return matrix;
			} catch (Exception) {
				return null;
			}
		}
	}

	/// <summary>
	/// The caller must hold PlaneSync. The original plane is captured before the switch so the
	/// finally block can put it back.
	/// </summary>
	private static T RunLocked<T>(Model model, Func<T> action) {
		WorkPlaneHandler handler = model.GetWorkPlaneHandler();
		TransformationPlane original = handler.GetCurrentTransformationPlane();
		// When the switch fails, the action never runs, so nothing is read in the user's frame.
		if (!handler.SetCurrentTransformationPlane(new TransformationPlane()))
			throw new InvalidOperationException(
				"Tekla refused to switch to the global work plane (SetCurrentTransformationPlane returned false), " +
				"so nothing was done: coordinates would have been read or written in your current work plane. " +
				"Try again; if it persists, set the work plane to global in Tekla (Work plane > Set work plane to global).");
		t_globalDepth++;
		try {
			return action();
		} finally {
			t_globalDepth--;
			Restore(handler, original);
		}
	}

	/// <summary>Runs the action on the given local work plane, then restores the previous one.</summary>
	internal static T WithLocalPlane<T>(Model model, TransformationPlane local, string what, Func<T> action) {
		lock (PlaneSync) {
			return WithLocalPlaneLocked(model, local, what, action);
		}
	}

	private static T WithLocalPlaneLocked<T>(Model model, TransformationPlane local, string what, Func<T> action) {
		WorkPlaneHandler handler = model.GetWorkPlaneHandler();
		TransformationPlane previous = handler.GetCurrentTransformationPlane();
		if (!handler.SetCurrentTransformationPlane(local))
			throw new InvalidOperationException(
				$"Tekla refused to switch the work plane to {what} (SetCurrentTransformationPlane returned false), so it was not measured.");
		t_localDepth++;
		T result;
		try {
			result = action();
		} catch {
			t_localDepth--;
			TryRestoreLocal(handler, previous, what, out _);
			throw;
		}
		t_localDepth--;
		// After success, a failed restore throws, because later reads would be in the local frame.
		if (!TryRestoreLocal(handler, previous, what, out string? error))
			throw new WorkPlaneRestoreException(
				$"After measuring in {what}, Tekla did not restore the previous work plane ({error}); " +
				"every coordinate read after this would be in the wrong frame, so the operation was stopped.");
		return result;
	}

	private static bool TryRestoreLocal(WorkPlaneHandler handler, TransformationPlane previous, string what, out string? error) {
		try {
			if (handler.SetCurrentTransformationPlane(previous)) {
				error = null;
				return true;
			}
			error = "it returned false";
		} catch (Exception e) {
			error = "it threw: " + e.Message;
		}
		GlobalPlaneLog.Logger.LogWarning(
			"Restoring the work plane after measuring in {What} failed: {Error}.", what, error);
		return false;
	}

	private static void Restore(WorkPlaneHandler handler, TransformationPlane original) {
		try {
			if (!handler.SetCurrentTransformationPlane(original)) {
				GlobalPlaneLog.Logger.LogWarning(
					"Restoring the user's work plane after forcing the global plane returned false: Tekla may have been left on the global work plane.");
				// Sets the per-thread flag, so AttachRestoreWarning can add the warning to the
				// next result on this thread.
				GlobalPlaneLog.NoteRestoreFailure();
			}
		} catch (Exception e) {
			GlobalPlaneLog.Logger.LogWarning(e,
				"Restoring the user's work plane after forcing the global plane threw: Tekla may have been left on the global work plane.");
			GlobalPlaneLog.NoteRestoreFailure();
		}
	}

	private sealed class PlaneHold : IDisposable {
		private bool _done;

		public void Dispose() {
			// Makes Dispose idempotent, so a double dispose does not call Monitor.Exit twice.
			if (_done)
				return;
			_done = true;
			System.Threading.Monitor.Exit(PlaneSync);
		}
	}
}

/// <summary>The previous work plane could not be restored after a local-plane measurement.</summary>
public sealed class WorkPlaneRestoreException : InvalidOperationException {
	public WorkPlaneRestoreException(string message) : base(message) {
	}
}

/// <summary>
/// Notes a failed restore of the user's work plane on the current thread and attaches a
/// warning about it to the next tool result.
/// </summary>
public static class GlobalPlaneLog {
	public const string RestoreWarning =
		"WARNING: Tekla did not restore your work plane after this call, which forced the global plane; " +
		"Tekla may now be on the global work plane. Check it in Tekla (the action itself was done as reported).";

	[ThreadStatic] private static bool t_restoreFailed;

	public static ILogger Logger { get; set; } = NullLogger.Instance;

	internal static void NoteRestoreFailure() {
		t_restoreFailed = true;
	}

	public static void Reset() {
		t_restoreFailed = false;
	}

	/// <summary>Adds the restore warning to the result's Warnings list, or else appends it to its Message.</summary>
	public static T AttachRestoreWarning<T>(T result) {
		if (!t_restoreFailed)
			return result;
		// The flag is cleared even for a null result, so one failure warns at most once.
		t_restoreFailed = false;
		if (result is null)
			return result;
		try {
			Type type = result.GetType();
			// A List<string> Warnings property is preferred; otherwise a writable string Message
			// gets the warning appended after a space.
			if (type.GetProperty("Warnings", BindingFlags.Instance | BindingFlags.Public)?.GetValue(result)
			    is List<string> warnings) {
				warnings.Add(RestoreWarning);
				return result;
			}
			PropertyInfo? message = type.GetProperty("Message", BindingFlags.Instance | BindingFlags.Public);
			if (message is not null && message.CanWrite && message.PropertyType == typeof(string)) {
				string? text = message.GetValue(result) as string;
				message.SetValue(result, string.IsNullOrEmpty(text) ? RestoreWarning : text + " " + RestoreWarning);
			}
		} catch (Exception e) {
			Logger.LogWarning(e, "Could not add the work-plane restore warning to the tool result.");
		}
		return result;
	}
}
