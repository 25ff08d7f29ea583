namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Thrown when an action needs the user's yes first: carries the question to ask and what it is about.
    /// </summary>
    public sealed class ConfirmRequiredException : ModelEditValidationException
    {
        /// <summary>
        /// Targets is the ConfirmTargets hash of the object set the question names, or null when
        /// the confirm is about a count only.
        /// </summary>
        public ConfirmRequiredException(string message, string kind, int count, string title, string question, string? targets)
            : base(message)
        {
            Kind = kind;
            Count = count;
            Title = title;
            Question = question;
            Targets = targets;
        }

        public ConfirmRequiredException(string message, string kind, int count, string title, string question)
            : this(message, kind, count, title, question, null)
        {
        }

        public string Kind { get; }

        public int Count { get; }

        public string Title { get; }

        public string Question { get; }

        public string? Targets { get; }
    }
}
