namespace TeklaMcpServer.Learn
{
    /// <summary>
    /// An attribute value that the read instances of a component share: Agree of the Of instances that set
    /// the attribute give this Value, a Share of Agree / Of (rounded to two decimals).
    /// </summary>
    public sealed class SharedAttribute
    {
        public string Name { get; set; } = string.Empty;
        /// <summary>The attribute's label in the component's dialog; null when none is known.</summary>
        public string Label { get; set; }
        public string Value { get; set; } = string.Empty;
        /// <summary>The type word of the value, as LearnAttribute carries it.</summary>
        public string Type { get; set; } = "string";
        public double Share { get; set; }
        public int Agree { get; set; }
        public int Of { get; set; }
    }
}
