using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Structure
{
    /// <summary>
    /// Wire shape of the structure briefing: counts and evidence about the structural
    /// shape of the model.
    /// </summary>
    public sealed class StructureFacts
    {
        /// <summary>The model's recorded name; empty when it has none.</summary>
        public string Model { get; set; } = string.Empty;

        /// <summary>Which parts the measurement read.</summary>
        public string Scope { get; set; } = string.Empty;

        /// <summary>Model storeys.</summary>
        public StoreyResult Storeys { get; set; }

        /// <summary>Counts of the model's structure.</summary>
        public StructureCounts Counts { get; set; } = new StructureCounts();

        /// <summary>Grid facts, one entry per axis direction.</summary>
        public List<GridDirectionFacts> Grid { get; set; } = new List<GridDirectionFacts>();

        /// <summary>Distinct levels.</summary>
        public List<LevelFacts> Levels { get; set; } = new List<LevelFacts>();

        /// <summary>Framing evidence per axis.</summary>
        public List<FramingFacts> Framing { get; set; } = new List<FramingFacts>();

        /// <summary>Bracing crossings count.</summary>
        public int BracingCrossings { get; set; }

        /// <summary>BracingCrossings spoken as a sentence.</summary>
        public string BracingCrossingsText { get; set; }

        /// <summary>
        /// Kept out of the JSON briefing by the attribute, and internal so only code in this
        /// assembly can read or set it. Unlike most string members here it has no initial value, so
        /// it stays null until something assigns it; code reading it should allow for null.
        /// Renaming it or removing the attribute changes nothing on the wire only while it stays
        /// non-public, because System.Text.Json by default writes public properties alone.
        /// </summary>
        [JsonIgnore]
        internal string BracingCrossingsMost { get; set; }

        /// <summary>Cantilever count.</summary>
        public int Cantilevers { get; set; }

        /// <summary>Cantilevers spoken as a sentence.</summary>
        public string CantileversText { get; set; }

        /// <summary>Ids of the cantilever parts.</summary>
        public List<int> CantileverIds { get; set; } = new List<int>();

        /// <summary>Count of members with ends outside the scope.</summary>
        public int EndsOutsideScope { get; set; }

        /// <summary>Ids of members with ends outside the scope.</summary>
        public List<int> EndsOutsideScopeIds { get; set; } = new List<int>();

        /// <summary>Members whose ends could not be checked.</summary>
        public int EndsOutsideScopeUnchecked { get; set; }

        /// <summary>Joint parts found.</summary>
        public int JointsFound { get; set; }

        /// <summary>Members the joint scan read.</summary>
        public int JointsAnalysed { get; set; }

        /// <summary>Distinct straight member lines.</summary>
        public List<MemberLineFacts> MemberLines { get; set; } = new List<MemberLineFacts>();

        /// <summary>Lateral-stability evidence per axis.</summary>
        public List<StabilityFacts> Stability { get; set; } = new List<StabilityFacts>();

        /// <summary>Truss-family evidence.</summary>
        public List<TrussFamilyFacts> Trusses { get; set; } = new List<TrussFamilyFacts>();

        /// <summary>Plan bracing evidence.</summary>
        public List<PlanBracingFacts> PlanBracing { get; set; } = new List<PlanBracingFacts>();

        /// <summary>Connections in use.</summary>
        public List<ConnectionUse> Connections { get; set; } = new List<ConnectionUse>();

        /// <summary>Unfinished items.</summary>
        public List<UnfinishedItem> Unfinished { get; set; } = new List<UnfinishedItem>();

        /// <summary>Unfinished items by group.</summary>
        public List<UnfinishedGroup> UnfinishedGroups { get; set; } = new List<UnfinishedGroup>();

        /// <summary>True total of unfinished items.</summary>
        public int UnfinishedCount { get; set; }

        /// <summary>Whether the lists were truncated.</summary>
        public bool Truncated { get; set; }

        /// <summary>Structural systems spoken as a sentence.</summary>
        public string Systems { get; set; }

        /// <summary>Notes.</summary>
        public List<string> Notes { get; set; } = new List<string>();

        /// <summary>Concrete-member facts.</summary>
        public ConcreteFacts Concrete { get; set; }
    }
}
