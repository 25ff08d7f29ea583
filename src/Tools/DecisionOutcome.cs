namespace TeklaMcpServer.Tools;

/// <summary>How a decision question ended (<see cref="DecisionAsk"/>): not asked, answered, or asked with no answer.</summary>
internal enum DecisionOutcome
{
    NotAsked,
    Answered,
    NoAnswer,
}
