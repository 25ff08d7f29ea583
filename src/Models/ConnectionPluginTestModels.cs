/*
 * Data-only shapes for connection plugin tooling: typed test case results, a catalog of plugin
 * kinds and their accepted inputs, named examples, per-joint checks with their last recorded run,
 * and cope member and cope section records. The types hold values and no logic of their own. The
 * cope member record uses System.Text.Json attributes, so its JSON round trip keeps keys it does
 * not model. Nullable value types keep an absent value apart from zero or false.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using TeklaMcpServer.Services.ConnectionPlugins;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// One typed plugin test case.
    /// </summary>
    public sealed class ConnectionPluginTestCaseDto
    {
        /// <summary>
        /// Name and Message start as empty strings, so they read as non-null until something
        /// assigns null; every other reference property here starts as null.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public string Outcome { get; set; }
        public bool Passed { get; set; }
        public bool Built { get; set; }
        public string Reason { get; set; }
        public string Expect { get; set; }
        public List<string> ExpectMessage { get; set; }
        public List<string> Notes { get; set; }
        public List<ConnectionPreviewObject> Objects { get; set; }
        /// <summary>Visualization-only rig objects.</summary>
        public List<ConnectionPreviewObject> Rig { get; set; }
        public PluginPoint Origin { get; set; }
        public List<string> RigNotes { get; set; }
        public string Message { get; set; } = string.Empty;
        public string Picture { get; set; }
        public string PictureNote { get; set; }
        public List<string> Left { get; set; }
        /// <summary>
        /// Seconds is a plain double, so an unset value reads as 0 and cannot be told apart from a
        /// measured zero.
        /// </summary>
        public double Seconds { get; set; }
    }

    public sealed class ConnectionPluginKindsDto
    {
        /// <summary>
        /// Every list starts empty rather than null, so a fresh instance serializes as empty arrays
        /// and callers can Add without a null check.
        /// </summary>
        public List<ConnectionPluginKindDto> Kinds { get; set; } = new List<ConnectionPluginKindDto>();
        public List<string> InputTypes { get; set; } = new List<string>();
        public List<string> TestLayouts { get; set; } = new List<string>();
        public List<string> SourceKinds { get; set; } = new List<string>();
        public List<string> ParameterTypes { get; set; } = new List<string>();
        public List<string> BuildingBlocks { get; set; } = new List<string>();
        public List<string> Future { get; set; } = new List<string>();
    }

    public sealed class ConnectionPluginKindDto
    {
        public string Kind { get; set; } = string.Empty;
        public string Base { get; set; } = string.Empty;
        public string Inputs { get; set; } = string.Empty;
        public string Insert { get; set; } = string.Empty;
        public string Use { get; set; } = string.Empty;
    }

    public sealed class ConnectionPluginExampleDto
    {
        public string Name { get; set; } = string.Empty;
        public string Title { get; set; }
        public string Description { get; set; }
    }

    public sealed class ConnectionPluginCheckDto
    {
        public string Joint { get; set; }
        /// <summary>
        /// JointId is nullable and set separately from Joint, so a check may carry a joint name
        /// with no id, or an id with no name.
        /// </summary>
        public int? JointId { get; set; }
        public List<string> Members { get; set; }
        public Dictionary<string, object> Values { get; set; }
        public List<string> Ranges { get; set; }
        public List<ConnectionPluginIssueDto> Issues { get; set; }
        public List<ConnectionPluginIssueDto> ProposedIssues { get; set; }
        public ConnectionPluginRunDto LastRun { get; set; }
        public ConnectionPreviewOutcome CheckRun { get; set; }
    }

    public sealed class ConnectionPluginRunDto
    {
        public string Utc { get; set; }
        public string Status { get; set; }
        public List<ConnectionPluginIssueDto> Issues { get; set; }
        public string Reason { get; set; }
        public List<string> Notes { get; set; }
        /// <summary>
        /// This is a three-state flag; null stays distinct from false when the run is read back or
        /// serialized.
        /// </summary>
        public bool? ValuesChangedSince { get; set; }
        public string File { get; set; }
    }

    /// <summary>
    /// Every positional parameter defaults to null, so a cope can be built with only the values
    /// that are known, and deserialization leaves absent keys null.
    /// </summary>
    public sealed record CopeMemberDto(
        string Member = null,
        string End = null,
        string Flange = null,
        double? Depth = null,
        double? Length = null,
        double? Radius = null)
    {
        /// <summary>
        /// Unknown keys are carried forward unchanged instead of being
        /// discarded.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, JsonElement> UnknownKeys { get; init; }
    }

    /// <summary>
    /// StationFromEnd and ExpectedFace are required, non-nullable values, while the three height
    /// values and FaceAfter may be null; record equality compares all seven values, including
    /// Message.
    /// </summary>
    public sealed record CopeSectionCheckDto(
        double StationFromEnd,
        double? HeightBefore,
        double? HeightAfter,
        double? ExpectedHeightAfter,
        double? FaceAfter,
        double ExpectedFace,
        string Message);
}
