namespace TeklaMcpServer.Services;

/// <summary>The answer to one question put to the user.</summary>
/// <typeparam name="T">The type the question asked for.</typeparam>
public sealed record QuestionAnswer<T>(
    QuestionOutcome Outcome,
    T Value,
    string Note = null,
    bool TimedOut = false)
{
    /// <summary>True only when there is a value to act on.</summary>
    public bool IsAccepted => Outcome == QuestionOutcome.Accepted;
}
