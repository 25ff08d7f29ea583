/*
 * Holds a connection-plugin preview request as settable properties: the plugin name, the primary
 * and secondary parts or picks it joins, named attribute values given as a number or text, an
 * optional test rig, and flags for cleanup, measuring and a check-only run.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
	public sealed class ConnectionPreviewInput
	{
		/// <summary>
		/// Unlike the other lists, Picks has no initializer, so it stays null unless it is set.
		/// </summary>
		public List<ConnectionPreviewPick> Picks { get; set; }
		public string PluginName { get; set; } = string.Empty;
		public string Primary { get; set; } = string.Empty;
		public List<string> Secondaries { get; set; } = new();
		public List<ConnectionPreviewValue> Values { get; set; } = new();
		public PluginTestCase? Rig { get; set; }
		public bool Cleanup { get; set; } = true;
		public bool Measure { get; set; }
		public bool CheckOnly { get; set; }
		public string Kind { get; set; } = "connection";
	}
	public sealed class ConnectionPreviewPick
	{
		public string? Guid { get; set; }
		public PluginPoint? Point { get; set; }
		public List<PluginPoint>? Points { get; set; }
	}
	public sealed class ConnectionPreviewValue
	{
		public string Name { get; set; } = string.Empty;
		public string Kind { get; set; } = string.Empty;
		public double? Number { get; set; }
		public string? Text { get; set; }
	}
}
