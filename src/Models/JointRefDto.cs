using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
	/// <summary>
	/// Joint reference: the primary member, an optional secondary member or
	/// list of secondary members, and any extra keys read from JSON.
	/// </summary>
	public sealed record JointRefDto
	{
		/// <summary>
		/// Secondaries is not a constructor parameter; it is only set by an object initializer or
		/// by JSON reading.
		/// </summary>
		public JointRefDto(string? Primary = null, string? Secondary = null)
		{
			this.Primary = Primary;
			this.Secondary = Secondary;
		}

		/// <summary>Primary member marker.</summary>
		public string? Primary { get; init; }

		/// <summary>Single secondary member marker.</summary>
		public string? Secondary { get; init; }

		/// <summary>Secondary member markers when there are several.</summary>
		[JsonPropertyName("secondaries")]
		public IReadOnlyList<string>? Secondaries { get; init; }

		/// <summary>
		/// Overflow for JSON keys not declared on this record, so they survive
		/// a read/write round trip. <c>[JsonExtensionData]</c> requires a
		/// mutable dictionary.
		/// </summary>
		[JsonExtensionData]
		public Dictionary<string, JsonElement>? UnknownKeys { get; init; }

		/// <summary>
		/// Only Primary and Secondary are returned; Secondaries and UnknownKeys are left out of
		/// deconstruction.
		/// </summary>
		public void Deconstruct(out string? Primary, out string? Secondary)
		{
			Primary = this.Primary;
			Secondary = this.Secondary;
		}
	}
}
