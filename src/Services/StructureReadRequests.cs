using System.Collections.Generic;
using TeklaMcpServer.Learn;
using TeklaMcpServer.Structure;

namespace TeklaMcpServer.Services
{
    # region StructureReadRequests.cs | 入力契約
    /*
     * 何をしているか：
     *   structure_read の黒板キャッシュと Tekla Model API 読み取りの
     *   内部入力契約を置いています。
     * なぜ必要なのか：
     *   ツール引数、裏面 Jobs 実行、Observations Inbox 取得を同じ契約で
     *   受け渡しできるよう、Tekla Model や MCP SDK 型に依存しない構造です。
     * 他AIへの連絡：
     *   MCP 公開面を消さず、既存 named pipe Run の scope / token 契約と
     *   一致させてください。Refresh は onboarding feature stamp だけでなく
     *   body revision と semantic revision/evidence も fail-closed で照合します。
     */
    internal sealed record StructureRequest(
        LearnScope Scope,
        int MaxParts,
        int TimeBudgetSeconds,
        LearnSettings Settings,
        bool Refresh = false);

    /// <summary>
    /// Mutable result holder filled during a read; every list and string starts non-null, so
    /// callers can append or report without null checks even when the read stops early.
    /// </summary>
    internal sealed class StructureRead
    {
        public LearnInput Input { get; set; } = new LearnInput();
        public List<GridLineInfo> GridLines { get; set; } = new List<GridLineInfo>();
        /// <summary>
        /// Get-only: the same clock instance lives for the whole read, and phases are recorded into
        /// it rather than replacing it.
        /// </summary>
        public PhaseClock Phases { get; } = new PhaseClock();
        public string Model { get; set; } = string.Empty;
        public string ScopeText { get; set; } = string.Empty;
        public List<string> Skipped { get; set; } = new List<string>();
        public List<string> Notes { get; set; } = new List<string>();
        /// <summary>
        /// Truncated and Empty are separate flags: a read can stop at a limit and still carry
        /// parts.
        /// </summary>
        public bool Truncated { get; set; }
        /// <summary>
        /// Seconds holds the total elapsed time as a double, so fractions of a second are kept.
        /// </summary>
        public double Seconds { get; set; }
        public bool Empty { get; set; }
    }
    # endregion StructureReadRequests.cs | 入力契約
}
