/*
 * Holds the result of listing saved connection components as an immutable record: the library path
 * and location, whether it exists, a count, the entries and a message, plus two optional context
 * strings. An explicit constructor and a matching Deconstruct make it behave like a positional
 * record. System.Text.Json leaves the two optional strings out of its output when they are null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
	/// <summary>
	/// Result of listing the connection components saved into the resolved
	/// library location.
	/// </summary>
	public sealed record ConnectionListResultDto
	{
		/// <summary>
		/// Total is stored as given and is not checked against Connections.Count.
		/// </summary>
		public ConnectionListResultDto(
			string LibraryPath, string Location, bool Exists, int Total,
			IReadOnlyList<ConnectionEntryDto> Connections, string Message,
			string? OfficeFolder = null, string? ProjectKey = null)
		{
			this.LibraryPath = LibraryPath;
			this.Location = Location;
			this.Exists = Exists;
			this.Total = Total;
			this.Connections = Connections;
			this.Message = Message;
			this.OfficeFolder = OfficeFolder;
			this.ProjectKey = ProjectKey;
		}

		public string LibraryPath { get; init; }

		public string Location { get; init; }

		public bool Exists { get; init; }

		public int Total { get; init; }

		public IReadOnlyList<ConnectionEntryDto> Connections { get; init; }

		public string Message { get; init; }

		/// <summary>
		/// When this is null, the key is omitted from JSON, and ProjectKey below behaves the same
		/// way.
		/// </summary>
		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? OfficeFolder { get; init; }

		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public string? ProjectKey { get; init; }

		/// <summary>
		/// Gives back all eight values in constructor order, so deconstructing it needs eight
		/// targets.
		/// </summary>
		public void Deconstruct(
			out string LibraryPath, out string Location, out bool Exists, out int Total,
			out IReadOnlyList<ConnectionEntryDto> Connections, out string Message,
			out string? OfficeFolder, out string? ProjectKey)
		{
			LibraryPath = this.LibraryPath;
			Location = this.Location;
			Exists = this.Exists;
			Total = this.Total;
			Connections = this.Connections;
			Message = this.Message;
			OfficeFolder = this.OfficeFolder;
			ProjectKey = this.ProjectKey;
		}
	}
}
