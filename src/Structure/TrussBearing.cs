namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// One support-on-joint pairing for a truss: the member whose end rests on it, the joint
    /// carrying it, and the member the end reaches. Plain data.
    /// </summary>
    public sealed class TrussBearing
    {
        /// <summary>The model id of the member whose end bears on the joint - the support.</summary>
        public int SupportId { get; set; }

        /// <summary>The support's classification.</summary>
        public string SupportRole { get; set; } = "";

        /// <summary>The support's profile.</summary>
        public string SupportProfile { get; set; } = "";

        /// <summary>The connection name at the joint, or the empty string when none is found.</summary>
        public string Connection { get; set; } = "";

        /// <summary>Where the joint is, named in words.</summary>
        public string At { get; set; } = "";

        /// <summary>An identifier for the joint.</summary>
        public string Joint { get; set; } = "";

        /// <summary>The model id of the member the support's end reaches at this joint.</summary>
        public int MemberId { get; set; }
    }
}
