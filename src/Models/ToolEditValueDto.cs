/*
 * Three immutable records carry data about running Tekla instances, the result of a bind request,
 * and the bound instance. Positional parameters hold the core fields, and init-only properties
 * hold optional extras set through object initializers or with-expressions.
 */
using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// Pid is nullable, so an instance can be listed without a known process id.
    /// </summary>
    public sealed record TeklaInstanceDto(int? Pid, string Version, string Session, string Model, string ModelPath, bool Bound, bool Supported, bool Stale)
    {
        public bool PidSuffixed { get; init; }
        public bool MixedFamilies { get; init; }
        /// <summary>
        /// Unset init properties stay null, so readers must handle a missing list.
        /// </summary>
        public IReadOnlyList<int> BoundByServers { get; init; }

        public string VerifiedModel { get; init; }
        public string VerifiedModelPath { get; init; }
        public string VerifyError { get; init; }
        public string WindowTitle { get; init; }
        public string MatchedBy { get; init; }
        public string HostReadFailure { get; init; }
    }

    public sealed record BindInstanceResultDto(bool Changed, bool DryRun, string From, string To, string Message)
    {
        /// <summary>
        /// TargetPid stays null unless an initializer supplies it.
        /// </summary>
        public int? TargetPid { get; init; }
        public string Selector { get; init; }
    }

    public sealed record BoundTeklaDto(string Version, string Channel, string TeklaBinPath, string TeklaBinPathSource, string TeklaBinVersion)
    {
        public int? Pid { get; init; }
        public string Session { get; init; }
        public string Model { get; init; }
        public string Selector { get; init; }
        public string SelectorReason { get; init; }
        public string MatchedBy { get; init; }
        public string MatchWarning { get; init; }
    }
}
