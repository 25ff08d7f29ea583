using System.Collections.Generic;
using System.Linq;

namespace TeklaMcpServer.Structure
{
    /// <summary>Something left to do in the model: its kind, the words, the members, the line they
    /// sit on and where.</summary>
    public sealed class UnfinishedItem
    {
        public string Kind { get; set; } = string.Empty;
        public string Text { get; set; } = string.Empty;
        public List<int> Ids { get; set; } = new List<int>();
        public string Line { get; set; } = string.Empty;
        public string At { get; set; } = string.Empty;
        /// <summary>How many feet and free ends an isolated member was reached through.</summary>
        public int IsolatedPointCount { get; set; }
        /// <summary>Whether both members of an unjoined pair are joined to something else.</summary>
        public bool MembersConnectElsewhere { get; set; }
    }

    /// <summary>The unfinished items of one kind: count, words, example places and member ids.</summary>
    public sealed class UnfinishedGroup
    {
        public string Kind { get; set; } = string.Empty;
        public int Count { get; set; }
        public string Text { get; set; } = string.Empty;
        public List<string> Examples { get; set; } = new List<string>();
        public List<int> Ids { get; set; } = new List<int>();
    }

    /// <summary>A connection in use: a named component, a by-hand recipe or unanalysed pairs.</summary>
    public sealed class ConnectionUse
    {
        public string Label { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public int Count { get; set; }
        /// <summary>How many of the pairs were asserted, when some were inferred; null otherwise.</summary>
        public int? Analysed { get; set; }
        public List<string> JointTypes { get; set; } = new List<string>();
    }

    /// <summary>One family of alike trusses.</summary>
    public sealed class TrussFamilyFacts
    {
        public int Count { get; set; }
        public string Shape { get; set; } = string.Empty;
        public string WebPattern { get; set; }
        public string Between { get; set; }
        public string Span { get; set; } = string.Empty;
        public string BottomLevel { get; set; } = string.Empty;
        public string TopLevel { get; set; } = string.Empty;
        public double? PitchDegrees { get; set; }
        public string Depth { get; set; } = string.Empty;
        public List<string> ChordProfiles { get; set; } = new List<string>();
        public List<string> WebProfiles { get; set; } = new List<string>();
        public int Pieces { get; set; }
        public int Purlins { get; set; }
        public List<string> Trusses { get; set; } = new List<string>();
        public List<int> Ids { get; set; } = new List<int>();
        public string GridLines { get; set; }
        public string SplicesAt { get; set; }
        public List<string> Splices { get; set; }
        public string Bearing { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>A group of plan braces: profile, count, whether in the roof, the bay and the truss lines it joins.</summary>
    public sealed class PlanBracingFacts
    {
        public string Profile { get; set; } = string.Empty;
        public int Count { get; set; }
        public bool Roof { get; set; }
        public string Bay { get; set; }
        public List<string> BetweenTrusses { get; set; } = new List<string>();
        public List<int> Ids { get; set; } = new List<int>();
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>One level of the model: its name, level text, kind, beams and spans.</summary>
    public sealed class LevelFacts
    {
        public string Name { get; set; } = string.Empty;
        public string Level { get; set; } = string.Empty;
        public string Kind { get; set; } = string.Empty;
        public int Beams { get; set; }
        public List<string> Spans { get; set; } = new List<string>();
    }

    /// <summary>A truss read from the members: its name, shape, members by role, sizes, pieces,
    /// splices, bearings and the purlins it carries.</summary>
    public sealed class TrussInfo
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Shape { get; set; } = string.Empty;
        public string WebPattern { get; set; }
        public string GridLine { get; set; }
        public string Between { get; set; }
        public string StartLine { get; set; }
        public double SpanMm { get; set; }
        public double DepthMinMm { get; set; }
        public double DepthMaxMm { get; set; }
        public string BottomLevel { get; set; } = string.Empty;
        public string TopLevel { get; set; } = string.Empty;
        public double? PitchDegrees { get; set; }
        public List<string> ChordProfiles { get; set; } = new List<string>();
        public List<string> WebProfiles { get; set; } = new List<string>();
        public List<int> BottomChords { get; set; } = new List<int>();
        public List<int> TopChords { get; set; } = new List<int>();
        public List<int> Verticals { get; set; } = new List<int>();
        public List<int> Diagonals { get; set; } = new List<int>();
        public List<int> EndPosts { get; set; } = new List<int>();
        public List<int> DetailWebs { get; set; } = new List<int>();
        public bool ShopAssembled { get; set; }
        public List<TrussPiece> Pieces { get; set; } = new List<TrussPiece>();
        public List<TrussSplice> Splices { get; set; } = new List<TrussSplice>();
        public List<TrussBearing> Bearings { get; set; } = new List<TrussBearing>();
        public List<int> Purlins { get; set; } = new List<int>();

        /// <summary>Every member of the truss: chords, webs and the short webs read as details.</summary>
        public IEnumerable<int> MemberIds => BottomChords.Concat(TopChords).Concat(Verticals).Concat(Diagonals).Concat(EndPosts).Concat(DetailWebs);
    }

    /// <summary>One shop piece of a truss: its assembly mark and members.</summary>
    public sealed class TrussPiece
    {
        public string AssemblyMark { get; set; }
        public List<int> MemberIds { get; set; } = new List<int>();
    }

    /// <summary>A field splice of a chord: where along the truss, which chord, how it is joined.</summary>
    public sealed class TrussSplice
    {
        public double AtMm { get; set; }
        public string Chord { get; set; } = string.Empty;
        public string Connection { get; set; } = string.Empty;
        public string At { get; set; } = string.Empty;
        public List<int> MemberIds { get; set; } = new List<int>();
    }
}
