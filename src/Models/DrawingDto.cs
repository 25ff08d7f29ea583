using System.Collections.Generic;

namespace TeklaMcpServer.Models
{
    // Лист чертежа в координатах листа (sheet space, мм).

    /// <summary>Точка в системе координат чертежа: Space = "sheet" — координаты листа; ViewId — для геометрии внутри вида.</summary>
    public sealed record DrawingSpacePointDto(string Space, int? ViewId, double X, double Y);

    /// <summary>Рамка (axis-aligned bounding box) в системе координат чертежа, мм.</summary>
    public sealed record DrawingBoxDto(string Space, int? ViewId, double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>Оси внешней системы координат вида в мировых координатах (direction-векторы).
    /// Для сечений/разрезов их можно сопоставить осям маркировки сечения (carrier).</summary>
    public sealed record DrawingViewAxesDto(VectorDto X, VectorDto Y, VectorDto Normal);

    /// <summary>Вид чертежа. Kind: "sheet" (корень — сам лист), "view" (корневой вид: plan/section/detail),
    /// "cast_unit" (кавэлемент внутри вида). SheetOrigin — левый нижний угол места вида на листе (null для sheet);
    /// SheetFrame — геометрический контур внутри формата: Frame.MinPoint/MaxPoint для листа (рамка черновика),
    /// RestrictionBox/ViewFrame для вида; может быть null. ViewType — IView.GetType().Name (plan/front/left/section/detail/…).</summary>
    public sealed record DrawingViewDto(int? Id, int? ParentViewId, string Kind, string Name, string ViewType,
        double? Scale, DrawingSpacePointDto SheetOrigin, DrawingBoxDto SheetFrame,
        double? WidthPaperMm, double? HeightPaperMm, DrawingViewAxesDto DisplayAxes, bool? Shortened,
        IReadOnlyList<string> Notes, string Label = null, bool? Prints = null, string PrintsBy = null,
        int? SameLabelAs = null);
}
