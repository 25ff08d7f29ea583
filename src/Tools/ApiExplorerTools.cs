/*
 * Registers a Model Context Protocol tool that answers questions about the Tekla Structures Open
 * API. The one tool method hands every argument, unchanged, to ApiExplorerValidation.Validate. It
 * then passes that result to ApiExplorer.Describe and runs both calls inside OutputToolRunner.Run,
 * together with the injected logger and the tool's name. The class keeps no state besides the
 * logger, so each call stands alone.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;
using TSM = Tekla.Structures.Model;
using Model = Tekla.Structures.Model;

namespace TeklaMcpServer.Tools
{
    /// <summary>
    /// The obdedor_describe_api tool: looks up the Tekla Structures Open API itself, so an agent can
    /// find the member it needs (or learn that it does not exist) instead of guessing a property
    /// name. Read-only; needs no Tekla connection.
    /// </summary>
    [McpServerToolType]
    public sealed class ApiExplorerTools
    {
        /// <summary>
        /// Supplied through the constructor and used only as the first argument to
        /// OutputToolRunner.Run.
        /// </summary>
        private readonly ILogger<ApiExplorerTools> logger;

        public ApiExplorerTools(ILogger<ApiExplorerTools> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The tool attribute below names the tool and marks it read-only, non-destructive,
        /// idempotent and closed-world for MCP clients. The description texts on the method and its
        /// parameters are what the calling agent reads, so limits stated there, such as 1-500 for
        /// maxMembers, should stay in step with what the validation accepts.
        /// </summary>
        [ToolSearchTerms("what properties does a bolt group have, what does this Tekla API class contain, look up an Open API type, members of Beam, enum values and their numbers, hole type enum, what is the setter for, find the API property for weld size, which method commits changes, explore the Tekla Open API, documentation of a Tekla class, signature of a Tekla method, is there a property for")]
        [McpServerTool(Name = "obdedor_describe_api", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [System.ComponentModel.Description(@"Looks up the Tekla Structures Open API itself: any public type and its members with C#-style signatures and the XML documentation, so you can find out what exists (and what a value means) before calling a typed tool; use it instead of guessing property or enum names. Give EITHER type (short BoltGroup, nested BoltGroup.BoltHoleTypeEnum, or full Tekla.Structures.Model.Beam; an ambiguous short name returns the candidates, an unknown one is refused with the closest names) OR search (words matched against type names, member names and documentation, for example ""weld size"" or ""commit changes""; up to 50 hits, each a type or member with its signature and a one-line description). With type: the type's namespace, kind, base chain and summary, then its members with signature, settable (true = public setter), static, obsolete and summary. An enum lists every value with its NUMERIC value (read the numbers and the documentation, not just the names: a name can mean the opposite of what it suggests). Read-only; needs no Tekla connection. Details: tekla://knowledge/api-tools.")]
        public ApiDescribeResultDto DescribeApi(
            [System.ComponentModel.Description("A type name: short (BoltGroup), nested (BoltGroup.BoltHoleTypeEnum) or full (Tekla.Structures.Model.Beam). Give this or search, not both.")] string type = null,
            [System.ComponentModel.Description("Words to find in type names, member names and documentation, e.g. \"weld size\". Give this or type, not both.")] string search = null,
            [System.ComponentModel.Description("With type: only members (and enum values, nested types) whose name contains this text, case-insensitive, e.g. \"Hole\".")] string member = null,
            [System.ComponentModel.Description("With type: any of properties, methods, fields, events, enumValues, nestedTypes. Omit for all.")] IReadOnlyList<string> kinds = null,
            [System.ComponentModel.Description("With type: include members inherited from base classes (System.Object's are never listed).")] bool includeInherited = true,
            [System.ComponentModel.Description("Include members and types marked [Obsolete].")] bool includeObsolete = false,
            [System.ComponentModel.Description("With type: cap on the members listed (1-500); the result says truncated when it cut.")] int maxMembers = 150)
        {
            // Validation sits inside the lambda with the lookup, so neither runs until the runner
            // invokes the delegate. An exception from either call is raised inside that delegate.
            // Called with no arguments besides type or search, the defaults list inherited
            // members, hide obsolete ones and cap the list at 150 members.
            return OutputToolRunner.Run(logger, "obdedor_describe_api", () => ApiExplorer.Describe(
                ApiExplorerValidation.Validate(type, search, member, kinds, includeInherited, includeObsolete, maxMembers)));
        }
    }
}
