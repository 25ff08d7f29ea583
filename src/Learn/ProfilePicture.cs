using TeklaMcpServer.Services.Sketch;

namespace TeklaMcpServer.Learn
{
    /// <summary>A picture of a profile with its file, title and caption.</summary>
    public sealed class ProfilePicture
    {
        public int? Joints { get; set; }

        public string Signature { get; set; }

        /// <summary>
        /// Defaults to "recipe" when no other kind is set.
        /// </summary>
        public string Kind { get; set; } = "recipe";

        public string File { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string Caption { get; set; } = string.Empty;
    }
}
