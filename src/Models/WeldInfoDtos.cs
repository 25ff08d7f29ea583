/*
 * Holds weld data as immutable records for JSON output, plus helpers that decide whether a weld
 * field counts as empty. Text and Number return null for empty or zero values unless full output
 * is asked for. WeldNumber and WeldNumberPrefix are left out of the JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TeklaMcpServer.Models
{
    public sealed record WeldInfoDto(
        string Guid,
        int Id,
        string Kind,
        int? MainPartId,
        int? SecondaryPartId,
        string PartProblem,
        bool ShopWeld,
        double SizeAbove,
        double? SizeBelow,
        string TypeAbove,
        string TypeBelow,
        double? AngleAbove,
        double? AngleBelow,
        string ContourAbove,
        string ContourBelow,
        string FinishAbove,
        string FinishBelow,
        string Preparation,
        string ReferenceText,
        string Position,
        VectorDto Direction,
        IReadOnlyList<PointDto> PolygonPoints,
        string Span,
        string Problems,
        bool? AroundWeld = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        int? WeldNumber = null,
        [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        string WeldNumberPrefix = null);

    public sealed record WeldsResultDto(int Count, IReadOnlyList<WeldInfoDto> Welds, IReadOnlyList<string> Skipped, string Message, IReadOnlyDictionary<string, ObjectSummaryDto> Parts = null);

    public static class WeldReadDefaults
    {
        /// <summary>
        /// A value counts as none when it is null, empty, or exactly one of these listed strings.
        /// The match is case-sensitive.
        /// </summary>
        public static bool IsNone(string value)
        {
            return string.IsNullOrEmpty(value)
                || value == "WELD_TYPE_NONE"
                || value == "WELD_CONTOUR_NONE"
                || value == "WELD_FINISH_NONE"
                || value == "PREPARATION_NONE"
                || value == "NONE";
        }

        public static string Text(string value, bool full)
        {
            // When full is true, the value comes back unchanged, even if it is null.
            return !full && IsNone(value) ? null : value;
        }

        public static double? Number(double value, bool full)
        {
            // When full is false, values within 1e-9 of zero become null, so 0.0 gives null and
            // 5.0 gives 5.0. NaN also gives null, because the comparison is false.
            return !full && !(System.Math.Abs(value) > 1e-9) ? null : (double?)value;
        }
    }
}
