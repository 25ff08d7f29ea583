using System.Collections.Generic;
using System.Collections.Concurrent;
using Tekla.Structures;
using Tekla.Structures.Geometry3d;
using Tekla.Structures.Model;
using Tekla.Structures.Model.UI;

namespace TeklaMcpServer.Services;

/// <summary>A weld's id with the ids of its main and secondary parts.</summary>
public sealed record WeldLink(int WeldId, int MainId, int SecondaryId);

/// <summary>A bolt's id with its connected-part ids and, when available, an identifying signature.</summary>
public sealed record BoltLink(int BoltId, IReadOnlyList<int> PartIds, string? Signature = null);
