/*
 * Exposes two model tools over one assembly service: a read-only lookup of the assembly that holds
 * a part, and an edit that either adds parts to a main part's assembly or, with setMain, makes one
 * of its parts the main part. Each public method normalizes its GUID arguments and checks how they
 * combine inside Run, which turns a validation failure into an MCP error prefixed with the tool
 * name. The private Execute methods then pass the normalized values to modelService.Execute
 * together with the Tekla model. Both edit modes log under one tool name, and each mode has its
 * own default commit message.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ModelContextProtocol.Server;
using TeklaMcpServer.Models;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Tools
{
    public sealed partial class DetailTools
    {
        /// <summary>
        /// The single GUID is wrapped in a one-element list, so it goes through the same
        /// normalization as the list tools with a limit of 1, and the only entry is taken. A part
        /// GUID and an assembly GUID both follow this one path.
        /// </summary>
        [McpServerTool(Name = "obdedor_get_assembly", ReadOnly = true, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("which assembly is this part in, list the parts of an assembly, check fabrication assembly, main part and secondary parts")]
        [Description("Shows the assembly a part belongs to (or the assembly itself, given an assembly GUID): its name and type, the main part, the secondary parts attached to it, nested sub-assemblies and the parent assembly. An assembly is what is fabricated and shipped as one piece: a column with its welded fin plates and stiffeners, for example. Use it to check that plates welded to a member really joined its assembly. Read-only.")]
        public AssemblyDto GetAssembly([Description("GUID of a part (its assembly is shown) or of an assembly.")] string guid) =>
            Run("obdedor_get_assembly", () => ExecuteGetAssembly(
                ModelEditValidation.NormalizeGuids([guid], 1)[0]));
    }

    public sealed partial class DetailTools
    {
        /// <summary>
        /// Idempotent=true matches the tool text: parts already in the assembly are reported and
        /// skipped, so a repeated call finds nothing left to add.
        /// </summary>
        [McpServerTool(Name = "obdedor_add_to_assembly", ReadOnly = false, Destructive = false, Idempotent = true, OpenWorld = false)]
        [ToolSearchTerms("add a plate to a column assembly, join parts into one assembly, make a part a secondary part, assemble parts, fix assembly, change the main part of an assembly, set main part, make the longest member the main part")]
        [Description("Adds parts to the assembly of mainPart, so they are fabricated with it: e.g. a cap plate or fin plate into the assembly of its column. Each part becomes a secondary part. A part that is itself the main part of an assembly with other members is refused unless asSubAssemblies=true, which nests that whole assembly instead (only for the main part of an assembly; a secondary of another assembly moves alone, and the result names the main part of that assembly). Parts already in the assembly are reported and skipped. A shop weld (obdedor_create_weld) already does this; use this tool for bolted or unwelded parts, or to fix an assembly after checking it with obdedor_get_assembly. Returns the assembly as it is afterwards. Up to 100 parts.")]
        public AddToAssemblyResultDto AddToAssembly(
            [Description("GUID of the main part whose assembly receives the parts (e.g. the column).")] string mainPart,
            [Description("GUIDs or IDs of the parts to add (max 100). Omit to use the current Tekla selection; an empty list is refused. The main part, if selected too, is skipped.")] IReadOnlyList<string>? parts = null,
            [Description("If true, a part that is the MAIN part of its own assembly brings that whole assembly along as a sub-assembly. A part that is a secondary in another assembly is always added on its own. Default false.")]
            bool asSubAssemblies = false,
            [Description("Instead of adding: make the one part in parts, already in this assembly, its main part (views and numbering follow it).")]
            bool setMain = false,
            [Description(DryRunDescription)] bool dryRun = false,
            [Description(CommitDescription)] bool commit = false,
            [Description(CommitMessageDescription)] string? commitMessage = null) =>
            Run("obdedor_add_to_assembly", () =>
            {
                // The main GUID is normalized first, so a malformed mainPart is refused before the
                // setMain rules or the parts list are looked at.
                var main = ModelEditValidation.NormalizeGuids([mainPart], 1)[0];
                // parts?.Count is null when parts is omitted, which lets the rule tell an omitted
                // list (the selection) from a given one. A non-null return is the refusal text,
                // thrown unchanged so Run reports it as a validation failure.
                var problem = AssemblyMainPart.SetMainArgumentProblem(setMain, parts?.Count, asSubAssemblies);
                if (problem != null)
                    throw new ModelEditValidationException(problem);
                // Caps the list at 100 entries. An omitted list falls back to the current Tekla
                // selection, and an empty one is refused, as the parameter text says.
                var normalized = ModelEditValidation.NormalizeGuidsOrSelection(parts, 100);
                // setMain picks the branch. asSubAssemblies reaches only the add path, because
                // setting the main part nests nothing, and each branch has its own default commit
                // message.
                return setMain
                    ? ExecuteSetMainPart(main, normalized, dryRun, commit, commitMessage ?? "MCP: set main part")
                    : ExecuteAddToAssembly(main, normalized, asSubAssemblies, dryRun, commit,
                        commitMessage ?? "MCP: add to assembly");
            });

        /// <summary>One AddToAssembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AddToAssemblyResultDto ExecuteAddToAssembly(string main, List<string> parts,
            bool asSubAssemblies, bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_add_to_assembly", model =>
                AssemblyOperations.AddToAssembly(model, main, parts, asSubAssemblies, dryRun, commit,
                    commitMessage, logger));

        /// <summary>
        /// Uses the same tool name as adding, so log lines for both modes read
        /// obdedor_add_to_assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AddToAssemblyResultDto ExecuteSetMainPart(string main, List<string> parts,
            bool dryRun, bool commit, string commitMessage) =>
            modelService.Execute("obdedor_add_to_assembly", model =>
                AssemblyOperations.SetMainPart(model, main, parts, dryRun, commit, commitMessage, logger));

        /// <summary>
        /// NoInlining keeps each Execute method a separate method that the JIT compiles only on its
        /// first call. That call happens inside Run's try block, where an assembly load failure is
        /// caught and reported.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private AssemblyDto ExecuteGetAssembly(string guid) =>
            modelService.Execute("obdedor_get_assembly", model => AssemblyOperations.GetAssembly(model, guid));
    }
}
