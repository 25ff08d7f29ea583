namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The property changes modify_parts asks for; a null field is left as it is.
    /// </summary>
    public sealed record PartPropertyChanges(
        string Profile,
        string Material,
        string PartClass,
        string Name,
        string Finish,
        NumberingPatch Numbering,
        PositionPatch Position,
        OffsetPatch StartOffset,
        OffsetPatch EndOffset)
    {
        /// <summary>True when the call asks for no change at all.</summary>
        public bool IsEmpty => Profile == null && Material == null && PartClass == null && Name == null && Finish == null
            && Numbering == null && Position == null && StartOffset == null && EndOffset == null;
    }
}
