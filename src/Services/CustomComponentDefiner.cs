namespace TeklaMcpServer.Services;

using System.Collections.Generic;
using ACadSharp;
using ACadSharp.IO;
using TeklaMcpServer.Models;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;

/// <summary>
/// The request to define a custom connection from an EXISTING joint: its name, description and identifier, the primary,
/// the secondaries and the objects to group.
/// </summary>
public sealed record DefineInput(
    string Name,
    string? Description,
    string Identifier,
    string Primary,
    System.Collections.Generic.IReadOnlyList<string> Secondaries,
    System.Collections.Generic.IReadOnlyList<string> Objects,
    bool FromJoint,
    bool IncludeComponentObjects);

/// <summary>What a validated request turns into: the handle the macro resolves by the id, and the dry-run result to show.</summary>
public sealed record DefinePlan(
    DefineCustomComponentResultDto Result, string MacroOption, string ModelName,
    DefineObjectRef Primary, IReadOnlyList<DefineObjectRef> Secondaries, IReadOnlyList<DefineObjectRef> Objects);

/// <summary>A ran macro: what it said (run) and the result file it wrote (result is what was read back).</summary>
public sealed record DefineMacroOutcome(
    RunMacroResultDto Run, System.Collections.Generic.Dictionary<string, string> Result, IReadOnlyList<string> Log);
