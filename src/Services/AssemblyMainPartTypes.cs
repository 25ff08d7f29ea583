using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>One part of an assembly with its measured length.</summary>
public sealed record AssemblyPartLength(
    int Id,
    string Guid,
    string Name,
    string Profile,
    double LengthMm,
    bool IsMember);

/// <summary>Main part facts for one assembly, pure data with no Tekla object in it.</summary>
public sealed record AssemblyMainPartFacts(
    string AssemblyGuid,
    AssemblyPartLength? Main,
    AssemblyPartLength? Given,
    IReadOnlyList<AssemblyPartLength> Parts);

/// <summary>One assembly whose main part looks wrong: either it is not its longest part, or it is the secondary part.</summary>
public sealed record MainPartIssue(
    AssemblyPartLength Main,
    AssemblyPartLength Longest,
    AssemblyPartLength? Given,
    bool MainNotLongest,
    bool GivenIsSecondary,
    AssemblyPartLength? Candidate);
