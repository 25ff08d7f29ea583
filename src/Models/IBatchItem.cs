using System.Collections.Generic;
using System.Text.Json;

namespace TeklaMcpServer.Models;

/// <summary>One item of a batch tool's list: the keys the item did not know are kept (JsonExtensionData) so
/// the batch can refuse them by name.</summary>
public interface IBatchItem
{
    Dictionary<string, JsonElement>? UnknownKeys { get; }
}
