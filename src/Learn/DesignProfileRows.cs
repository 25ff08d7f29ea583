using System.Collections.Generic;

namespace TeklaMcpServer.Learn
{
    // ---------- MEMBERS ----------

    /// <summary>The structural members by role; RolesRefined says the joint scan's roles were applied.</summary>
    public sealed class MembersSection
    {
        public int Count { get; set; }
        public bool RolesRefined { get; set; }
        public List<RoleStats> Roles { get; set; } = new List<RoleStats>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>A primary and secondary profile joined by one kind of connection, and how often.</summary>
    public sealed class ProfilePair
    {
        public string Primary { get; set; } = string.Empty;
        public string Secondary { get; set; } = string.Empty;
        public int Count { get; set; }
    }

    // ---------- GRIDS ----------

    /// <summary>One rectangular grid: its coordinate and label strings and the spacings between its lines.</summary>
    public sealed class GridInfo
    {
        public string CoordinateX { get; set; } = string.Empty;
        public string CoordinateY { get; set; } = string.Empty;
        public string CoordinateZ { get; set; } = string.Empty;
        public string LabelX { get; set; } = string.Empty;
        public string LabelY { get; set; } = string.Empty;
        public string LabelZ { get; set; } = string.Empty;
        public List<double> SpacingsX { get; set; } = new List<double>();
        public List<double> SpacingsY { get; set; } = new List<double>();
    }

    // ---------- UDAS ----------

    /// <summary>User attributes filled on the sampled parts.</summary>
    public sealed class UdasSection
    {
        public int PartsSampled { get; set; }
        public int PartsInScope { get; set; }
        public int PartsWithAny { get; set; }
        public List<UdaUse> Filled { get; set; } = new List<UdaUse>();
        public List<string> Notes { get; set; } = new List<string>();
    }

    /// <summary>One user attribute: on how many sampled parts, what share, and some of its values.</summary>
    public sealed class UdaUse
    {
        public string Name { get; set; } = string.Empty;
        public int Parts { get; set; }
        public double Share { get; set; }
        public List<string> Samples { get; set; } = new List<string>();
    }

    // ---------- DRAWING SETTINGS ----------

    /// <summary>One setting that differs between the compared files: its key and each file's value.</summary>
    public sealed class DrawingSettingDifference
    {
        public string Key { get; set; } = string.Empty;
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>The stored drawing settings files read, their comparison when asked, and notes.</summary>
    public sealed class DrawingSettingsDetailsResult
    {
        public List<DrawingSettingsDetail> Details { get; set; } = new List<DrawingSettingsDetail>();
        public DrawingSettingsComparison Comparison { get; set; }
        public List<string> Notes { get; set; } = new List<string>();
    }
}
