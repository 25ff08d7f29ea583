/*
 * Gathers the results of eight audit checks into one record, each as a ModelAuditCheckDto field.
 */
namespace TeklaMcpServer.Models;

public sealed record ModelAuditChecksDto(
    ModelAuditCheckDto Numbering,
    ModelAuditCheckDto MissingData,
    ModelAuditCheckDto ShortMembers,
    ModelAuditCheckDto DuplicateParts,
    ModelAuditCheckDto LooseParts,
    ModelAuditCheckDto MemberEnds,
    ModelAuditCheckDto BoltsThroughOnePart,
    ModelAuditCheckDto WeldsNotTouching);
