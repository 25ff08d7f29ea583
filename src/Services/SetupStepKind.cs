namespace TeklaMcpServer.Services
{
    /// <summary>The steps setup lists, in the order a new user does them.</summary>
    public enum SetupStepKind
    {
        Terms,
        Licence,
        Assistants,
        Updates
    }
}
