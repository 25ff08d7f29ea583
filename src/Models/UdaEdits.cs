using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models;

/// <summary>
/// The UDA values of one model object.
/// </summary>
/// <param name="Guid">The GUID as requested by the caller.</param>
/// <param name="Id">The object's model id.</param>
/// <param name="ModelObjectType">The Tekla class name.</param>
/// <param name="Success">False when the GUID did not resolve or the object could not be read.</param>
/// <param name="Error">Why the object could not be read; null on success.</param>
/// <param name="Properties">
/// Every user defined attribute the object carries, with its current value.
/// </param>
public sealed record UserPropertiesObjectDto(
		string Guid,

		int? Id,

		string ModelObjectType,

		bool Success,

		string Error,

		IReadOnlyList<UserPropertyValueDto> Properties);

/// <summary>
/// The user defined attributes of the requested model objects.
/// </summary>
/// <param name="Objects">One entry per resolved GUID, in request order.</param>
/// <param name="NotFound">GUIDs that did not resolve to any model object.</param>
/// <param name="Truncated">True when the request carried more GUIDs than were read and the rest were left unread.</param>
/// <param name="CatalogNote">
/// The catalog note, when <c>ensureCatalog</c> was set. Omitted from the JSON when null.
/// </param>
public sealed record UserPropertiesResultDto(
		IReadOnlyList<UserPropertiesObjectDto> Objects,

		IReadOnlyList<string> NotFound,

		bool Truncated,

		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		string CatalogNote = null);

/// <summary>
/// One UDA to write, as the caller sends it: the model UDA <c>name</c>
/// and its value.
/// </summary>
/// <param name="Value">
/// Required. The value as text; a JSON number is accepted too. A list
/// attribute by its stored value or its caption. Empty clears a text value.
/// </param>
/// <param name="Name">
/// The exact name of the model UDA to write. Find it with
/// <c>obdedor_find_udas</c>.
/// </param>
/// <param name="Type">
/// "string", "int" or "double". Omit it to use the type in the model
/// catalog; a different one is refused.
/// </param>
/// <param name="Query">
/// A plain-language description of the UDA instead of its name. Only with
/// a dry run: the dry run reports the name it resolved to; write with
/// that name.
/// </param>
public sealed record UdaPropertyInputDto(
		[property: Description(
				"Required. The value as text (a JSON number is accepted); a " +
				"list option by stored value or caption. Empty text clears a " +
				"text UDA.")]
		[property: JsonConverter(typeof(TextOrNumberJsonConverter))]
		string Value,

		[property: Description(
				"The exact UDA name (find it with obdedor_find_udas). Give this OR query.")]
		string Name = null,

		[property: Description(
				"string, int or double. Omit to use the type in the model catalog; a different one is refused.")]
		string Type = null,

		[property: Description(
				"A plain-language description of the UDA instead of its name, e.g. who " +
				"fabricated it. Only with dryRun=true: the dry run reports the UDA " +
				"it resolved to; write with that name.")]
		string Query = null
)
{
	/// <summary>
	/// Any keys the caller sent beyond those above.
	/// </summary>
	[JsonExtensionData]
	public Dictionary<string, System.Text.Json.JsonElement> UnknownKeys { get; init; }
}

/// <summary>
/// The outcome of writing one UDA on one object.
/// </summary>
/// <param name="Name">The UDA's name as requested by the caller.</param>
/// <param name="Success">False when the value could not be converted or the model refused the write.</param>
/// <param name="Message">What happened.</param>
/// <param name="Before">The value the UDA had before the write; null when it could not be read. Omitted from the JSON when null.</param>
public sealed record SetUserPropertyResultEntryDto(
		string Name,

		bool Success,

		string Message,

		[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
		string Before = null);

/// <summary>
/// The outcome of writing a set of UDAs on one model object.
/// </summary>
/// <param name="Guid">The object's GUID as requested by the caller.</param>
/// <param name="Success">True when the object was found, modifiable, and every requested UDA was written.</param>
/// <param name="Message">What happened at object level: the reason the object was not written, or nothing.</param>
/// <param name="ModelObjectType">The Tekla class name; null when the GUID did not resolve.</param>
/// <param name="Properties">One entry per requested UDA, in request order. Empty when the object was not found or not modifiable.</param>
public sealed record SetUserPropertiesObjectResultDto(
		string Guid,

		bool Success,

		string Message,

		string ModelObjectType,

		IReadOnlyList<SetUserPropertyResultEntryDto> Properties)
{
	/// <summary>
	/// The object's model id; null when the GUID did not resolve. Omitted from the JSON when null.
	/// </summary>
	[JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
	public int? Id { get; init; }
}
