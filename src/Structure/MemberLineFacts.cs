using System.Collections.Generic;

namespace TeklaMcpServer.Structure
{
    /// <summary>One straight member line of the structure: members of one role and profile, where they stand,
    /// how long they are and how their ends or bases connect, with the sentence that says so.</summary>
    public sealed class MemberLineFacts
    {
        /// <summary>Member role: column, beam, rod, brace, ...</summary>
        public string Role { get; set; } = string.Empty;

        /// <summary>Null for a line of members; "more" for the line the leftover profiles of a role fold into.</summary>
        public string Kind { get; set; }

        public string Profile { get; set; } = string.Empty;

        public string Material { get; set; } = string.Empty;

        public int Count { get; set; }

        /// <summary>Sample model ids, at most 20.</summary>
        public List<int> Ids { get; set; } = new List<int>();

        /// <summary>Total mass of the members.</summary>
        public double Mass { get; set; }

        /// <summary>Grid places (columns) or spans (other roles).</summary>
        public string At { get; set; }

        /// <summary>Columns with no grid crossing under them.</summary>
        public int OffGrid { get; set; }

        /// <summary>Lengths in metres, as text.</summary>
        public string Length { get; set; }

        public string Levels { get; set; }

        /// <summary>Most storeys one column of the line runs through.</summary>
        public int? Storeys { get; set; }

        /// <summary>What the connection text is about: "bases", "ends" or "supports".</summary>
        public string ConnectionAt { get; set; }

        public string Connection { get; set; }

        /// <summary>The line as one sentence.</summary>
        public string Text { get; set; } = string.Empty;
    }
}
