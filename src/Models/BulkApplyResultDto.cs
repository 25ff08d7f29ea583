using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    // RESPONSE DTOs for the bulk_connection_setup_from_selection tool.

    /// <summary>
    /// The full result of a bulk connection apply — successes, failures, skips,
    /// and the library connection that ran. <c>SkippedJoints</c> lists the joints
    /// left unapplied, with a reason; <c>SkippedListTruncated</c> tells when that
    /// list was cut short.
    /// </summary>
    public sealed record BulkApplyResultDto(
        bool Success,
        string? Mode,
        bool DryRun,
        int JointsFound,
        int Run,
        int Succeeded,
        int Failed,
        int Skipped,
        bool? Committed,
        string? CommitError,
        IReadOnlyList<BulkJointResultDto>? Joints,
        IReadOnlyList<BulkSkippedJointDto>? SkippedJoints,
        bool SkippedListTruncated,
        IReadOnlyList<AmbiguousJointDto>? Ambiguous,
        IReadOnlyList<IgnoredObjectDto>? Ignored,
        AppliedConnectionDto? LibraryConnection,
        string? Message,
        int? JointsLeft = null,
        int? JointsToBuild = null,
        bool? StoppedOnTime = null,
        int? TimeBudgetSeconds = null,
        double? SecondsPerJoint = null,
        // Time spent finding the selected beams' joints.
        double? SearchSeconds = null,
        // True when the apply reused a pinned joint list rather than
        // rediscovering the joints.
        bool? JointListReused = null,
        // Age of the pinned list in seconds, on a discovery-reusing call.
        double? JointListAgeSeconds = null,
        // How the joints were measured; names which measuring mode ran.
        JointMeasuringDto? Measuring = null,
        // True when the joint rows above were cut to keep the response small.
        bool? JointRowsTruncated = null,
        // Time spent turning the framing into joints.
        double? PlanningSeconds = null,
        // Per-list row counts folded away by caps.
        IReadOnlyDictionary<string, int>? RowsTruncated = null)
    {
        /// <summary>Joints not yet applied — left after a time-bounded run.</summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public int? JointsLeft { get; init; } = JointsLeft;

        /// <summary>The joint count the run planned to apply (batched mode).</summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public int? JointsToBuild { get; init; } = JointsToBuild;

        /// <summary>True when the run stopped on its time budget, not on completion.</summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public bool? StoppedOnTime { get; init; } = StoppedOnTime;

        /// <summary>The per-call apply time budget, in seconds.</summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public int? TimeBudgetSeconds { get; init; } = TimeBudgetSeconds;

        /// <summary>Measured apply speed, in seconds per joint.</summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public double? SecondsPerJoint { get; init; } = SecondsPerJoint;

        /// <summary>
        /// Each optional positional member is redeclared as a property, initialised from its
        /// parameter, so the attribute can sit on it. A plain positional member would always be
        /// serialised, and every reply would carry these keys as null.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public double? SearchSeconds { get; init; } = SearchSeconds;

        /// <summary>
        /// Null means the discovery path did not report on reuse. False is still written, so false
        /// and absent mean different things to a reader.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public bool? JointListReused { get; init; } = JointListReused;

        /// <summary>
        /// This only has meaning when JointListReused is true. Nothing here enforces that pairing,
        /// so a caller setting one without the other gets both written as given.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public double? JointListAgeSeconds { get; init; } = JointListAgeSeconds;

        /// <summary>
        /// Left null, the whole measuring block is omitted rather than written as an empty object.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public JointMeasuringDto? Measuring { get; init; } = Measuring;

        /// <summary>
        /// Null and false both mean the rows are complete, but only false is written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public bool? JointRowsTruncated { get; init; } = JointRowsTruncated;

        /// <summary>
        /// Like the other timings, zero is written and null is dropped. A zero value reports a
        /// measured instant step, not a missing figure.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public double? PlanningSeconds { get; init; } = PlanningSeconds;

        /// <summary>
        /// An empty dictionary is still written as an empty object; only null drops the key. So a
        /// caller with nothing folded away should pass null rather than an empty map, or replies
        /// stay noisier than needed.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public IReadOnlyDictionary<string, int>? RowsTruncated { get; init; } = RowsTruncated;

        /// <summary>
        /// Failures grouped by reason, so a fail-heavy run needn't be read
        /// joint by joint.
        /// </summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public IReadOnlyList<ApplyFailureReasonDto>? FailureReasons { get; init; }

        /// <summary>
        /// The selection members the apply actually worked on.
        /// </summary>

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]

    public SelectionMembersDto? MembersUsed { get; init; }
    }

    /// <summary>
    /// One joint (or member) of a bulk connection apply: its members and end, what happened to it (built,
    /// dry-run, failed, refused, or already connected), the builder's message and, where kept, the builder's
    /// own result object.
    /// </summary>
    public sealed record BulkJointResultDto(
        int Index,
        AppliedMemberDto Primary,
        AppliedMemberDto? Secondary,
        string? End,
        string Status,
        bool Success,
        string Message,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool SpansTwoPrimaries,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? ExistingComponents,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] JsonObject? Result,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<ComponentAttributeDto>? AttributeOverrides,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] ComponentVerificationDto? Verification,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RunId)
    {
        /// <summary>How the main member was chosen, when the run chose it.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? MainBy { get; init; }

        /// <summary>The short reason of a failed or refused row.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Reason { get; init; }

        /// <summary>The plan variant the joint belongs to, when the entry's plan has several.</summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Variant { get; init; }
    }

    /// <summary>A joint left unapplied, with the reason word (profile, unchecked, alreadyConnected, ...) and the text.</summary>
    public sealed record BulkSkippedJointDto(
        AppliedMemberDto Primary,
        AppliedMemberDto? Secondary,
        string? End,
        string Reason,
        string Message);

    /// <summary>Selected or given objects the run did not take: by id, or counted by type when they came from the selection.</summary>
    public sealed record IgnoredObjectDto(string? Id, string Type, int Count, string Reason);

    /// <summary>One reason the failed rows share, how many rows gave it and the indexes of some of them.</summary>
    public sealed record ApplyFailureReasonDto(string Reason, int Count, IReadOnlyList<int> Indexes);
}
