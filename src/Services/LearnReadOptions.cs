using System;
using System.Collections.Generic;
using Learn = TeklaMcpServer.Learn;

namespace TeklaMcpServer.Services
{
    /// <summary>读取参数包(减少构造函数参数数量)。</summary>
    internal sealed record LearnReadOptions(
        IReadOnlyCollection<string>? Sections,
        Learn.LearnScope Scope,
        int MaxParts,
        TimeSpan Budget,
        bool ReadComponentAttributes,
        bool ReadComponentChildren,
        Action<int, string>? Progress = null,
        JointScanOptions? Joints = null,
        IReadOnlyDictionary<int, string>? StructureRoles = null);
}
