namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// One parameter value a connection plug-in does not allow: the parameter (tag, name, label), the value,
    /// the range or options it allows, why (the source of the rule) and the whole issue as one sentence.
    /// </summary>
    public sealed class ConnectionPluginIssueDto
    {
        public string Parameter { get; set; } = string.Empty;
        public string Tag { get; set; }
        public string Label { get; set; }
        /// <summary>Null when the value is not a number.</summary>
        public double? Value { get; set; }
        public string ValueNote { get; set; }
        public double? Min { get; set; }
        public double? Max { get; set; }
        public string Allowed { get; set; }
        public string Why { get; set; }
        /// <summary>Where the rule came from: definition, members, ...</summary>
        public string Source { get; set; }
        public string Text { get; set; } = string.Empty;
    }
}
