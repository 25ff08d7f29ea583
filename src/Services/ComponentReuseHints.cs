using System.Globalization;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// The obdedor_save_connection call that reuses a built model's join, and the
    /// obdedor_apply_connection call that follows it.
    /// </summary>
    public static class ComponentReuseHints
    {
        /// <summary>
        /// The save-and-apply hint for a built component's identifier, by its kind
        /// (connection, detail or component).
        /// <paramref name="typeName"/> is the model component's Tekla type name.
        /// Empty for any other kind.
        /// </summary>
        public static string SaveHint(string typeName, int id)
        {
            // The id is written with the invariant culture so the call text reads the same on any
            // machine locale.
            string fromComponent = "obdedor_save_connection(name, fromComponent: " + id.ToString(CultureInfo.InvariantCulture) + ")";
            // The type name is matched exactly and with case, so any other spelling gets no hint.
            switch (typeName)
            {
                case "Connection":
                    return " Reuse: " + fromComponent + ", then obdedor_apply_connection(name, allJoints: true).";
                case "Detail":
                    return " Reuse: " + fromComponent + ", then obdedor_apply_connection(name, primary: <member>), or allJoints: true with guids (the members).";
                case "Component":
                    return " Reuse: " + fromComponent + ", then obdedor_apply_connection(name, primary, secondaries) in its input order (object inputs only).";
                default:
                    return string.Empty;
            }
        }
    }
}
