/*
 * Holds facts about one grid direction: integer line, bay and Grid values, and three text fields
 * that start empty rather than null.
 */
namespace TeklaMcpServer.Structure
{
    public sealed class GridDirectionFacts
    {
        public int Lines { get; set; }
        public int Bays { get; set; }
        public int Grid { get; set; }
        public string Labels { get; set; } = string.Empty;
        public string Spacings { get; set; } = string.Empty;
        public string LinesRun { get; set; } = string.Empty;
    }
}
