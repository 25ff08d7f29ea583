using System.Collections.Generic;

namespace TeklaMcpServer.Services;

/// <summary>A weld present on the copy but absent from the source. <c>MainId</c> /
/// <c>SecondaryId</c> are as the copy reports them; <c>SourceA</c> /
/// <c>SourceB</c> are the source parts that, together, would explain the weld if
/// it were the mapped image of the opposite weld in that source pair — the
/// inverse of the <c>UnMappedWeldIds</c> check, keyed on the parts rather than
/// the rebind list (so it covers welds that were never in it). <c>Swapped</c> and
/// <c>Cross</c> describe the (necessarily non-identity) mapping: exactly one of
/// them holds. <c>Misbound</c> marks a weld whose bound face mixes two source
/// parts (SourceA and SourceB are both set): the weld references source plates,
/// but its face also reaches an unrelated copy-side part — an adapter bar
/// crossing the member — so the copy's bind is wrong in a way a redo's
/// zero-surplus probe cannot detect.</summary>
public sealed record SurplusWeld(int WeldId, int MainId, int SecondaryId,
    int SourceA, int SourceB, bool Swapped, bool Cross, bool Misbound = false);

/// <summary>An object whose reported <c>Tekla.Structures.Connection.Part</c> is
/// replaced by the mapped part — the exact analogue of
/// <c>CopyPartMaker.ReboundWeld</c>.</summary>
public sealed record CrossRebind(int ObjectId, int FromPartId, int ToPartId);

/// <summary>A copy-side part whose count of synthetic attachments
/// (<c>IsFromDesignDetail</c> and not <c>IsFromUserDesign</c>) differs from the
/// source part that maps to it.</summary>
public sealed record AttachmentCountDifference(
    IReadOnlyList<int> SourceParts, int SourceCount, int CopyCount);

/// <summary>Result of <see cref="WeldReconciler.Reconcile"/>. Empty lists mean the
/// comparison generated no evidence of a defect.</summary>
public sealed record WeldReconciliation(
    IReadOnlyList<SurplusWeld> Surplus,
    IReadOnlyList<AttachmentCountDifference> Missing,
    IReadOnlyList<AttachmentCountDifference> Unexpected);
