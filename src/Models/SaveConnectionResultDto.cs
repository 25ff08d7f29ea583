/*
 * Holds the result of saving one connection component into the library: the path, the saved entry,
 * whether an existing entry was replaced, the file size and UTC write time, and a message. Two
 * optional links record the source component or joint. An explicit constructor and a matching
 * Deconstruct make it behave like a positional record.
 */
using System;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
	/// <summary>
	/// Result of saving a connection component into the library.
	/// </summary>
	public sealed record SaveConnectionResultDto
	{
		public SaveConnectionResultDto(
			string LibraryPath, ConnectionEntryDto Connection, bool Replaced,
			long FileBytes, DateTime FileWrittenUtc, string Message,
			SavedFromComponentDto? FromComponent = null, SavedFromJointDto? FromJoint = null)
		{
			this.LibraryPath = LibraryPath;
			this.Connection = Connection;
			this.Replaced = Replaced;
			this.FileBytes = FileBytes;
			this.FileWrittenUtc = FileWrittenUtc;
			this.Message = Message;
			this.FromComponent = FromComponent;
			this.FromJoint = FromJoint;
		}

		public string LibraryPath { get; init; }

		public ConnectionEntryDto Connection { get; init; }

		public bool Replaced { get; init; }

		public long FileBytes { get; init; }

		/// <summary>UTC write time of the saved file.</summary>
		public DateTime FileWrittenUtc { get; init; }

		public string Message { get; init; }

		/// <summary>
		/// Unlike FromJoint, this has no JsonIgnore, so a null value is still written to JSON as
		/// null.
		/// </summary>
		public SavedFromComponentDto? FromComponent { get; init; }

		[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		public SavedFromJointDto? FromJoint { get; init; }

		/// <summary>
		/// Gives back all eight values in constructor order, including both optional sources.
		/// </summary>
		public void Deconstruct(
			out string LibraryPath, out ConnectionEntryDto Connection, out bool Replaced,
			out long FileBytes, out DateTime FileWrittenUtc, out string Message,
			out SavedFromComponentDto? FromComponent, out SavedFromJointDto? FromJoint)
		{
			LibraryPath = this.LibraryPath;
			Connection = this.Connection;
			Replaced = this.Replaced;
			FileBytes = this.FileBytes;
			FileWrittenUtc = this.FileWrittenUtc;
			Message = this.Message;
			FromComponent = this.FromComponent;
			FromJoint = this.FromJoint;
		}
	}
}
