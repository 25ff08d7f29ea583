using System.Collections.Generic;

namespace TeklaMcpServer.Structure
{
    /// <summary>A member as the storey finder reads it: id, role, both ends and, when known, its top.</summary>
    public sealed class StoreyMember
    {
        public int Id { get; set; }
        public string Role { get; set; } = string.Empty;
        public double[] Start { get; set; } = new double[3];
        public double[] End { get; set; } = new double[3];
        public double? TopZ { get; set; }
    }

    /// <summary>A storey: its name, elevation in mm, level text, grid label, where it was found, its
    /// beams and the share of the plan they cover.</summary>
    public sealed class StoreyInfo
    {
        public string Name { get; set; } = string.Empty;
        public double Elevation { get; set; }
        public string Level { get; set; } = string.Empty;
        public string Label { get; set; }
        public string Source { get; set; } = string.Empty;
        public int Beams { get; set; }
        public double PlanShare { get; set; }
    }

    /// <summary>A landing or platform between the storeys.</summary>
    public sealed class MinorLevelInfo
    {
        public string Kind { get; set; } = string.Empty;
        public double Elevation { get; set; }
        public string Level { get; set; } = string.Empty;
        public int Beams { get; set; }
        public string At { get; set; }
        public string Between { get; set; }
        public List<int> Ids { get; set; } = new List<int>();
    }

    /// <summary>A stair: where it is, the levels it runs between, its stringers, flights and landings.</summary>
    public sealed class StairInfo
    {
        public string At { get; set; }
        public string From { get; set; } = string.Empty;
        public string To { get; set; } = string.Empty;
        public string Storeys { get; set; }
        public int Stringers { get; set; }
        public int Flights { get; set; }
        public int Landings { get; set; }
        public List<int> Ids { get; set; } = new List<int>();
    }
}
