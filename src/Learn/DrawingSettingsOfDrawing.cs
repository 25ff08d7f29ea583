namespace TeklaMcpServer.Learn
{
    // The settings one named drawing uses: reported for confirmation,
    // never set.
    public sealed class DrawingMarkSettings
    {
        /// <summary>
        /// Every field can be null, so a setting that is not in effect is left out of the written
        /// JSON.
        /// </summary>
        public int? Create { get; set; }
        public string SettingsFile { get; set; }
        public double? MinWeldSize { get; set; }
        public bool? InAllViews { get; set; }
    }

    public sealed class DrawingSettingsView
    {
        // Its name, its creation, the setting it uses, and the scale
        // the view is placed at.
        public string Name { get; set; } = string.Empty;
        public string Creation { get; set; } = string.Empty;
        public string ViewSettings { get; set; }
        /// <summary>
        /// Null when no scale is known; left out of the written JSON.
        /// </summary>
        public double? ViewScale { get; set; }
    }
}
