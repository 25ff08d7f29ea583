/*
 * Carries a description together with the path of a patched assembly, as an immutable record.
 */
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using ModelContextProtocol;
using Tekla.Structures;

namespace TeklaMcpServer.Services;

internal sealed record BaseAssemblyPatchResult(string Description, string PatchedAssemblyPath);
