namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The parameters shared by the drawing-creation calls: sheet number, replace, confirm and attributes.
    /// </summary>
    internal sealed record CreateDrawingOptions(
        int? SheetNumber,
        bool Replace,
        bool Confirm,
        string Attributes)
    {
        public static readonly CreateDrawingOptions Default = new(null, false, false, "standard");

        /// <summary>
        /// True when the drawing will be formatted with a named settings file rather than with "standard".
        /// </summary>
        public static bool NeedsSettingsCheck(string attributes) =>
            !string.Equals(attributes?.Trim(), "standard", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The refusal a replace=true call makes before the old drawing is deleted, or null to proceed.
        /// A check whose result is unknown (null) does not refuse.
        /// </summary>
        public static string ReplacePrecheckRefusal(string kind, bool? numberingUpToDate, string attributes, bool? settingsFound) =>
            numberingUpToDate == false
                ? $"refused: this {kind}'s numbering is not up to date, and Tekla does not create {kind} drawings until it is, so replace=true would delete the old drawing and then fail to create the new one. Run numbering (obdedor_run_numbering, dryRun first) and call again. Nothing was deleted or created."
            : settingsFound == false
                ? $"refused: no saved drawing settings file named '{attributes}' was found in the model, project, firm or system folders, so replace=true would delete the old drawing and then fail to create the new one. Check the name with obdedor_find_drawing_settings, or pass attributes=\"standard\". Nothing was deleted or created."
                : null;
    }
}
