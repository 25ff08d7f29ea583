namespace TeklaMcpServer.Services.OfficeCatalog;

/// <summary>The result of checking an office catalog entry's content: a verdict and why.</summary>
/// <param name="Verdict">The verdict</param>
/// <param name="Why">The reason, null when there is none</param>
public sealed record OfficeCatalogContentCheck(OfficeCatalogContentVerdict Verdict, string? Why)
{
    /// <summary>A passed check with no reason.</summary>
    public static readonly OfficeCatalogContentCheck Ok = new(OfficeCatalogContentVerdict.Checked, null);
}
