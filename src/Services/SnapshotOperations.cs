using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Tekla.Structures.Drawing;
using Tekla.Structures.Model;
using TeklaMcpServer.Models;
using Color = Tekla.Structures.Model.UI.Color;
using Drawing = Tekla.Structures.Drawing.Drawing;
using ModelObject = Tekla.Structures.Model.ModelObject;
using ModelObjectVisualization = Tekla.Structures.Model.UI.ModelObjectVisualization;
using ModelViewEnumerator = Tekla.Structures.Model.UI.ModelViewEnumerator;
using Part = Tekla.Structures.Model.Part;
using SnapshotSettings = Tekla.Structures.Model.UI.SnapshotSettings;
using View = Tekla.Structures.Model.UI.View;
using ViewHandler = Tekla.Structures.Model.UI.ViewHandler;

namespace TeklaMcpServer.Services;

/// <summary>
/// Pictures Tekla draws itself and hands back as bytes: bitmaps of model views and of drawings.
/// <para>
/// Model views are pictured with View.CreateSnapshot, either an open view as the user framed it or
/// a temporary view created, shown and deleted for the call. Drawings are printed to image files by
/// Tekla's drawing printer; a drawing open in the editor is saved and closed first and reopened
/// afterwards.
/// </para>
/// </summary>
internal static class SnapshotOperations
{
	/// <summary>Pixels per paper mm of Tekla's image print at the sheet's own size (144 dpi).</summary>
	public const double DpmPxPerMm = 5.669291338582678;

	/// <summary>Sheet resolution aimed at when a view or region is cropped: 8 px per paper mm.</summary>
	public const double CropPxPerPaperMm = 24.0 / 3.0;

	/// <summary>Slack kept around a view's frame when cropping the sheet to a view.</summary>
	public const double ViewCropMarginMm = 10.0;

	/// <summary>The sentence appended to the message of an existing view shown as the user framed it.</summary>
	public const string NamedViewFraming = "An existing view is shown as the user framed it (grids and empty work area included);"
	                                       + " to frame given parts pass guids (a temporary view, grid lines off, optional azimuth and elevation),"
	                                       + " or fit the view to its parts with obdedor_fit_work_area.";

	/// <summary>Interval between two model snapshots when checking that Tekla has finished drawing the view.</summary>
	private const int SettleIntervalMs = 300;

	/// <summary>Most snapshots taken while waiting for the view to stop changing (about 1.5 s at most extra).</summary>
	private const int MaxSettleShots = 6;

	/// <summary>Fraction of pixels that may differ between the last two snapshots for the view to count as settled.</summary>
	private const double SettledFraction = 0.0005;

	/// <summary>Highest Tekla colour transparency value at which a part counts as hidden by the hidden-part warning.</summary>
	private const double HiddenTransparency = 0.05;

	public static SnapshotPayload<ViewSnapshotInfoDto> SnapshotView(Model model, string? viewName, ValidatedModelView? temporary, int widthPx, bool whiteBackground, ILogger logger)
	{
		// The timer covers the whole call, including the settle retries and image processing, and
		// is reported as the total time.
		var timer = Stopwatch.StartNew();
		// Clears leftover temp images from earlier calls before this one writes new ones.
		SnapshotImaging.CleanOld();
		var warnings = new List<string>();
		// With guids the request goes to a temporary view, and any open view or viewName is not
		// consulted.
		if (temporary is not null)
			return SnapshotTemporary(model, temporary, widthPx, whiteBackground, warnings, timer, logger);
		// Only open views can be snapshot, so the name lookup and the error listing use the
		// visible views, not every view.
		var visible = ReadViews(ViewHandler.GetVisibleViews());
		View? view;
		string viewOrigin;
		if (viewName is null)
		{
			// Falls back to the first open view when Tekla reports no active one; with none open
			// the caller is pointed to the guids route.
			view = ViewHandler.GetActiveView() ?? visible.FirstOrDefault()
				?? throw new ArgumentException("No model view is open in Tekla; open one, or pass guids to frame parts in a temporary view.");
			viewOrigin = "active";
		}
		else
		{
			// An exact name match wins over a case-insensitive one, so two views differing only in
			// case resolve to the exact spelling. Names are trimmed before comparing, but the
			// requested name is not.
			view = visible.FirstOrDefault(v => string.Equals(v.Name?.Trim(), viewName, StringComparison.Ordinal))
				?? visible.FirstOrDefault(v => string.Equals(v.Name?.Trim(), viewName, StringComparison.OrdinalIgnoreCase))
				?? throw new ArgumentException(UnknownViewMessage(viewName, visible));
			viewOrigin = "named";
		}
		// justChanged is false: an open view the user framed has no pending repaint, so a single
		// shot is taken and counted as stable.
		var settled = SnapSettled(view, widthPx, whiteBackground, warnings, justChanged: false)
			?? throw new InvalidOperationException($"Tekla did not write a snapshot of the view '{view.Name}' (View.CreateSnapshot returned false or wrote no file).");
		var first = settled.Shot;
		// No crop is applied here; Process scales the slightly wider snapshot down to widthPx.
		var shot = SnapshotImaging.Process(first.Png, null, widthPx);
		WarnIfNearlyEmpty(shot.Png, warnings, "parts may lie outside the view work area or beyond its view depth; obdedor_get_views counts them and obdedor_fit_work_area fits both");
		var info = new ViewSnapshotInfoDto(true,
			$"Snapshot of the model view '{view.Name?.Trim()}' as Tekla shows it (its camera, zoom, representation and filter): {shot.Width} x {shot.Height} px. "
			+ $"This is the screen rendering, not a measurement: read coordinates and sizes with the geometry tools. {NamedViewFraming}",
			view.Name?.Trim() ?? string.Empty, TryId(view), viewOrigin,
			shot.Width, shot.Height, first.Width, first.Height, shot.Png.Length, first.Ms, timer.ElapsedMilliseconds,
			whiteBackground, null, null, warnings, settled.Shots, settled.Stable, DescribeSettings(view, null));
		logger.LogInformation("obdedor_snapshot_view: '{View}' {W}x{H} px, {Bytes} bytes, {Ms} ms.", view.Name, shot.Width, shot.Height, shot.Png.Length, timer.ElapsedMilliseconds);
		return new SnapshotPayload<ViewSnapshotInfoDto>(shot.Png, info, warnings);
	}

	/// <summary>
	/// Creates a temporary view, opens it, applies the 3D camera, snapshots it and always deletes
	/// it again, restoring the previously active view when one can be restored.
	/// </summary>
	private static SnapshotPayload<ViewSnapshotInfoDto> SnapshotTemporary(Model model, ValidatedModelView request, int widthPx, bool whiteBackground, List<string> warnings, Stopwatch total, ILogger logger)
	{
		// Failures simply leave restoration off.
		View? previous = null;
		// Read before the temporary view is opened, because ShowView makes the new view active.
		try { previous = ViewHandler.GetActiveView(); }
		catch (Exception) { }
		var created = false;
		var shown = false;
		var deleted = false;
		string? restoredFrom = null;
		string? showNote = null;
		string? describeSettings = null;
		SettledShot? settled = null;
		int? id = null;
		View view;
		try
		{
			var result = ModelViewOperations.Create(model, request, logger, out var plan);
			created = result.Created;
			// The hint about creating the view with show=true is dropped, because this path always
			// opens the view itself; every other creation warning is kept under a "Temporary
			// view:" prefix.
			warnings.AddRange((result.Warnings ?? Array.Empty<string>())
				.Where(w => w != "Tekla applies a 3D view's camera only while the view is open, and it was not opened: it may open looking straight down. Create it with show=true, or take obdedor_snapshot_view with guids for a picture.")
				.Select(w => $"Temporary view: {w}"));
			// The view is looked up again by exact name, because the later steps need the UI view
			// object rather than the creation result.
			view = FindByName(request.Name)
				?? throw new InvalidOperationException($"The temporary view '{request.Name}' was created but is not listed by ViewHandler.GetAllViews().");
			id = TryId(view);
			shown = ViewHandler.ShowView(view);
			showNote = shown ? "Opened in Tekla for the snapshot and closed again by deleting it." : "ShowView returned false.";
			// The camera is applied only after ShowView succeeds, because Tekla applies a 3D
			// camera only to an open view. Other directions keep the framing they were created
			// with.
			if (shown && request.Direction == "3d")
			{
				if (plan is not null)
				{
					var viewPlan = plan;
					var openedView = view;
					// Runs in the global plane so that the planned axes and bounds are read in
					// global coordinates; the plan is then compared with what Tekla applied and
					// any mismatch becomes a warning.
					GlobalPlane.Run<bool>(model, () =>
					{
						bool applied = ModelViewOperations.Apply3dCamera(openedView, viewPlan.SendDepth, warnings, viewPlan.SendAxisX, viewPlan.SendAxisY, viewPlan.SendMin, viewPlan.SendMax, request.Camera, request.HideGrids);
						ModelViewOperations.CheckAgainstPlan(openedView, viewPlan, warnings);
						return applied;
					});
				}
				else
				{
					// With no plan, the depth is derived from the created view's work area, with
					// MinPoint passed as the centre and MaxPoint as the far point.
					var workArea = result.View?.WorkArea;
					var center = workArea is null ? null : (Vec3?)Vec3.From(workArea.MinPoint);
					var far = workArea is null ? null : (Vec3?)Vec3.From(workArea.MaxPoint);
					var depth = ModelViewPlanner.Depth3d(center, far);
					GlobalPlane.Run<bool>(model, () => ModelViewOperations.Apply3dCamera(view, depth, warnings, null, null, null, null, request.Camera, request.HideGrids));
				}
			}
			describeSettings = DescribeSettings(view, result.View?.SettingsFrom);
			WarnHiddenParts(model, request, warnings);
			// justChanged is true: the view was just opened and its camera changed, so the first
			// snapshot may still show the previous camera.
			settled = SnapSettled(view, widthPx, whiteBackground, warnings, justChanged: true);
		}
		finally
		{
			// The view is part of the model and must not survive the call, whatever the outcome.
			try
			{
				// Found by name again rather than reusing view, so a view that has already gone
				// counts as deleted. Deletion counts only when a second lookup no longer finds the
				// view.
				var doomed = FindByName(request.Name);
				deleted = doomed is null || (doomed.Delete() && FindByName(request.Name) is null);
				if (!deleted)
					warnings.Add($"The temporary view '{request.Name}' could NOT be deleted; delete it with obdedor_manage_model_views (action=delete).");
			}
			catch (Exception ex)
			{
				warnings.Add($"Deleting the temporary view '{request.Name}' threw: {ex.Message}; delete it with obdedor_manage_model_views (action=delete).");
			}
			// The active view is restored only when this call opened the temporary view; otherwise
			// nothing was changed.
			if (shown && previous is not null)
			{
				try { restoredFrom = ViewHandler.SetActiveView(previous) ? previous.Name?.Trim() : null; }
				catch (Exception) { /* the view closed meanwhile: nothing to restore */ }
			}
		}
		// Checked after the finally block, so the view is deleted even when no snapshot was
		// written, and the error states whether it was.
		if (settled is null)
			throw new InvalidOperationException($"Tekla did not write a snapshot of the temporary view '{request.Name}' (View.CreateSnapshot returned false or wrote no file). "
			                                    + (deleted ? "The temporary view was deleted." : "The temporary view could not be deleted."));
		var first = settled.Shot;
		var shot = SnapshotImaging.Process(first.Png, null, widthPx);
		WarnIfNearlyEmpty(shot.Png, warnings, "the temporary view may not show the parts (see the other warnings)");
		var temporaryInfo = new SnapshotTemporaryViewDto(request.Name, request.Direction, created, deleted, shown, showNote, request.Camera?.Description, request.HideGrids);
		var info = new ViewSnapshotInfoDto(true,
			$"Snapshot of {request.Guids?.Count ?? 0} object(s) framed in a temporary '{request.Direction}' view ({shot.Width} x {shot.Height} px"
			+ (request.Camera is null ? string.Empty : $", {request.Camera.Description}")
			+ (request.HideGrids ? ", grid lines off" : string.Empty) + "), "
			+ (deleted ? "deleted again. " : "which could NOT be deleted (see warnings). ")
			+ "It shows every part in the objects' box that the view settings show, not only the given ones; Tekla's rendering, not a measurement.",
			request.Name, id, "temporary", shot.Width, shot.Height, first.Width, first.Height, shot.Png.Length, first.Ms, total.ElapsedMilliseconds,
			whiteBackground, temporaryInfo, restoredFrom, warnings, settled.Shots, settled.Stable, describeSettings);
		logger.LogInformation("obdedor_snapshot_view: temporary view '{View}' {W}x{H} px, deleted={Deleted}, {Ms} ms.", request.Name, shot.Width, shot.Height, deleted, total.ElapsedMilliseconds);
		return new SnapshotPayload<ViewSnapshotInfoDto>(shot.Png, info, warnings);
	}

	/// <summary>A nearly blank picture gets a warning: the named cause is the usual one, and the right countermeasure named next to it.</summary>
	private static void WarnIfNearlyEmpty(byte[] png, List<string> warnings, string why)
	{
		try
		{
			double fraction = SnapshotImaging.InkFraction(png);
			// Below 0.5 % inked pixels, for example fewer than 3,600 pixels of a 1200 x 600
			// picture, the image counts as nearly blank.
			if (fraction < 0.005)
				warnings.Add($"The picture is nearly empty ({(fraction * 100.0).ToString("0.##", CultureInfo.InvariantCulture)} % of the pixels differ from the background): {why}.");
		}
		catch (Exception) { /* inked-ness unreadable: nothing reliable to warn about */ }
	}

	/// <summary>
	/// The effective view filter and representation, read back from the view — what actually shows
	/// in the picture when a caller asked for a settings-copy or an explicit one.
	/// </summary>
	private static string DescribeSettings(View view, string? copiedFrom)
	{
		string filter;
		string representation;
		try
		{
			filter = Quoted(view.ViewFilter);
			representation = Quoted(view.CurrentRepresentation);
		}
		catch (Exception)
		{
			return "not readable";
		}
		return $"view filter {filter}, representation {representation}"
		       + (copiedFrom is null ? string.Empty : $", copied from the open view '{copiedFrom}'");
	}

	/// <summary>
	/// Warns when a part framed by guids is hidden in the picture although the listing and the
	/// geometry see it: a temporary visibility state, or a fully transparent entry in Tekla's object
	/// representation.
	/// </summary>
	private static void WarnHiddenParts(Model model, ValidatedModelView request, List<string> warnings)
	{
		// Lists at most 15 ids. For 20 hidden parts it gives the first 15 and "and 5 more".
		static string Sample(List<string> ids) => string.Join(", ", ids.Take(15)) + (ids.Count > 15 ? $" and {ids.Count - 15} more" : string.Empty);

		List<Part> parts;
		// The same part lookup that framed the view, so the warning covers exactly the parts in
		// the picture.
		try { parts = ModelViewOperations.AroundParts(model, request.Guids, new(), new()); }
		catch (Exception) { return; /* part lookup failed: nothing reliable to warn about */ }
		var temporary = new HashSet<int>();
		try
		{
			// Parts whose temporary colour is at or below HiddenTransparency are hidden for now. A
			// part found here skips the representation check and is reported only once.
			foreach (var entry in ModelObjectVisualization.GetAllTemporaryColored())
				if (entry.Value is { Transparency: <= HiddenTransparency })
					temporary.Add(entry.Key.ID);
		}
		catch (Exception) { /* the representation check may still work */ }
		var hiddenTemporarily = new List<string>();
		var hiddenPermanently = new List<string>();
		foreach (var part in parts)
		{
			var id = part.Identifier.ID;
			if (temporary.Contains(id))
			{
				hiddenTemporarily.Add(id.ToString(CultureInfo.InvariantCulture));
				continue;
			}
			try
			{
				var representation = new Color();
				// GetRepresentation must report success before its colour counts; a false return
				// leaves the part unreported.
				if (ModelObjectVisualization.GetRepresentation(part, ref representation) && representation.Transparency <= HiddenTransparency)
					hiddenPermanently.Add(id.ToString(CultureInfo.InvariantCulture));
			}
			catch (Exception) { /* representation unreadable for this part: no warning for it */ }
		}
		if (hiddenTemporarily.Count > 0)
			warnings.Add($"{hiddenTemporarily.Count} of the {parts.Count} framed part(s) are hidden by a temporary visibility state in Tekla, so the picture does not show them: {Sample(hiddenTemporarily)}. obdedor_sketch draws them from their solids.");
		if (hiddenPermanently.Count > 0)
			warnings.Add($"{hiddenPermanently.Count} of the {parts.Count} framed part(s) are fully transparent in Tekla's object representation, so the picture does not show them: {Sample(hiddenPermanently)}. obdedor_sketch draws them from their solids.");
	}

	/// <summary>
	/// Takes a snapshot of the view. For a view opened or changed just before the call, snapshots are
	/// repeated every SettleIntervalMs (at most MaxSettleShots) until two in a row differ by no more
	/// than SettledFraction of their pixels; a warning is added when they never agree.
	/// </summary>
	/// <param name="justChanged">True when the view was opened or re-parameterised just before this call (temporary views), i.e. a repaint is already pending and the second snapshot is certain to pay for itself.</param>
	private static SettledShot? SnapSettled(View view, int widthPx, bool whiteBackground, List<string> warnings, bool justChanged)
	{
		// A failed first snapshot returns null at once and no retries are made; callers turn that
		// into an error.
		var first = Snap(view, widthPx, whiteBackground);
		if (first is null) return null;
		if (!justChanged)
			return new SettledShot(first, 1, true);
		// The first of two: never keep it without checking, it may show the previous camera.
		int shots = 1;
		long ms = first.Ms;
		var shot = first;
		double change = 1.0;
		// At most MaxSettleShots snapshots in total, that is five retries 300 ms apart, about 1.5
		// s of waiting plus snapshot time.
		while (shots < MaxSettleShots)
		{
			Thread.Sleep(SettleIntervalMs);
			var next = Snap(view, widthPx, whiteBackground);
			// A failed retry stops the loop; with only the first shot taken, shots stays 1 and the
			// "only one snapshot" warning is given.
			if (next is null) break;
			shots++;
			ms += next.Ms;
			// Each shot is compared with the one just before it, not with the first, so a view
			// that is still changing keeps the loop running.
			try { change = SnapshotImaging.ChangedFraction(shot.Png, next.Png); }
			catch (Exception) { change = 1.0; } // never fail on a dimension difference: it compares as changed and the retries run out
			shot = next;
			if (change <= SettledFraction)
				return new SettledShot(shot with { Ms = ms }, shots, true);
		}
		string why = shots < 2
			? "Only one snapshot could be taken, so it is not known whether Tekla had finished drawing the view; parts may be missing. Take it again."
			: $"Tekla was still drawing the view: {(change * 100.0).ToString("0.##", CultureInfo.InvariantCulture)} % of the pixels changed between the last two of {shots} "
			  + $"snapshots {SettleIntervalMs} ms apart, so parts may be missing from the picture. Take it again.";
		warnings.Add(why);
		return new SettledShot(shot with { Ms = ms }, shots, false);
	}

	private static Shot? Snap(View view, int widthPx, bool whiteBackground)
	{
		var path = SnapshotImaging.NewTempPath("view", ".png");
		var timer = Stopwatch.StartNew();
		try
		{
			// Width passed to SnapshotSettings is widthPx scaled by 25.4/72, rounded up, plus one.
			// For widthPx 1200 that gives ceil(423.33) + 1 = 425.
			int width = (int)Math.Ceiling(widthPx * 25.4 / 72.0) + 1; // a touch wide, trimmed by Process
			var settings = new SnapshotSettings { Width = width, WhiteBG = whiteBackground ? 1 : 0, UseSmoothLines = 1 };
			bool written = view.CreateSnapshot(path, settings, true);
			timer.Stop();
			// Both the return value and the file are checked, because either alone has been taken
			// as a failure.
			if (!written || !File.Exists(path)) return null;
			var png = SnapshotImaging.ReadAndDelete(path);
			var size = SnapshotImaging.SizeOf(png);
			return new Shot(png, size.Width, size.Height, timer.ElapsedMilliseconds);
		}
		finally
		{
			// Runs even on success; ReadAndDelete has already removed the file, so this covers the
			// exception path.
			SnapshotImaging.TryDelete(path);
		}
	}

	private static List<View> ReadViews(ModelViewEnumerator enumerator)
	{
		var views = new List<View>();
		while (enumerator.MoveNext())
			if (enumerator.Current is View current)
				views.Add(current);
		return views;
	}

	/// <summary>
	/// Exact, untrimmed, case-sensitive match, because the temporary view's name is the one this
	/// code chose.
	/// </summary>
	private static View? FindByName(string name) => ReadViews(ViewHandler.GetAllViews()).FirstOrDefault(v => string.Equals(v.Name, name, StringComparison.Ordinal));

	/// <summary>The view's identifier; null when unreadable.</summary>
	private static int? TryId(View view)
	{
		try { return view.Identifier.ID; }
		catch (Exception) { return null; }
	}

	/// <summary>Names an open view with its listing spelling; a name that exists but is closed gets the open-it-in-Tekla hint.</summary>
	private static string UnknownViewMessage(string name, List<View> visible)
	{
		// Uses every view, open or not, to tell "closed" apart from "nonexistent"; this check is
		// case-insensitive.
		bool closed = ReadViews(ViewHandler.GetAllViews()).Any(v => string.Equals(v.Name?.Trim(), name, StringComparison.OrdinalIgnoreCase));
		return (closed
			       ? $"The view '{name}' exists but is not open in Tekla; only open views can be snapshot. Open it in Tekla, or pass guids to frame parts in a temporary view."
			       : $"No open model view is named '{name}'.") + $" Open views: {(visible.Count == 0 ? "none" : string.Join(", ", visible.Select(v => $"'{v.Name?.Trim()}'")))}.";
	}

	// ------------------------------------------------------------------ drawings

	public static SnapshotPayload<DrawingSnapshotInfoDto> SnapshotDrawing(DrawingHandler handler, string modelPath, ParsedDrawingHandle? handle, int? viewId, SheetRegion? region,
		int widthPx, bool blackAndWhite, bool allowCloseOpenDrawing, ILogger logger)
	{
		var timer = Stopwatch.StartNew();
		SnapshotImaging.CleanOld();
		var warnings = new List<string>();
		// Read before any resolution, because an open drawing must be saved and closed before
		// Tekla's printer runs.
		var active = handler.GetActiveDrawing();
		Drawing drawing;
		string handleText;
		if (handle is not null)
		{
			var context = DrawingIndex.BeginCall(handler, modelPath);
			drawing = DrawingIndex.Resolve(context, handle.Value);
			handleText = handle.Value.Handle;
		}
		else
		{
			drawing = active ?? throw new ArgumentException("No drawing is open in the drawing editor: pass a drawingHandle (from obdedor_find_drawings).");
			// Without a handle the open drawing is the target, and its handle is built from the
			// model path so that the print cache keys match handle-based calls.
			handleText = DrawingHandles.Format(DrawingHandles.ComputeModelKey(modelPath), DrawingIndex.GetId(drawing));
		}
		string? mark = Try(() => drawing.Mark);
		// Refuses by default, because the printer closes the editor without saving; only an
		// explicit opt-in allows this call to save and close the drawing.
		if (active is not null && !allowCloseOpenDrawing)
			throw new ArgumentException($"refused: a drawing ('{Try(() => active.Mark)}') is open in the drawing editor. Tekla's printer, which renders the snapshot, closes the editor WITHOUT saving. "
			                            + "Save and close it first (obdedor_active_drawing action=close, which saves), or pass allowCloseOpenDrawing=true: the open drawing is then SAVED, closed, printed from and reopened.");
		SnapshotOpenDrawingDto? openInfo = null;
		SnapshotPayload<DrawingSnapshotInfoDto>? shoot = null;
		Drawing? reopen = null;
		bool saved = false;
		bool closed = false;
		if (active is not null)
		{
			// Order: save, then close, then remember the drawing for reopening. Each failure
			// throws before anything is printed, so a drawing that was not closed is never
			// reopened.
			saved = handler.SaveActiveDrawing();
			if (!saved)
				throw new InvalidOperationException($"SaveActiveDrawing returned false for the open drawing '{Try(() => active.Mark)}'; nothing was printed and the drawing is still open.");
			closed = handler.CloseActiveDrawing(true);
			if (!closed)
				throw new InvalidOperationException($"The open drawing '{Try(() => active.Mark)}' was saved but CloseActiveDrawing returned false; nothing was printed.");
			reopen = active;
		}
		// The baseline of stored properties is read after the save, so the save's own modification
		// date does not show up as a change made by printing. When the re-read fails, the
		// in-memory values are used.
		var before = Reread(drawing, warnings) ?? ReadStored(drawing);
		try
		{
			double sheetWidth = drawing.Layout.SheetSize.Width;
			double sheetHeight = drawing.Layout.SheetSize.Height;
			DrawingBoxDto? crop = null;
			string? cropWhat = null;
			// A caller region applies only when no view is asked for.
			if (viewId is null && region is not null)
			{
				// Corners may come in any order; they are sorted, and a region that overlaps the
				// sheet is clipped to it rather than rejected.
				double x1 = Math.Min(region.X1, region.X2), x2 = Math.Max(region.X1, region.X2);
				double y1 = Math.Min(region.Y1, region.Y2), y2 = Math.Max(region.Y1, region.Y2);
				if (x2 <= 0 || y2 <= 0 || x1 >= sheetWidth || y1 >= sheetHeight)
					throw new ArgumentException(FormattableString.Invariant($"region lies outside the sheet, which is {sheetWidth:0.#} x {sheetHeight:0.#} mm (x 0..{sheetWidth:0.#}, y 0..{sheetHeight:0.#}, origin bottom left)."));
				crop = new DrawingBoxDto("sheet", null, R1(Math.Max(0.0, x1)), R1(Math.Max(0.0, y1)), R1(Math.Min(sheetWidth, x2)), R1(Math.Min(sheetHeight, y2)));
			}
			string printSource = "sheet size";
			DotPrintPaperSize? forcedPaper = null;
			// A cropped view or region is printed from a larger paper so that it reaches up to
			// CropPxPerPaperMm per sheet mm; the whole sheet is printed at its own size.
			double promote = viewId is not null ? CropPxPerPaperMm / DpmPxPerMm : 1.0;
			if (crop is not null)
			{
				double cropPxWidth = (crop.MaxX - crop.MinX) * DpmPxPerMm;
				double cropPxHeight = (crop.MaxY - crop.MinY) * DpmPxPerMm;
				// For a region, the factor is the smallest of: widthPx over the crop's width in
				// print pixels, 1600 over its height, and the 1.411 cap. A 100 x 50 mm region at
				// widthPx 1200 gives min(1200/566.9, 1600/283.5, 1.411) = 1.411.
				promote = Math.Min(Math.Min((double)widthPx / Math.Max(cropPxWidth, 1.0), 1600.0 / Math.Max(cropPxHeight, 1.0)), CropPxPerPaperMm / DpmPxPerMm);
			}
			// Factors up to 1.05 print at sheet size, since a larger paper would gain almost
			// nothing.
			if (promote > 1.05)
			{
				// Chooses the smallest ISO paper whose long side covers the promoted sheet. An A3
				// sheet, 420 mm long, times 1.411 gives 593 mm, which fits A2 (594 mm).
				int paper = (int)Math.Ceiling(Math.Max(sheetWidth, sheetHeight) * promote);
				if (paper <= 594) { forcedPaper = DotPrintPaperSize.A2; printSource = "A2"; }
				else if (paper <= 841) { forcedPaper = DotPrintPaperSize.A1; printSource = "A1"; }
				else { forcedPaper = DotPrintPaperSize.A0; printSource = "A0"; }
				// A sheet whose long side is 1188 mm or more is already A0-sized; forcing A0 gains
				// nothing, so it prints at its own size.
				if (Math.Max(sheetWidth, sheetHeight) >= 1188.0) { forcedPaper = null; printSource = "sheet size (already A0)"; }
			}
			// The sheet resolution actually reachable for this print: the long side of the paper
			// printed from at DpmPxPerMm, spread over the sheet's longer side.
			double longSide = Math.Max(sheetWidth, sheetHeight);
			// The constants are the long sides of A2, A1 and A0 (594, 841 and 1189 mm) at 5.669 px
			// per mm. An A3 sheet printed on A2 gives 3367.6 / 420 = 8.02 px per sheet mm.
			double outPxPerMm = forcedPaper switch
			{
				DotPrintPaperSize.A2 => 3367.559055118111 / longSide,
				DotPrintPaperSize.A1 => 4767.874015748032 / longSide,
				DotPrintPaperSize.A0 => 6740.787401574804 / longSide,
				_ => DpmPxPerMm,
			};
			// Built from the baseline read after the save, so it matches the version under which
			// the previous call cached its print.
			string version = CacheVersion(before, sheetWidth, sheetHeight);
			// An earlier print of the unchanged drawing is reused when it nearly reaches the
			// resolution this print would; the stored-property version keeps it from ever serving
			// an edited drawing.
			var cachedPrint = SnapshotPrintCache.Find(handleText, version, blackAndWhite, outPxPerMm * 0.98);
			string? printNote = null;
			Stopwatch printTimer = new();
			byte[] image;
			if (cachedPrint is not null)
			{
				image = cachedPrint.Png;
				printSource = cachedPrint.Paper;
				printNote = FormattableString.Invariant($"Reused Tekla's print of this drawing from {(DateTime.UtcNow - cachedPrint.At).TotalSeconds:0} s ago (nothing stored on the drawing has changed since); no new print.");
			}
			else
			{
				image = PrintToPng(handler, drawing, mark, blackAndWhite, forcedPaper, printTimer, warnings);
			}
			if (viewId is not null)
			{
				int id = viewId.Value;
				(crop, cropWhat) = SnapshotPrintCache.FindFrame(handleText, version, id)
					?? ReadViewFrame(handler, drawing, id, warnings);
			}
			var size = SnapshotImaging.SizeOf(image);
			// The smaller of the two ratios is taken, so pxPerMm holds across the whole sheet even
			// when the print's aspect ratio differs slightly from the sheet's.
			double pxPerMm = Math.Min(size.Width / sheetWidth, size.Height / sheetHeight);
			System.Drawing.Rectangle? cropPixels = crop is null ? null : SnapshotImaging.SheetRegionToPixels(crop.MinX, crop.MinY, crop.MaxX, crop.MaxY, sheetWidth, sheetHeight, size.Width, size.Height);
			if (crop is not null && cropPixels is null)
				throw new InvalidOperationException("The crop region maps to no pixels of the printed sheet.");
			var processed = SnapshotImaging.Process(image, cropPixels, widthPx);
			// Printing must not modify the drawing: what it stores is read again and compared.
			var after = Reread(drawing, warnings);
			var changes = after is null ? new List<DrawingStoredChangeDto>() : Diff(before, after);
			if (changes.Count > 0)
				warnings.Add("Printing changed what the drawing stores: " + string.Join("; ", changes.Select(c => $"{c.Property} '{c.Before}' -> '{c.After}'")) + ".");
			// Cached under the version the drawing now stores, so a later snapshot of the unchanged
			// drawing serves the same PNG instead of paying for a new print.
			if (after is not null)
			{
				string storedVersion = CacheVersion(after, sheetWidth, sheetHeight);
				// A reused print is not stored again, but a newly read frame is, under the version
				// read after the print.
				if (cachedPrint is null)
					SnapshotPrintCache.Add(new SnapshotPrintCache.Print(handleText, storedVersion, blackAndWhite, pxPerMm, printSource, image, DateTime.UtcNow));
				if (viewId is int cachedView && crop is not null)
					SnapshotPrintCache.AddFrame(handleText, storedVersion, cachedView, crop, cropWhat);
			}
			string what = crop is null ? "the whole sheet" : viewId is not null ? $"view {viewId} '{cropWhat}' (+{ViewCropMarginMm:0} mm)" : "the region";
			string message = FormattableString.Invariant($"Drawing '{mark}' {(printNote is null ? "printed by Tekla" : "from Tekla's earlier print")} to an image ({size.Width} x {size.Height} px, {pxPerMm:0.##} px per paper mm) and {what} returned at {processed.Width} x {processed.Height} px ")
			                 + FormattableString.Invariant($"({pxPerMm * processed.Scale:0.##} px per paper mm). Sheet coordinates: paper mm from the bottom-left corner, {sheetWidth:0.#} x {sheetHeight:0.#}.")
			                 + (printNote is null ? string.Empty : " " + printNote);
			var info = new DrawingSnapshotInfoDto(true, message, handleText, mark, Try(() => drawing.Name), drawing.GetType().Name,
				sheetWidth, sheetHeight, size.Width, size.Height, Math.Round(pxPerMm, 3), printSource, viewId, cropWhat, crop,
				processed.Width, processed.Height, Math.Round(pxPerMm * processed.Scale, 3), processed.Png.Length,
				printTimer.ElapsedMilliseconds, timer.ElapsedMilliseconds, blackAndWhite, null, changes, warnings, printNote);
			logger.LogInformation("obdedor_snapshot_drawing: '{Mark}' {W}x{H} px ({What}), print {Print} ms{Reused}, total {Ms} ms, stored changes {Changes}.",
				mark, processed.Width, processed.Height, what, printTimer.ElapsedMilliseconds, printNote is null ? string.Empty : " (reused)", timer.ElapsedMilliseconds, changes.Count);
			shoot = new SnapshotPayload<DrawingSnapshotInfoDto>(processed.Png, info, warnings);
		}
		finally
		{
			// Reopening runs whether printing succeeded or threw, so the user's drawing is never
			// left closed without a report.
			if (reopen is not null)
			{
				// A failed reopen is reported in openInfo (and named in the tool message), not thrown.
				bool reopenOk = false;
				try { reopenOk = DrawingWrites.Activate(handler, reopen, true); }
				catch (Exception ex) { warnings.Add($"Reopening the drawing '{Try(() => reopen.Mark)}' threw: {ex.Message}. Open it again with obdedor_active_drawing action=open."); }
				openInfo = new SnapshotOpenDrawingDto(Try(() => reopen.Mark) ?? "?", saved, closed, reopenOk,
					reopenOk
						? "The drawing that was open was saved (which updates its modification date), closed for the print and reopened."
						: "The drawing that was open was saved and closed for the print, but could NOT be reopened: open it again with obdedor_active_drawing action=open.");
			}
		}
		// When printing threw, the exception propagates after the reopen, so shoot is non-null
		// whenever this line is reached.
		return openInfo is null
			? shoot!
			: new SnapshotPayload<DrawingSnapshotInfoDto>(shoot!.Png, shoot.Info with { OpenDrawing = openInfo, Message = shoot.Info.Message + $" {openInfo.Note}" }, shoot.Warnings);
	}

	/// <summary>
	/// Version of a printed sheet: the stored properties read by <see cref="ReadStored"/> and the
	/// sheet size, so an edited drawing prints again.
	/// </summary>
	private static string CacheVersion(Dictionary<string, string> stored, double sheetWidth, double sheetHeight)
		=> SnapshotPrintCache.VersionOf(stored)
		   + FormattableString.Invariant($"|sheet {sheetWidth:0.#} x {sheetHeight:0.#}");

	/// <summary>
	/// Runs Tekla's drawing printing once to image files under a server temp name, returns the first
	/// page's PNG and deletes every file the print wrote.
	/// </summary>
	private static byte[] PrintToPng(DrawingHandler handler, Drawing drawing, string? mark, bool blackAndWhite, DotPrintPaperSize? paperSize,
		Stopwatch printTimer, List<string> warnings)
	{
		var attributes = new DPMPrinterAttributes
		{
			OutputType = DotPrintOutputType.PNGFile,
			ColorMode = blackAndWhite ? DotPrintColor.BlackAndWhite : DotPrintColor.Color,
		};
		// Auto scaling is set only with a forced paper, so the sheet fills the larger paper;
		// otherwise the print keeps the sheet size.
		if (paperSize is DotPrintPaperSize paper) { attributes.PaperSize = paper; attributes.ScalingMethod = DotPrintScalingType.Auto; }
		string path = SnapshotImaging.NewTempPath("drawing", ".png");
		string fileName = Path.GetFileNameWithoutExtension(path);
		string directory = Path.GetDirectoryName(path)!;
		printTimer.Start();
		bool printed;
		List<string> written;
		try
		{
			// PrintDrawing's result alone is not trusted: the files written on disk decide the
			// outcome.
			printed = handler.PrintDrawing(drawing, attributes, path);
		}
		finally
		{
			printTimer.Stop();
			// Listed in the finally block so that the files written are cleaned up even when
			// PrintDrawing throws. The prefix is the unique temp name.
			written = Directory.GetFiles(directory, fileName + "*").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
		}
		try
		{
			// The first page's image, else the first PNG the print wrote.
			string? page = written.FirstOrDefault(f => f.EndsWith("-0-gdi.png", StringComparison.OrdinalIgnoreCase))
				?? written.FirstOrDefault(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase));
			if (page is null)
				throw new InvalidOperationException($"Tekla's printer wrote no image for drawing '{mark}' (PrintDrawing returned {printed}). Is the drawing up to date? obdedor_find_drawings shows its status.");
			if (written.Count(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)) > 1)
				warnings.Add($"The printer wrote {written.Count} pages; the first is shown.");
			return File.ReadAllBytes(page);
		}
		finally
		{
			foreach (string file in written)
				SnapshotImaging.TryDelete(file);
		}
	}

	/// <summary>
	/// A view's frame on the sheet, grown by <see cref="ViewCropMarginMm"/> per side and clipped to
	/// the sheet, with the view's name (its type when unnamed). The drawing is opened hidden to read
	/// it and closed again without saving.
	/// </summary>
	private static (DrawingBoxDto Frame, string Name) ReadViewFrame(DrawingHandler handler, Drawing drawing, int viewId, List<string> warnings)
	{
		// Opened hidden, because view frames can only be read with the drawing loaded; the result
		// then comes from the active drawing.
		if (!DrawingWrites.Activate(handler, drawing, false))
			throw new InvalidOperationException("SetActiveDrawing (hidden) returned false, so the view frames could not be read.");
		try
		{
			var loaded = handler.GetActiveDrawing() ?? drawing;
			// The sheet itself is excluded, so a viewId can only name a real view.
			var views = DrawingViews.GetViews(loaded, out _).Where(v => !DrawingViews.IsSheet(v)).ToList();
			var viewBase = views.FirstOrDefault(v => DrawingViews.TryGetId(v) == viewId)
				?? throw new ArgumentException($"viewId {viewId} is not a view of drawing '{Try(() => drawing.Mark)}'. Its views: "
				                               + string.Join(", ", views.Select(v => $"{DrawingViews.TryGetId(v)} '{DrawingViews.TryGetName(v)}'")) + ".");
			var frame = DrawingViews.SheetFrame(viewBase) ?? throw new InvalidOperationException($"The frame of view {viewId} could not be read even with the drawing open.");
			var sheet = loaded.Layout.SheetSize;
			// The 10 mm margin is added per side and then clipped to the sheet. A frame at x
			// 5..200 becomes 0..210.
			var box = new DrawingBoxDto("sheet", null, R1(Math.Max(0.0, frame.MinX - ViewCropMarginMm)), R1(Math.Max(0.0, frame.MinY - ViewCropMarginMm)),
				R1(Math.Min(sheet.Width, frame.MaxX + ViewCropMarginMm)), R1(Math.Min(sheet.Height, frame.MaxY + ViewCropMarginMm)));
			string name = DrawingViews.TryGetName(viewBase);
			return (box, string.IsNullOrWhiteSpace(name) ? DrawingViews.TryGetViewType(viewBase) : name);
		}
		finally
		{
			// Left unsaved so the drawing remains untouched; failures are reported through warnings.
			try
			{
				// Closed without saving, so reading the frames stores nothing.
				if (!handler.CloseActiveDrawing(false))
				warnings.Add("Closing the drawing after reading its view frames returned false.");
			}
			catch (Exception ex)
			{
				warnings.Add($"Closing the drawing after reading its view frames threw: {ex.Message}");
			}
		}
	}

	/// <summary>The stored properties of the drawing as invariant strings (null where the value is null), compared before and after the print; unreadable properties are omitted.</summary>
	private static Dictionary<string, string> ReadStored(Drawing d)
	{
		Dictionary<string, string> values = new(StringComparer.Ordinal);
		void add(string name, Func<object?> read)
		{
			try
			{
				var value = read();
				// Dates are formatted to the second in invariant culture, so the before and after
				// strings compare on their values and not on the culture's format.
				values[name] = value is null ? null : value is DateTime time ? time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
			}
			catch (Exception) { /* unreadable stored property: omitted from the comparison */ }
		}
		add("Name", () => d.Name);
		add("Mark", () => d.Mark);
		add("Title1", () => d.Title1);
		add("Title2", () => d.Title2);
		add("Title3", () => d.Title3);
		add("UpToDateStatus", () => d.UpToDateStatus);
		add("IsIssued", () => d.IsIssued);
		add("IsIssuedButModified", () => d.IsIssuedButModified);
		add("IsLocked", () => d.IsLocked);
		add("IsLockedBy", () => d.IsLockedBy);
		add("IsFrozen", () => d.IsFrozen);
		add("IsReadyForIssue", () => d.IsReadyForIssue);
		add("IsReadyForIssueBy", () => d.IsReadyForIssueBy);
		add("CreationDate", () => d.CreationDate);
		add("ModificationDate", () => d.ModificationDate);
		add("IssuingDate", () => d.IssuingDate);
		add("OutputDate", () => d.OutputDate);
		add("CommitMessage", () => d.CommitMessage);
		return values;
	}

	/// <summary>Reloads the drawing and reads the same properties; null (with a warning) when it no longer exists.</summary>
	private static Dictionary<string, string>? Reread(Drawing drawing, List<string> warnings)
	{
		try
		{
			// Select reloads the stored values from the model, so the comparison sees what
			// printing wrote rather than the cached object.
			if (!drawing.Select())
			{
				warnings.Add("The drawing could not be re-read after the print (Select returned false), so changes to it were not checked.");
				return null;
			}
			return ReadStored(drawing);
		}
		catch (Exception ex)
		{
			warnings.Add($"The drawing could not be re-read after the print: {ex.Message}");
			return null;
		}
	}

	/// <summary>Changed properties between two property snapshots (values as the API wrote them; null where a property read failed).</summary>
	private static List<DrawingStoredChangeDto> Diff(Dictionary<string, string> before, Dictionary<string, string> after)
		=> before.Keys.Union(after.Keys)
			.Where(k => !string.Equals(before.TryGetValue(k, out var b) ? b : null, after.TryGetValue(k, out var a) ? a : null, StringComparison.Ordinal))
			.Select(k => new DrawingStoredChangeDto(k, before.TryGetValue(k, out var b) ? b : null, after.TryGetValue(k, out var a) ? a : null))
			.ToList();

	private static double R1(double v) => Math.Round(v, 1);

	private static string? Try(Func<string> read)
	{
		try { return read(); }
		catch (Exception) { return null; }
	}

	internal static string Quoted(string? value) => string.IsNullOrEmpty(value) ? "(none)" : $"'{value}'";

	private sealed record Shot(byte[] Png, int Width, int Height, long Ms);

	private sealed record SettledShot(Shot Shot, int Shots, bool Stable);
}
