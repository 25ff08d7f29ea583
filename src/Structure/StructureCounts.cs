/*
 * Holds integer tallies of what a structure contains, from members by kind and role through
 * trusses, cladding and deck sheets to bolt groups, welds and components. Each count starts at
 * zero and is set freely, and nothing here ties one count to another.
 */
namespace TeklaMcpServer.Structure
{
    public sealed class StructureCounts
    {
        public int Members { get; set; }
        public int Columns { get; set; }
        public int Beams { get; set; }
        /// <summary>
        /// Set independently of Beams; no code here makes primary and secondary beams add up to the
        /// beam total.
        /// </summary>
        public int PrimaryBeams { get; set; }
        public int SecondaryBeams { get; set; }
        public int Purlins { get; set; }
        public int Rafters { get; set; }
        public int Braces { get; set; }
        public int RodBraces { get; set; }
        public int Hangers { get; set; }
        public int CraneGirders { get; set; }
        public int FlyBraces { get; set; }
        public int Concrete { get; set; }
        public int Cantilevers { get; set; }
        public int Apart { get; set; }
        public int Rods { get; set; }
        public int Trusses { get; set; }
        public int TrussChords { get; set; }
        public int TrussWebs { get; set; }
        public int CladdingMembers { get; set; }
        public int DeckSheets { get; set; }
        public int DetailParts { get; set; }
        public int BoltGroups { get; set; }
        public int Welds { get; set; }
        public int Components { get; set; }
    }
}
