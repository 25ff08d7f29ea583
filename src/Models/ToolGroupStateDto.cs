using System.Collections.Generic;

namespace TeklaMcpServer.Models;

/// <summary>
///     Current state of the dynamic tool-group system, as returned by
///     <c>tm_list_tool_groups</c>.
/// </summary>
/// <param name="Mode">
///     Either <c>taxonomy</c> (native <c>grp_*</c> tool model) or <c>all</c>
///     (every <c>tm_*</c> tool advertised directly).
/// </param>
/// <param name="EnabledGroups">Groups whose tools are currently advertised.</param>
/// <param name="Groups">Descriptors for every known group (enabled and disabled).</param>
/// <param name="AdvertisedToolCount">How many tools the host currently advertises to the AI client.</param>
/// <param name="ApproxPayloadBytes">Approximate serialised tool-list payload in bytes.</param>
/// <param name="Message">Human-readable mode / status message. Null when not applicable.</param>
public sealed record ToolGroupStateDto(
    string Mode,
    IReadOnlyList<string> EnabledGroups,
    IReadOnlyList<ToolGroupInfoDto> Groups,
    int AdvertisedToolCount,
    int ApproxPayloadBytes,
    string Message);
