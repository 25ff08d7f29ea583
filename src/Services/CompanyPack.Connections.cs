namespace TeklaMcpServer.Services;

public sealed partial record CompanyPack
{
    /// <summary>Whether a saved connection comes from the pack.</summary>
    public static bool IsCompany(ConnectionLibraryEntry entry) => entry.Scope == EntryScopeValue;
}
