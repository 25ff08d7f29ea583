/*
 * Positional records carry knowledge results: KnowledgeResultDto pairs a success flag and message
 * with a list of KnowledgeTopicDto entries plus one topic's text.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Tools
{
    public sealed record KnowledgeTopicDto(
        string Topic,
        string Title,
        string Description,
        bool Reviewed,
        string ReviewedBy,
        string ReviewedOn,
        string Source,
        string Uri,
        string Scope = "general");

    /// <summary>
    /// Scope, Model and Notes default to null when a caller omits them.
    /// </summary>
    public sealed record KnowledgeResultDto(
        bool Success,
        string Message,
        IReadOnlyList<KnowledgeTopicDto> Topics,
        string Topic,
        string Text,
        string Scope = null,
        string Model = null,
        IReadOnlyList<string> Notes = null);
}
