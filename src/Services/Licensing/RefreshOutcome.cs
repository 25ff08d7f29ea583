namespace TeklaMcpServer.Services.Licensing
{
    /// <summary>What one licence refresh came to.</summary>
    /// <param name="Ran">Whether the refresh asked anything.</param>
    /// <param name="Why">Why it ran or did not.</param>
    /// <param name="Result">The answer it received.</param>
    public sealed record RefreshOutcome(bool Ran, string Why, LicenceCallResult Result = null);
}
