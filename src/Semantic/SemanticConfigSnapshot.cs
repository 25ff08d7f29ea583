using System.Collections.Generic;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Semantic;

/// <summary>
/// The semantic-search settings of one immutable configuration version.
/// </summary>
public sealed record SemanticConfigSnapshot(
    string ModelPath,
    string VocabPath,
    IReadOnlyList<string> AttributeFiles);
