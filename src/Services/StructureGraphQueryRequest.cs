namespace TeklaMcpServer.Services
{
    # region StructureManagementRequests.cs | 入力契約
    /*
     * 何をしているか：
     *   AI所有構想保存・graph_results artifact・structure_graph_query と、
     *   Observations の pending 結果取り込み用の内部要求契約です。MCP 引数や
     *   Named pipe command の文字列から、Gateway / Worker が共有できる型へ
     *   写像します。
     * なぜ必要なのか：
     *   20万本級 graph を上限付きで返す入口が MCP Tool / Jobs / Observations
     *   / pipe transport で契約を分岐しないためです。input 文字列は返しません。
     * 他AIへの連絡：
     *   Depth / Max / Limit / Offset の既定と clamp は保存した current run を
     *   問い合わせの都度読む契約です。Tekla model API を wire へ出さない方針を
     *   維持してください。
     */
    internal sealed record StructureGraphQueryRequest(
        string Mode,
        string Member,
        string From,
        string To,
        int Depth,
        bool IncludeDetails,
        bool IncludeRecipes = false,
        int MaxChars = StructureGraphQueryRequest.DefaultMaxChars,
        int Offset = 0,
        int Limit = 500)
    {
        /// <summary>
        /// DefaultMaxChars is both the parameter default and a named constant, so callers that omit
        /// MaxChars get 60000.
        /// </summary>
        public const int DefaultMaxChars = 60000;
        /// <summary>
        /// MinMaxChars and MaxMaxChars bound MaxChars to 2000 through 400000; clamping happens
        /// where the request is used, not in this record.
        /// </summary>
        public const int MinMaxChars = 2000;
        public const int MaxMaxChars = 400000;
    }
    # endregion StructureManagementRequests.cs | 入力契約
}
