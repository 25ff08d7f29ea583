namespace TeklaMcpServer.Services
{
    /// <summary>The kind of value an object property takes, as PropertyValueConverter.KindOf reads it from its .NET type.</summary>
    public enum PropertyValueKind
    {
        String,
        Bool,
        Int,
        Double,
        Enum,
        Point,
    }

    /// <summary>What a property write call does: only previews (DryRun), writes, reads back and restores (Trial), or writes.</summary>
    public enum PropertyWriteMode
    {
        DryRun,
        Trial,
        Write,
    }
}
