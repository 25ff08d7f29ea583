namespace TeklaMcpServer.Services;

/// <summary>How a question to the user ended: answered, declined, cancelled (or no usable answer), or it could not be asked.</summary>
public enum QuestionOutcome
{
    Accepted,
    Declined,
    Cancelled,
    Unavailable,
}
