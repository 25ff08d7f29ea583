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
    public sealed record MacroAllowEntry(string MacroName, string? Sha256, bool IsWildcard)
    {
        /// <summary>The entry as it is written: "*", "subfolder/name.cs" or "subfolder/name.cs#sha256=&lt;pin&gt;".</summary>
        public override string ToString() =>
            IsWildcard ? MacroCatalog.AllowAnyEntry : Sha256 == null ? MacroName : MacroName + MacroCatalog.HashPinMarker + Sha256;
    }

    /// <summary>An allowlist entry that was not taken, and why.</summary>
    public sealed record MacroIgnoredAllowEntry(string Entry, string Reason);

    /// <summary>The macro allowlist: its entries, the ones ignored, the warnings and where it was read from.</summary>
    public sealed record MacroAllowList(
        System.Collections.Generic.IReadOnlyList<MacroAllowEntry> Entries,
        System.Collections.Generic.IReadOnlyList<MacroIgnoredAllowEntry> Ignored,
        System.Collections.Generic.IReadOnlyList<string> Warnings,
        string Source)
    {
        /// <summary>Running macros is enabled only when the list holds an entry.</summary>
        public bool Enabled => Entries.Count > 0;
    }
}
