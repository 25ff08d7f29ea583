using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// <see cref="LearnDesignTool.Run"/> 的主输入。
    /// </summary>
    /// <param name="Scope">主输入 Tekla 模型数据来源。</param>
    /// <param name="Sections">期望格式校验输入。</param>
    /// <param name="MaxParts">构件数量上限。</param>
    /// <param name="TimeBudgetSeconds">读取预算秒数。</param>
    /// <param name="Save">是否落盘。</param>
    /// <param name="LibraryName">图库名。</param>
    /// <param name="Replace">是否覆盖已有库文件。</param>
    /// <param name="MaxFindings">最多返回的 finding 数。</param>
    /// <param name="PartName">只保留指定名称的 finding;null = 全量。</param>
    /// <param name="Progress">进度回调。可为空。</param>
    /// <param name="Settings">学习配置文件设置。</param>
    /// <param name="Pictures">图片工作项。</param>
    internal sealed record LearnDesignRequest(
        Learn.LearnScope Scope,
        IReadOnlyList<string>? Sections,
        int MaxParts,
        int TimeBudgetSeconds,
        bool Save,
        string? LibraryName,
        bool Replace,
        int MaxFindings,
        string? PartName = null,
        Action<int, string>? Progress = null,
        Learn.LearnSettings? Settings = null,
        Learn.LearnPictureJob? Pictures = null);
}
