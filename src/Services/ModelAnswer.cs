namespace TeklaMcpServer.Services
{
	/// <summary>
	/// The model's answer — or the disposition when there is none. Refusal, timeout and an
	/// unusable reply are ordinary outcomes a caller reads from the value, never exceptions and
	/// never text.
	/// </summary>
	public sealed record ModelAnswer(
		ModelAnswerOutcome Outcome,
		string Text,
		string Model = null,
		string StopReason = null,
		string Note = null,
		long Ms = 0,
		bool TimedOut = false)
	{
		/// <summary>
		/// Text is meaningful only when this is true; every other outcome carries its reason in
		/// Outcome, StopReason or Note.
		/// </summary>
		public bool IsAnswered => Outcome == ModelAnswerOutcome.Answered;
	}

	/// <summary>How a request to the model ended: answered, refused, timed out, or with a reply that could not be used.</summary>
	public enum ModelAnswerOutcome { Answered, Refused, TimedOut, Unusable }
}
