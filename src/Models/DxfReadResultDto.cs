namespace TeklaMcpServer.Models
{
    // 단일 DXF를 읽은 결과. 메시지 및 옵션으로 들어간 도면 항목만 포함.
    public sealed record DxfReadResultDto(
        bool Success,
        string Message,
        DxfFileInfoDto File,
        DxfSummaryDto? Summary = null,
        System.Collections.Generic.IReadOnlyList<DxfItemDto>? Lines = null,
        System.Collections.Generic.IReadOnlyList<DxfItemDto>? Polylines = null,
        System.Collections.Generic.IReadOnlyList<DxfItemDto>? Circles = null,
        System.Collections.Generic.IReadOnlyList<DxfInsertDto>? Inserts = null,
        System.Collections.Generic.IReadOnlyList<DxfBlockDto>? Blocks = null,
        System.Collections.Generic.IReadOnlyList<DxfDimensionDto>? Dimensions = null,
        System.Collections.Generic.IReadOnlyList<DxfTextDto>? Texts = null,
        System.Collections.Generic.IReadOnlyList<DxfPlateDto>? Plates = null,
        System.Collections.Generic.IReadOnlyList<DxfPlateSizeDto>? PlateSizes = null,
        System.Collections.Generic.IReadOnlyDictionary<string, int>? Counts = null,
        System.Collections.Generic.IReadOnlyList<string>? Truncated = null,
        System.Collections.Generic.IReadOnlyList<string>? Notes = null,
        System.Collections.Generic.IReadOnlyList<DxfMemberDto>? Members = null,
        System.Collections.Generic.IReadOnlyList<DxfUnpairedDto>? UnpairedLines = null,
        System.Collections.Generic.IReadOnlyList<double>? MemberWidths = null,
        int? NextOffset = null);
}
