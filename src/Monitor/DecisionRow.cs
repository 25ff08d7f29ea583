using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// One recorded decision in one memory scope.
    /// </summary>
    internal sealed record DecisionRow(DecisionRecord Decision, MemoryScopeItem Scope)
    {
        /// <summary>Separates the same decision held by two scopes.</summary>
        public string Key => Scope.Path + "|" + Decision.Id;

        /// <summary>What the companion asked, not the internal code.</summary>
        public string Situation => DecisionWording.Situation(Decision.Kind, Decision.Key);

        /// <summary>
        /// The answer in readable wording.
        /// </summary>
        public string Answer => DecisionWording.Answer(
            Decision.Kind, Decision.Answer, Decision.AnswerText);
    }
}
