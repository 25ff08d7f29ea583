namespace TeklaMcpServer.Services;

/// <summary>
/// Delegation of the editions rule to Edition-aware configuration
/// recognition (TeklaEditions).
/// </summary>
/// <remarks>
/// The measure tools hold the configuration as read from the Tekla api
/// and delegate; recognition maps it to its Edition definition. An
/// unrecognised configuration is null: without certain knowledge of
/// what runs, nothing is reported or refused.
/// </remarks>
public static class TeklaConfigurationRules
{
    /// <summary>
    /// Variable a Tekla process reads to override which configuration
    /// the server recognises, for the automatic tests of the server.
    /// </summary>
    /// <remarks>
    /// Not an advertised control: a Tekla of the user never has it set,
    /// so nothing in a working installation depends on it.
    /// </remarks>
    public const string TestVariable = "TEKLA_MCP_TEST_TEKLA_CONFIGURATION";

    /// <summary>
    /// Editions definition of a configuration name as the Tekla api
    /// reports it (ModelConfiguration.Name).
    /// </summary>
    /// <param name="enumName"> Configuration name.</param>
    /// <param name="source"> Origin of the reading: api or tla.</param>
    /// <returns> Definition, or null when unrecognised.</returns>
    public static TeklaConfigurationInfo From(string enumName, string source = "api")
    {
        // The source is passed through unchanged, and a null for an unrecognised name reaches the
        // caller as is.
        return TeklaEditions.From(enumName, source);
    }

    /// <summary>
    /// Note for a configuration that numbers no steel (Graphite,
    /// Carbon): position marks of steel cannot be given or put back.
    /// </summary>
    /// <remarks>
    /// Null otherwise, so nothing changes on configurations with steel
    /// numbering or on an unrecognised one.
    /// </remarks>
    public static string NoSteelNumberingNote(TeklaConfigurationInfo config)
    {
        // Only a definition that states it lacks steel numbering gets a note. Comparing with false
        // leaves an unrecognised (null) configuration without one.
        return config is not null && config.NumbersSteel == false
            ? $"The {config.Name} edition numbers no steel or precast assemblies, so position marks of steel cannot be given or put back."
            : null;
    }

    /// <summary>
    /// Refusal text when numbering is run in a configuration without
    /// steel numbering: such an edition delivers the machine calls but
    /// assigns no mark, and the objects remain without one, silently.
    /// </summary>
    public static string NumberingRefusal(TeklaConfigurationInfo config)
    {
        // Config must be non-null here because its name is read. When the edition table has no
        // refusal of its own for this tool, the fixed text below is used.
        return TeklaEditions.Refusal(config.Name, "obdedor_run_numbering", null)
            ?? $"refused: the {config.Name} edition of Tekla Structures numbers no steel or precast assemblies. Nothing was done.";
    }
}
