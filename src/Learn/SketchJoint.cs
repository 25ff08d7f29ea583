namespace TeklaMcpServer.Learn;

// A joint the worker is asked to settle — PrimaryId, SecondaryId, End — with Settled back.
public sealed record SketchJoint(int PrimaryId, int SecondaryId, string End)
{
    /// <summary>
    /// Starts false; set with a with-expression, since init blocks later assignment.
    /// </summary>
    public bool Settled { get; init; }
}
