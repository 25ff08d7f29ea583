namespace TeklaMcpServer.Services
{
    /// <summary>One configured macro root and its validation result.</summary>
    public sealed record MacroRoot(int Index, string Path, string Problem);

    /// <summary>One discovered macro file under a macro root.</summary>
    public sealed record MacroFile(int RootIndex, string Root, string RelativePath,
                                   string MacroName, string Name, string Subfolder, string FullPath);

    /// <summary>A problem found while scanning a macro root.</summary>
    public sealed record MacroScanIssue(int RootIndex, bool Blocking, string Message);

    /// <summary>The result of one macro scan.</summary>
    public sealed record MacroScan(
        System.Collections.Generic.List<MacroFile> Files,
        System.Collections.Generic.List<MacroScanIssue> Issues,
        bool Truncated);

    /// <summary>A parsed allowlist entry.</summary>
    public sealed record MacroAllowEntry(string? Sha256Placeholder_Unused = null)
    {
    }
}
