/*
 * Defines the shapes behind a saved connection library. These are settings for where the library
 * is kept, one saved connection with its tool, raw arguments and sharing metadata, and the file
 * wrapper that System.Text.Json reads and writes with a version and a list of entries.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.Sharing;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services;

public sealed record ConnectionLibrarySettings(
	string Location,
	string ProjectsFolder,
	IReadOnlyList<string> LegacyProjectsFolders = null)
{
	/// <summary>
	/// True only when Location, trimmed, equals "model" in any letter case; a null Location gives
	/// false.
	/// </summary>
	public bool InModelFolder => string.Equals(Location?.Trim(), "model", StringComparison.OrdinalIgnoreCase);
}

public sealed class ConnectionLibraryEntry
{
	public string Name { get; set; } = string.Empty;

	public string Description { get; set; }

	public string PrimaryProfile { get; set; }

	public string SecondaryProfile { get; set; }

	public string Tool { get; set; } = string.Empty;

	/// <summary>
	/// Arguments stay as raw JsonElement values, keyed case-sensitively, so argument names must
	/// match exactly.
	/// </summary>
	public Dictionary<string, JsonElement> Arguments { get; set; } =
		new(StringComparer.Ordinal);

	public string Source { get; set; }

	public DateTime SavedUtc { get; set; }

	public LibraryComponentInfo Component { get; set; }

	public LibraryPlanInfo Plan { get; set; }

	public string Owner { get; set; }

	public string OwnerName { get; set; }

	public string Author { get; set; }

	public int? Revision { get; set; }

	public DateTime? UpdatedUtc { get; set; }

	public SharedBasedOn BasedOn { get; set; }

	/// <summary>
	/// Scope and StoredPath are excluded from JSON, so their values never round-trip through the
	/// library file.
	/// </summary>
	[JsonIgnore]
	public string Scope { get; set; }

	[JsonIgnore]
	public string StoredPath { get; set; }
}

internal sealed class ConnectionLibraryFile
{
	public int Version { get; set; } = 1;

	public List<ConnectionLibraryEntry> Connections { get; set; } = new();
}
