/*
 * Immutable result of adding text to a drawing: dry-run, commit and save flags, nullable
 * identifiers, positions and boxes given both as-is and on-sheet, read-back text, and warnings.
 */
using System.Collections.Generic;

namespace TeklaMcpServer.Models;

public sealed record AddDrawingTextResultDto(
	string DrawingHandle,
	string Mark,
	bool DryRun,
	bool Committed,
	bool Saved,
	bool Success,
	int? TextId,
	int? ViewId,
	DrawingSpacePointDto Position,
	DrawingSpacePointDto PositionOnSheet,
	DrawingSpacePointDto LeaderTo,
	DrawingSpacePointDto LeaderToOnSheet,
	bool? InsideViewFrame,
	DrawingBoxDto Box,
	DrawingBoxDto SheetBox,
	string TextReadBack,
	bool? Tagged,
	IReadOnlyList<string> Warnings,
	string Message);
