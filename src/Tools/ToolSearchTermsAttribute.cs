namespace TeklaMcpServer.Tools;

/// <summary>
/// Terms that help a client's tool search find a tool whose name does not say what it does:
/// the synonym, the object type and the acronym.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Method)]
public sealed class ToolSearchTermsAttribute(string terms) : System.Attribute
{
    /// <summary>
    /// Search terms in a single string, as the attribute was given them.
    /// </summary>
    public string Terms { get; } = terms;
}
