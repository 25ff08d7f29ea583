using System;
using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    /// <summary>
    /// A connection that is already present in the model on this part.
    /// </summary>
    public sealed record ExistingConnectionDto(
        /// <summary>GUID of the connection component.</summary>
        string Guid,
        /// <summary>Identifier of the connection component.</summary>
        int Id,
        /// <summary>Kind token of the connection, e.g. "BASEPLATE".</summary>
        string Kind,
        /// <summary>Name of the connection component.</summary>
        string Name,
        /// <summary>Number of the connection component.</summary>
        int Number,
        /// <summary>Primary part of the connection.</summary>
        ObjectSummaryDto Primary,
        /// <summary>Secondary parts of the connection.</summary>
        IReadOnlyList<ObjectSummaryDto> Secondaries,
        /// <summary>Other members the connection touches.</summary>
        IReadOnlyList<ObjectSummaryDto> OtherMembers,
        /// <summary>Human-readable description of the connection.</summary>
        string Description
    );

    /// <summary>
    /// A measured joint at one member: a joint type, the primary part, the
    /// secondary parts it connects to, a description, and a list of
    /// connection suggestions.
    /// </summary>
    public sealed record MeasuredJointDto(
        /// <summary>Joint type name, e.g. "BasePlate".</summary>
        string JointType,
        /// <summary>Descriptive text of the joint.</summary>
        string Description,
        /// <summary>GUID of the primary part (the member this joint is anchored at).</summary>
        string PrimaryGuid,
        /// <summary>GUIDs of the secondary parts the joint connects to.</summary>
        IReadOnlyList<string> SecondaryGuids,
        /// <summary>Library connection candidates for this joint.</summary>
        IReadOnlyList<ConnectionSuggestionDto> Suggestions
    );

    /// <summary>
    /// Result of a connection-advice call for one part.
    /// </summary>
    public sealed record ConnectionAdviceResultDto(
        string Guid,
        string Name,
        string Profile,
        /// <summary>Classifier label of the part, if any.</summary>
        string PartKind,
        /// <summary>Measured joints of the part.</summary>
        IReadOnlyList<MeasuredJointDto> Joints,
        /// <summary>Connections already present in the model.</summary>
        IReadOnlyList<ExistingConnectionDto> ExistingConnections,
        string Message
    );

    /// <summary>One component-attribute (attribute name/value/type) readback.</summary>
    public sealed record ComponentAttributeValueDto(
        string Name,
        string Type,
        string Value
    );
}
