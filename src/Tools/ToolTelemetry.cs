/*
 * Two immutable records: one describes a single tool in a catalog, the other holds the outcome of
 * choosing tool groups.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace TeklaMcpServer.Tools;

public sealed record ToolCatalogEntry(
    string Name,
    string Group,
    string Summary,
    string FullDescription,
    string SearchTerms);

/// <summary>
/// Each registration is a deferred callback on an IMcpServerBuilder and runs only when a caller
/// invokes it; record equality compares these lists by reference.
/// </summary>
public sealed record ToolGroupSelection(
    IReadOnlyList<string> EnabledGroups,
    IReadOnlyList<Type> ToolTypes,
    IReadOnlyList<Action<IMcpServerBuilder>> Registrations,
    IReadOnlyList<string> Warnings);
