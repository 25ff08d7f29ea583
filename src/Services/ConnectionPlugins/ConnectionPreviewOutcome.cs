/*
 * Holds the result of a connection-plugin preview: whether it succeeded, what it created and
 * deleted, the rig it built, its notes, and, when set, a refusal with its reason and any issues
 * found.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
	public sealed class ConnectionPreviewOutcome
	{
		public bool Success { get; set; }
		public string Message { get; set; } = string.Empty;
		public int Deleted { get; set; }
		public bool CleanedUp { get; set; }
		/// <summary>
		/// Rig and RigNotes have no initializer, so they stay null unless set, while Created and
		/// Notes start out empty.
		/// </summary>
		public List<ConnectionPreviewObject> Rig { get; set; }
		public List<ConnectionPreviewObject> Created { get; set; } = new();
		public PluginPoint? Origin { get; set; }
		public List<string> Notes { get; set; } = new();
		public List<string> RigNotes { get; set; }
		public bool RigBuilt { get; set; }
		/// <summary>
		/// Refused, Reason, Issues and CheckedOnly are nullable, so an unset value stays distinct
		/// from false or empty.
		/// </summary>
		public bool? Refused { get; set; }
		public string? Reason { get; set; }
		public int Skipped { get; set; }
		public List<ConnectionPluginIssueDto>? Issues { get; set; }
		public bool? CheckedOnly { get; set; }
	}

	/// <summary>
	/// The description of an object the preview made, identified by its GUID and id.
	/// </summary>
	public sealed class ConnectionPreviewObject
	{
		public string Type { get; set; } = string.Empty;
		public string? Guid { get; set; }
		public int Id { get; set; }
		public string? Name { get; set; }
		public string? Profile { get; set; }
		public string? Material { get; set; }
		public List<double>? Box { get; set; }
		public int? Bolts { get; set; }
		public double? Size { get; set; }
		public string? Standard { get; set; }
	}
}
