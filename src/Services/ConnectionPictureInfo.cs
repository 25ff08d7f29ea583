using System;

namespace TeklaMcpServer.Services
{
    /// <summary>What is known about a picture besides its bytes - the sidecar beside it.</summary>
    public sealed class ConnectionPictureInfo
    {
        /// <summary>Captured from a model's joint.</summary>
        public const string PlannedSource = "planned";

        /// <summary>Taken of an installed detail.</summary>
        public const string BuiltSource = "built";

        /// <summary>The name of the entry the picture belongs to.</summary>
        public string EntryName { get; set; } = string.Empty;

        /// <summary>
        /// The content hash of the entry the picture was taken of; a picture whose hash no longer
        /// matches its entry is not current.
        /// </summary>
        public string ContentHash { get; set; } = string.Empty;

        /// <summary>planned | built.</summary>
        public string Source { get; set; } = PlannedSource;

        /// <summary>A description of the picture.</summary>
        public string Caption { get; set; }

        /// <summary>The model it was taken of.</summary>
        public string Model { get; set; }

        /// <summary>
        /// Written from the caller's arguments on save; null values are left out of the sidecar
        /// JSON.
        /// </summary>
        public string PrimaryProfile { get; set; }

        public string SecondaryProfile { get; set; }

        /// <summary>
        /// Stamped in UTC when the picture is saved. A copy or rename keeps the original time.
        /// </summary>
        public DateTime CapturedUtc { get; set; }
    }
}
