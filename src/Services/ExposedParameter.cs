namespace TeklaMcpServer.Services
{
    /// <summary>One attribute a componentised part exposes.</summary>
    /// <param name="Attribute">The attribute name as the stored parameters carry it.</param>
    /// <param name="Label">Free-form label: empty when none was given.</param>
    /// <param name="Type">The attribute's type.</param>
    /// <param name="Tab">Authored tab: free-form, empty when none was given.</param>
    public sealed record ExposedParameter(string Attribute, string Label, string Type, string Tab)
    {
        /// <summary>The word the attribute's type is labelled with.</summary>
        public string TypeWord { get; init; }
    }
}
