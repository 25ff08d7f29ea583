/*
 * Holds one member pair's result: its index, both members, an optional found joint and problem
 * text.
 */
using TeklaMcpServer.Learn;
using TeklaMcpServer.Models;

namespace TeklaMcpServer.Services;

public sealed record PairOutcome(
    int Index,
    JointMemberRefDto Primary,
    JointMemberRefDto Secondary,
    FoundJointDto? Joint,
    string? Problem);
