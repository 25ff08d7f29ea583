using System.Linq;

namespace TeklaMcpServer.Services
{
  /// <summary>
  /// Pure validation for the drawing-creation tools: dimension sets (straight, angle, radius and curved), the dimension-axis planner that turns measurement points
  /// into a side direction, ordered points and their spread, the level-mark request validation and the general-arrangement option validation.
  /// Refusals are <see cref="ModelEditValidationException"/> with a corrective message.  No Tekla calls: unit-tested directly.
  /// </summary>
  public static class DrawingCreationValidation
  {
    /// <summary>Fewest points a dimension set can measure between.</summary>
    public const int MinDimensionPoints = 2;
    /// <summary>A dimension set is one chain; obdedor_add_dimension_set lists up to this many anchors or points.</summary>
    public const int MaxDimensionPoints = 50;
    /// <summary>Lower bound of <c>distancePaperMm</c>: the dimension line's offset from its points, in PAPER millimetres.</summary>
    public const double MinDistancePaperMm = 1.0;
    /// <summary>Upper bound of <c>distancePaperMm</c>.</summary>
    public const double MaxDistancePaperMm = 200.0;
    /// <summary>Default <c>distancePaperMm</c>.</summary>
    public const double DefaultDistancePaperMm = 10.0;
    /// <summary>Points along the dimension axis closer than this collapse into one.</summary>
    public const double MergeToleranceMm = 0.5;
    /// <summary>
    /// <c>side</c> "above"/"below" of an <c>axis</c> "aligned" set is refused when the perpendicular's Y component is smaller than this, i.e. when the points run within
    /// about 6 degrees of straight up the view: both perpendiculars are then nearly horizontal, so a tiny change in the points would flip the side.
    /// </summary>
    public const double AmbiguousUpComponent = 0.1;
    /// <summary>Most parts one obdedor_add_level_marks call can list (one mark per part).</summary>
    public const int MaxLevelMarks = 100;
    /// <summary>Largest absolute <c>offsetPaperMm.dx</c>/<c>dy</c>; the value is multiplied by the view scale, so a huge offset is a unit slip worth refusing.</summary>
    public const double MaxOffsetPaperMm = 200.0;
    /// <summary>Default horizontal offset of a level mark, in paper mm.</summary>
    public const double DefaultOffsetXPaperMm = 10.0;
    /// <summary>Default vertical offset of a level mark, in paper mm.</summary>
    public const double DefaultOffsetYPaperMm = 5.0;
    /// <summary>Object cap of the general-arrangement tools.</summary>
    public const int MaxGaObjects = 60000;
    /// <summary>Longest name a create_general_arrangement call may request.</summary>
    public const int MaxGaNameLength = 100;

    // Anchor "at" values.
    /// <summary>The part's lower extent along the dimension axis in the view.</summary>
    public const string AnchorMin = "min";
    /// <summary>The part's upper extent along the dimension axis in the view.</summary>
    public const string AnchorMax = "max";
    /// <summary>The middle of the part's extent along the dimension axis in the view.</summary>
    public const string AnchorCenter = "center";
    /// <summary>The part's start (the as-built start of a beam or column), mapped into the view.</summary>
    public const string AnchorStart = "start";
    /// <summary>The part's end (the as-built end of a beam or column), mapped into the view.</summary>
    public const string AnchorEnd = "end";

    // dimension_points "axis" values.
    /// <summary>Measure along the view's X axis.</summary>
    public const string Horizontal = "horizontal";
    /// <summary>Measure along the view's Y axis.</summary>
    public const string Vertical = "vertical";
    /// <summary>Measure along the first→last point direction.</summary>
    public const string Aligned = "aligned";

    // dimension_points "side" values: which side of the points the line is drawn on.
    /// <summary>Toward +Y of the view.</summary>
    public const string Above = "above";
    /// <summary>Toward -Y of the view.</summary>
    public const string Below = "below";
    /// <summary>Toward -X of the view (for an aligned set: left of the first-to-last direction).</summary>
    public const string Left = "left";
    /// <summary>Toward +X of the view (for an aligned set: right of the first-to-last direction).</summary>
    public const string Right = "right";

    // level_mark "at" values.
    /// <summary>Mark the part's top.</summary>
    public const string Top = "top";
    /// <summary>Mark the part's bottom.</summary>
    public const string Bottom = "bottom";

    // create_general_arrangement "views" values.
    /// <summary>The front view of a GA drawing.</summary>
    public const string FrontView = "front";
    /// <summary>The top view of a GA drawing.</summary>
    public const string TopView = "top";
    /// <summary>The end view of a GA drawing.</summary>
    public const string EndView = "end";
    /// <summary>The 3D view of a GA drawing.</summary>
    public const string View3d = "3d";

    // dimension_points "kind" values
    /// <summary>A dimension line with text, measuring between points along an axis (the default).</summary>
    public const string KindStraight = "straight";
    /// <summary>An angle dimension between two rays from a vertex (three points, or the vertex plus <c>directions</c>).</summary>
    public const string KindAngle = "angle";
    /// <summary>A radius dimension of an arc (three points on the arc, or its centre plus one point on it).</summary>
    public const string KindRadius = "radius";
    /// <summary>A curved dimension that follows an arc.</summary>
    public const string KindCurved = "curved";
    /// <summary>The orthogonal curved dimension (the default curvedType).</summary>
    public const string CurvedOrthogonal = "orthogonal";
    /// <summary>The radial curved dimension.</summary>
    public const string CurvedRadial = "radial";
    /// <summary>Both curved dimensions; takes the radial one's options.</summary>
    public const string CurvedBoth = "both";

    // create_general_arrangement "orientation" values.
    /// <summary>The first model object's basic views (the default).</summary>
    public const string GaOrientationFirstObject = "firstObject";
    /// <summary>Views from the global axes.</summary>
    public const string GaOrientationGlobal = "global";

    /// <summary>
    /// Validates a obdedor_add_dimension_set request beyond what the MCP surface already guarantees.
    /// Ranges and enum words are guessed by an LLM, and a wrong sign or axis dimensions the wrong end of the part or
    /// a chord instead of the length, so the rules are enforced here.
    /// </summary>
    /// <param name="anchors">
    /// Optional: the measurement points as model parts and where on each part.  <c>null</c> when <c>points</c> are given instead.
    /// For <c>kind</c> "straight" an anchor's <c>at</c> is min, max, center, start or end; for "angle", "radius" and "curved" it is start or end.
    /// </param>
    /// <param name="points">
    /// Optional: the measurement points the caller computed, each tagged with its space ("sheet" paper mm, or "view" model mm with a <c>viewId</c>).
    /// <c>null</c> when <c>anchors</c> are given instead.
    /// </param>
    /// <param name="viewId">
    /// Optional id of the view holding the points.  With <c>points</c> it is an ASSERTION: the points already name their view, and anchors are resolved in <c>viewId</c>, so a disagreement is refused.
    /// Omitted, the points' view is used (from <c>points[0]</c>), and all points must agree in space and view.
    /// </param>
    /// <param name="axis">"horizontal", "vertical" or "aligned".</param>
    /// <param name="side">"above"/"below" (horizontal), "left"/"right" (vertical) or any of them (aligned); null means "above" for horizontal and "left" otherwise.</param>
    /// <param name="distancePaperMm">Dimension-line offset from the points, in PAPER millimetres.</param>
    /// <param name="settings">A Tekla dimension settings file; required.</param>
    /// <param name="dimensionType">Optional <c>Relative</c>, <c>Absolute</c> or <c>RelativeAndAbsolute</c>; null keeps the settings file's own.</param>
    /// <param name="arrowhead">Optional <c>NoArrow</c> | <c>FilledArrow</c> | <c>LineArrow</c> | <c>CircleArrow</c> | <c>FilledCircleArrow</c>; null keeps the settings file's own.</param>
    public static ValidatedDimensionRequest ValidateDimension(
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DimensionAnchorDto> anchors,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DrawingPointDto> points,
        int? viewId,
        string axis,
        string side,
        double distancePaperMm,
        string settings,
        string dimensionType,
        string arrowhead,
        string kind = null,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DrawingPointDto> arcPoints = null,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DimensionDirectionDto> directions = null,
        string curvedType = null,
        string curvedMeasure = null,
        string angleFormat = null)
    {
      // The kind decides the shape: a straight set is an axis-and-side set, an arc kind is a point set, and the options that mean nothing for the others
      // are refused by name rather than ignored, because dimensioning the wrong shape is exactly what this validation exists to stop.
      string parsedKind = ModelEditValidation.ParseEnum(kind, DimensionKinds, KindStraight, "kind");
      // The arc kinds return before any straight-only parsing, so the axis and side defaults are
      // never applied to them.
      if (parsedKind != KindStraight)
        return ValidateArcKind(parsedKind, anchors, points, viewId, axis, side, distancePaperMm, settings, dimensionType, arrowhead,
                               arcPoints, directions, curvedType, curvedMeasure, angleFormat);

      // The kind-specific options are checked before the anchors and points, so a misplaced option
      // is named even if the points are also wrong.
      RefuseForStraight(arcPoints != null, "arcPoints", KindCurved);
      RefuseForStraight(directions != null, "directions", KindAngle);
      RefuseForStraight(!string.IsNullOrWhiteSpace(curvedType), "curvedType", KindCurved);
      RefuseForStraight(!string.IsNullOrWhiteSpace(curvedMeasure), "curvedMeasure", KindCurved);
      RefuseForStraight(!string.IsNullOrWhiteSpace(angleFormat), "angleFormat", KindAngle);

      if (anchors == null && points == null)
        throw new ModelEditValidationException(
            "Give the dimension points either as anchors (model parts: [{\"part\": \"<GUID or ID>\", \"at\": \"min\"}, ...], the server converts them into the view) or as points " +
            "(tagged drawing points: {\"x\": 120, \"y\": 80, \"space\": \"sheet\"} (paper mm on the sheet) or {\"x\": 1500, \"y\": 300, \"space\": \"view\", \"viewId\": 1234} (model mm in that view; ids from " +
            "obdedor_get_drawing_views)). Nothing was done.");
      // This check comes before the axis is parsed, so a call that gives both gets this message
      // instead of one about the axis.
      if (anchors != null && points != null)
        throw new ModelEditValidationException("Give anchors OR points, not both: a dimension set is one chain in one view. Nothing was done.");

      string parsedAxis = ModelEditValidation.ParseEnum(axis, Axes, Horizontal, "axis");
      string parsedSide = ParseSide(side, parsedAxis);
      double distance = ValidateDistance(distancePaperMm);
      int? parsedViewId = DrawingPointValidation.OptionalViewId(viewId, "viewId");
      string parsedSettings = ModelEditValidation.RequireText(settings, "settings");
      string typeText = ModelEditValidation.OptionalText(dimensionType);
      // An empty default passed to ParseEnum is never used here, because null and blank text was
      // already turned into null by OptionalText.
      string parsedType = typeText == null
          ? null
          : ModelEditValidation.ParseEnum(typeText, DimensionTypes, string.Empty, "dimensionType");
      string arrowheadText = ModelEditValidation.OptionalText(arrowhead);
      string parsedArrowhead = arrowheadText == null
          ? null
          : ModelEditValidation.ParseEnum(arrowheadText, Arrowheads, string.Empty, "arrowhead");

      // Anchors return here without any count, space or view check against viewId; those checks
      // are made in ValidateAnchors and at resolution time.
      if (anchors != null)
        return new ValidatedDimensionRequest(ValidateAnchors(anchors, parsedAxis), null, parsedViewId, parsedAxis, parsedSide,
                                             distance, parsedSettings, parsedType, parsedArrowhead, KindStraight, null, null, null, null, null);

      // ValidateList enforces the 2-50 count, so drawingPoints[0] below exists.
      System.Collections.Generic.IReadOnlyList<ValidatedDrawingPoint> drawingPoints = DrawingPointValidation.ValidateList(
          points, "points", MinDimensionPoints, MaxDimensionPoints);

      // A dimension set lies in ONE view: every point must share the first one's space and view.
      ValidatedDrawingPoint first = drawingPoints[0];
      for (int i = 1; i < drawingPoints.Count; i++)
      {
        ValidatedDrawingPoint point = drawingPoints[i];
        if (point.Space != first.Space || point.ViewId != first.ViewId)
          throw new ModelEditValidationException(
              $"points[0] is in {DescribeSpace(first)} but points[{i}] is in {DescribeSpace(point)}: a dimension set lies in ONE " +
              "view, so every point must be in the same space and view. Convert them first with obdedor_convert_drawing_points (toViewId), or give anchors instead. Nothing was done.");
      }

      // The points decide the view. viewId can only confirm it, and the returned view is always
      // first.ViewId.
      if (parsedViewId.HasValue)
      {
        // Sheet points have no ViewId, so this check must run before the comparison below, which
        // reads ViewId.Value in its message.
        if (first.IsSheet)
          throw new ModelEditValidationException(
              "viewId must be omitted with sheet points: a dimension from sheet points is placed on the sheet. Give view points (space \"view\" with that viewId) to dimension inside a view. Nothing was done.");
        // With view points, ViewId is set, so .Value is safe in this message.
        if (first.ViewId != parsedViewId)
          throw new ModelEditValidationException(
              $"viewId {parsedViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)} disagrees with the points, which are in view {first.ViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture)}. Omit viewId (the points already name their view). Nothing was done.");
      }

      return new ValidatedDimensionRequest(null, drawingPoints, first.ViewId, parsedAxis, parsedSide, distance,
                                           parsedSettings, parsedType, parsedArrowhead, KindStraight, null, null, null, null, null);
    }

    private static void RefuseForStraight(bool given, string name, string kind)
    {
      if (given)
        throw new ModelEditValidationException(
            name + " only applies to kind \"" + kind + "\"; this call is a straight dimension (kind omitted or \"straight\"). " +
            "Set kind to \"" + kind + "\", or remove it. Nothing was done.");
    }

    private static void RefuseForKind(bool given, string name, string appliesTo, string kind)
    {
      if (given)
        throw new ModelEditValidationException(name + " does not apply to kind \"" + kind + "\" (it applies to " + appliesTo + "). Remove it. Nothing was done.");
    }

    /// <summary>
    /// The angle, radius and curved kinds: anchors may only name a part's start or end.
    /// Every count, the kind's own options and the point spaces are refused by name before anything is resolved, because dimensioning the wrong thing — or on the sheet by accident — is the failure mode this validation exists to stop.
    /// </summary>
    private static ValidatedDimensionRequest ValidateArcKind(
        string kind,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DimensionAnchorDto> anchors,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DrawingPointDto> points,
        int? viewId, string axis, string side, double distancePaperMm, string settings,
        string dimensionType, string arrowhead,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DrawingPointDto> arcPoints,
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DimensionDirectionDto> directions,
        string curvedType, string curvedMeasure, string angleFormat)
    {
      // axis and side are refused for arc kinds even when their value is a valid word, because
      // these kinds have no axis or side.
      RefuseForKind(!string.IsNullOrWhiteSpace(axis), "axis", "kind \"straight\"", kind);
      RefuseForKind(!string.IsNullOrWhiteSpace(side), "side", "kind \"straight\"", kind);
      // arcPoints for a curved kind passes this check; the other kinds refuse it.
      RefuseForKind(arcPoints != null && kind != KindCurved, "arcPoints", "kind \"curved\"", kind);
      RefuseForKind(!string.IsNullOrWhiteSpace(curvedType) && kind != KindCurved, "curvedType", "kind \"curved\"", kind);
      RefuseForKind(!string.IsNullOrWhiteSpace(curvedMeasure) && kind != KindCurved, "curvedMeasure", "kind \"curved\"", kind);
      RefuseForKind(directions != null && kind != KindAngle, "directions", "kind \"angle\"", kind);
      RefuseForKind(!string.IsNullOrWhiteSpace(angleFormat) && kind != KindAngle, "angleFormat", "kind \"angle\"", kind);

      if (anchors == null && points == null)
        throw new ModelEditValidationException(
            "Give the " + kind + " dimension's points either as anchors (model parts: [{\"part\": \"<GUID or ID>\", \"at\": \"start\"}, ...]; only start and end, " +
            "the as-built ends of a beam or column, name a fixed point) or as points " +
            "(tagged drawing points: {\"x\": 120, \"y\": 80, \"space\": \"sheet\"} (paper mm on the sheet) or {\"x\": 1500, \"y\": 300, \"space\": \"view\", \"viewId\": 1234} " +
            "(model mm in that view; ids from obdedor_get_drawing_views)). Nothing was done.");
      if (anchors != null && points != null)
        throw new ModelEditValidationException("Give anchors OR points, not both: a dimension lies in one view. Nothing was done.");

      double distance = ValidateDistance(distancePaperMm);
      int? parsedViewId = DrawingPointValidation.OptionalViewId(viewId, "viewId");
      string parsedSettings = ModelEditValidation.RequireText(settings, "settings");
      string arrowheadText = ModelEditValidation.OptionalText(arrowhead);
      string parsedArrowhead = arrowheadText == null
          ? null
          : ModelEditValidation.ParseEnum(arrowheadText, Arrowheads, string.Empty, "arrowhead");

      // Only the curved kind gets a curvedType, which defaults to orthogonal. For the other kinds
      // it stays null, so curvedIsRadial is false.
      string parsedCurvedType = kind == KindCurved
          ? ModelEditValidation.ParseEnum(curvedType, CurvedTypes, CurvedOrthogonal, "curvedType")
          : null;
      bool curvedIsRadial = parsedCurvedType == CurvedRadial || parsedCurvedType == CurvedBoth;

      string curvedMeasureText = ModelEditValidation.OptionalText(curvedMeasure);
      string parsedCurvedMeasure = curvedMeasureText == null
          ? null
          : ModelEditValidation.ParseEnum(curvedMeasureText, CurvedMeasures, string.Empty, "curvedMeasure");
      // curvedMeasure is parsed first so that a misspelled word is named before the radial-only
      // rule is applied.
      if (parsedCurvedMeasure != null && !curvedIsRadial)
        throw new ModelEditValidationException(
            "curvedMeasure applies to the RADIAL curved dimension only (curvedType \"radial\" or \"both\"); " +
            "the orthogonal one has no such setting. Nothing was done.");

      string typeText = ModelEditValidation.OptionalText(dimensionType);
      string parsedType = typeText == null
          ? null
          : ModelEditValidation.ParseEnum(typeText, DimensionTypes, string.Empty, "dimensionType");
      // dimensionType is accepted for the arc kinds only with a radial or "both" curved set; angle
      // and radius always refuse it.
      if (parsedType != null && !curvedIsRadial)
        throw new ModelEditValidationException(
            "dimensionType does not apply to kind \"" + kind + "\"" +
            (kind == KindCurved ? " with curvedType \"orthogonal\"" : string.Empty) + ": Tekla exposes it only on straight " +
            "dimension sets and the radial curved set. Remove it. Nothing was done.");

      string angleFormatText = ModelEditValidation.OptionalText(angleFormat);
      string parsedAngleFormat = angleFormatText == null
          ? null
          : ModelEditValidation.ParseEnum(angleFormatText, AngleFormats, string.Empty, "angleFormat");

      System.Collections.Generic.IReadOnlyList<(double X, double Y)> directionVectors = null;
      // The directions are only required to be finite; a zero vector is not refused here and is
      // left to ArcDimensionPlanner.Plan below.
      if (directions != null)
      {
        if (directions.Count != 2)
          throw new ModelEditValidationException(
              "directions needs exactly 2 entries, the two rays from the vertex ([{\"x\": 1, \"y\": 0}, {\"x\": 0, \"y\": 1}]); got "
              + directions.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
              ". Or omit it and give the vertex plus two points. Nothing was done.");

        var vectors = new System.Collections.Generic.List<(double X, double Y)>();
        for (int i = 0; i < directions.Count; i++)
        {
          string item = "directions[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
          var direction = directions[i] ?? throw new ModelEditValidationException(item + " is empty: give {\"x\": 1, \"y\": 0}.");
          ModelEditValidation.RejectUnknownKeys(direction.UnknownKeys, item, "x and y; nothing was done");
          if (direction.X == null || direction.Y == null)
            throw new ModelEditValidationException(item + " needs both x and y, e.g. {\"x\": 1, \"y\": 0}.");
          ModelEditValidation.RequireFinite(direction.X.Value, item + ".x");
          ModelEditValidation.RequireFinite(direction.Y.Value, item + ".y");
          vectors.Add((direction.X.Value, direction.Y.Value));
        }
        directionVectors = vectors;
      }

      // The expected point count per kind: an angle's vertex plus one point on each ray (or the vertex alone with directions);
      // a radius's 3 points on the arc or its centre plus one point on the arc;
      // a curved dimension's chain points.
      int minCount, maxCount;
      string countDescription;
      switch (kind)
      {
        // With directions, an angle needs only its vertex. The guarded case must come before the
        // plain angle case so that it is matched first.
        case KindAngle when directionVectors != null: minCount = maxCount = 1; countDescription = "exactly 1 (the vertex) with directions"; break;
        case KindAngle: minCount = maxCount = 3; countDescription = "exactly 3: the vertex, then one point on each ray"; break;
        case KindRadius: minCount = 2; maxCount = 3; countDescription = "3 points on the arc, or 2: the centre and one point on the arc"; break;
        default:
          // Without arcPoints, the curve is taken from the points themselves (the first, second
          // and last), so at least 3 are needed; with arcPoints, 2 are enough.
          minCount = arcPoints != null ? 2 : 3;
          maxCount = MaxDimensionPoints;
          countDescription = arcPoints == null
              ? $"3-{MaxDimensionPoints} points on the arc (without arcPoints, the first, second and last are used as the arc's three points)"
              : $"{MinDimensionPoints}-{MaxDimensionPoints} points to dimension along the arc";
          break;
      }
      // The count is checked on the raw list, before any null entry is refused, so a list with
      // null entries still gets the count message first.
      int pointCount = anchors != null ? anchors.Count : points.Count;
      if (pointCount < minCount || pointCount > maxCount)
        throw new ModelEditValidationException(
            (kind == KindAngle ? "An" : "A") + " " + kind + " dimension needs " + countDescription + "; " +
            (anchors != null ? "anchors" : "points") + " has " + pointCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ". Nothing was done.");

      // The arc's three points, which only curved dimensions have: any space, but ONE view (the dimension lies in one view).
      System.Collections.Generic.IReadOnlyList<ValidatedDrawingPoint> validatedArcPoints = null;
      if (arcPoints != null)
      {
        // arcPoints must be exactly 3 points, whatever the kind's own point count.
        validatedArcPoints = DrawingPointValidation.ValidateList(arcPoints, "arcPoints", 3, 3);
        ValidatedDrawingPoint arcFirst = validatedArcPoints[0];
        for (int i = 1; i < validatedArcPoints.Count; i++)
          if (validatedArcPoints[i].Space != arcFirst.Space || validatedArcPoints[i].ViewId != arcFirst.ViewId)
            throw new ModelEditValidationException(
                "arcPoints[0] is in " + DescribeSpace(arcFirst) + " but arcPoints[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "] is in " + DescribeSpace(validatedArcPoints[i]) +
                ": a dimension lies in ONE view, so every point must be in the same space and view. Convert them first with obdedor_convert_drawing_points (toViewId). Nothing was done.");
      }

      if (anchors != null)
      {
        var validated = ValidateEndAnchors(anchors);
        int? anchorViewId = parsedViewId;
        // With anchors, the view comes from arcPoints when they are given; otherwise viewId, which
        // may be null, is passed on.
        if (validatedArcPoints != null)
        {
          // Anchors only resolve inside a view, so sheet arcPoints cannot be combined with them.
          if (validatedArcPoints[0].IsSheet)
            throw new ModelEditValidationException(
                "arcPoints must be view points (space \"view\" with a viewId) when the dimension points are anchors: anchors are model parts, which are drawn in a view, not on the sheet. Nothing was done.");
          if (parsedViewId.HasValue && parsedViewId != validatedArcPoints[0].ViewId)
            throw new ModelEditValidationException(
                "viewId " + parsedViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + " disagrees with arcPoints, which are in view " + validatedArcPoints[0].ViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                ". Omit viewId. Nothing was done.");
          // The arcPoints' view overrides viewId; the check above has already refused any
          // disagreement.
          anchorViewId = validatedArcPoints[0].ViewId;
        }
        // The axis and side are returned as empty strings for the arc kinds, not null.
        return new ValidatedDimensionRequest(validated, null, anchorViewId, string.Empty, string.Empty, distance,
                                             parsedSettings, parsedType, parsedArrowhead, kind, validatedArcPoints, directionVectors, parsedCurvedType, parsedCurvedMeasure, parsedAngleFormat);
      }

      System.Collections.Generic.IReadOnlyList<ValidatedDrawingPoint> drawingPoints =
          DrawingPointValidation.ValidateList(points, "points", minCount, maxCount);

      // An arc kind lies in ONE view too: like a straight set, the points must agree in space and view.
      RequireOneSpace(drawingPoints, "points");
      var arcFirst2 = drawingPoints[0];
      // arcPoints are checked for agreement through their first entry only, because they were
      // already checked among themselves above.
      if (validatedArcPoints != null
          && (validatedArcPoints[0].Space != arcFirst2.Space || validatedArcPoints[0].ViewId != arcFirst2.ViewId))
        throw new ModelEditValidationException(
            "arcPoints are in " + DescribeSpace(validatedArcPoints[0]) + " but points are in " + DescribeSpace(arcFirst2) +
            ": a dimension lies in ONE view, so they must share a space and view. Convert them with obdedor_convert_drawing_points. Nothing was done.");

      if (parsedViewId.HasValue)
      {
        if (arcFirst2.IsSheet)
          throw new ModelEditValidationException(
              "viewId must be omitted with sheet points: the dimension is placed on the sheet. Give view points to dimension inside a view. Nothing was done.");
        if (arcFirst2.ViewId != parsedViewId)
          throw new ModelEditValidationException(
              "viewId " + parsedViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
              " disagrees with the points, which are in view " + arcFirst2.ViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) +
              ". Omit viewId (the points already name their view). Nothing was done.");
      }

      // Refuse degenerate sets here, where the message is corrective.
      ArcDimensionPlanner.Plan(kind,
          global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Select(drawingPoints, (p, i) => new PlannedDimensionPoint("points[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]", p.X, p.Y, 0))),
          validatedArcPoints != null
              ? global::System.Linq.Enumerable.ToList(global::System.Linq.Enumerable.Select(validatedArcPoints, (p, i) => new PlannedDimensionPoint("arcPoints[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]", p.X, p.Y, 0)))
              : null,
          directionVectors);

      return new ValidatedDimensionRequest(null, drawingPoints, arcFirst2.ViewId, string.Empty, string.Empty, distance,
                                           parsedSettings, parsedType, parsedArrowhead, kind, validatedArcPoints, directionVectors, parsedCurvedType, parsedCurvedMeasure, parsedAngleFormat);
    }

    /// <summary>A dimension lies in ONE view: refuses any list whose entries are not all in the same space and view.</summary>
    private static void RequireOneSpace(System.Collections.Generic.IReadOnlyList<ValidatedDrawingPoint> list, string name)
    {
      for (int i = 1; i < list.Count; i++)
        if (list[i].Space != list[0].Space || list[i].ViewId != list[0].ViewId)
          throw new ModelEditValidationException(
              name + "[0] is in " + DescribeSpace(list[0]) + " but " + name + "[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "] is in " + DescribeSpace(list[i]) +
              ": a dimension lies in ONE view, so every point must be in the same space and view. Convert them first with obdedor_convert_drawing_points (toViewId). Nothing was done.");
    }

    /// <summary>An arc dimension's anchor points: start or end, nothing else — min, max and center name extents along a straight axis.</summary>
    private static System.Collections.Generic.IReadOnlyList<ValidatedAnchor> ValidateEndAnchors(
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DimensionAnchorDto> anchors)
    {
      var validated = new System.Collections.Generic.List<ValidatedAnchor>();
      for (int i = 0; i < anchors.Count; i++)
      {
        string item = "anchors[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
        var anchor = anchors[i] ?? throw new ModelEditValidationException(
            item + " is empty: give {\"part\": \"<GUID or Tekla ID>\", \"at\": \"start|end\"}.");
        ModelEditValidation.RejectUnknownKeys(anchor.UnknownKeys, item, "part (GUID or Tekla ID) and at (start | end); nothing was done");
        string part = ModelEditValidation.RequireIdentifier(anchor.Part, item + ".part");
        // An empty default makes a missing "at" parse to "", which the start/end check then
        // refuses with the same message.
        string at = ModelEditValidation.ParseEnum(anchor.At, AnchorKinds, string.Empty, item + ".at");
        if (at != AnchorStart && at != AnchorEnd)
          throw new ModelEditValidationException(item + ".at must be start or end (the as-built ends of a beam or column): min, max and center are extents along a " +
              "straight dimension's axis and mean nothing for an angle, radius or curved dimension. Give tagged points for any other place. Nothing was done.");
        validated.Add(new ValidatedAnchor(i, part, at));
      }
      return validated;
    }

    private static string DescribeSpace(global::TeklaMcpServer.Services.ValidatedDrawingPoint point)
    {
      return point.IsSheet ? "sheet space" : "view " + point.ViewId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private static System.Collections.Generic.IReadOnlyList<ValidatedAnchor> ValidateAnchors(
        System.Collections.Generic.IReadOnlyList<global::TeklaMcpServer.Models.DimensionAnchorDto> anchors, string axis)
    {
      // The count is checked here because anchors do not go through
      // DrawingPointValidation.ValidateList.
      if (anchors.Count < MinDimensionPoints)
        throw new ModelEditValidationException(
            "anchors needs at least " + MinDimensionPoints + " entries (a dimension measures between two points), got " + anchors.Count +
            ". E.g. [{\"part\": \"1234\", \"at\": \"min\"}, {\"part\": \"1234\", \"at\": \"max\"}] for a part's overall length. Nothing was done.");
      if (anchors.Count > MaxDimensionPoints)
        throw new ModelEditValidationException(
            "anchors has " + anchors.Count + " entries; at most " + MaxDimensionPoints + " are allowed in one dimension set.");

      var validated = new System.Collections.Generic.List<ValidatedAnchor>();
      for (int i = 0; i < anchors.Count; i++)
      {
        string item = "anchors[" + i.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
        var anchor = anchors[i] ?? throw new ModelEditValidationException(
            item + " is empty: give {\"part\": \"<GUID or Tekla ID>\", \"at\": \"min|max|center|start|end\"}.");
        ModelEditValidation.RejectUnknownKeys(anchor.UnknownKeys, item, "part (GUID or Tekla ID) and at (min | max | center | start | end); nothing was done");

        string part = ModelEditValidation.RequireIdentifier(anchor.Part, item + ".part");
        // A missing "at" is refused with its own message, because the default of ParseEnum would
        // otherwise be the empty string.
        string at = string.IsNullOrWhiteSpace(anchor.At)
            ? throw new ModelEditValidationException(item + ".at is required: min | max | center (the part's extent along the dimension axis in the view) or start | end (the as-built ends of a beam or column).")
            : ModelEditValidation.ParseEnum(anchor.At, AnchorKinds, string.Empty, item + ".at");
        // min, max and center are projections on the axis, but an aligned axis is only known after
        // the anchors are resolved, so only the fixed ends are accepted.
        if (axis == Aligned && at != AnchorStart && at != AnchorEnd)
          throw new ModelEditValidationException(
              item + ".at '" + at + "' needs a fixed dimension axis: with axis \"aligned\" the axis runs from the first point to the last, so only start and end " +
              "anchors are accepted. Use axis \"horizontal\" or \"vertical\" to dimension a part's extent. Nothing was done.");

        validated.Add(new ValidatedAnchor(i, part, at));
      }
      return validated;
    }

    /// <summary>Parses <c>side</c>; a null side takes the axis's side ("above" for horizontal, "left" otherwise), and one that contradicts the axis (e.g. "left" for axis "horizontal") is refused by name.</summary>
    public static string ParseSide(string side, string axis)
    {
      // The default depends on the axis, so "left" is also the default for aligned.
      string defaultSide = axis == Horizontal ? Above : Left;
      string parsed = ModelEditValidation.ParseEnum(side, Sides, defaultSide, "side");
      if (axis == Horizontal && (parsed == Left || parsed == Right))
        throw new ModelEditValidationException(
            "side '" + parsed + "' does not fit axis \"horizontal\": a horizontal dimension line lies above or below its points. Use side \"above\" or \"below\" " +
            "(or axis \"vertical\" for a line to the left or right). Nothing was done.");
      if (axis == Vertical && (parsed == Above || parsed == Below))
        throw new ModelEditValidationException(
            "side '" + parsed + "' does not fit axis \"vertical\": a vertical dimension line lies left or right of its points. Use side \"left\" or \"right\". Nothing was done.");
      return parsed;
    }

    /// <summary>
    /// The caution when dimension_points returned ids but Tekla did not honour the requested distance, naming the likely cause.
    /// <c>placing</c> null means the placing could not be read at all: do not attribute it to the settings.
    /// </summary>
    public static string DistanceNotHonouredCause(string placing, string settings)
    {
      // Placing values other than "Free", including null, point to the rule that keeps lines clear
      // of parts, not to the settings.
      if (!string.Equals(placing, "Free", System.StringComparison.OrdinalIgnoreCase))
        return "Likely cause: Tekla keeps a dimension line clear of the parts it measures and of the marks near them, so a line asked inside a part is pushed outside it" +
            (placing == null ? " (the set's placing could not be read)" : " (placing reads " + placing + ")") +
            ". Try a larger distancePaperMm or the other side, or move the line in Tekla.";
      return "Likely cause: the dimension settings '" + settings +
          "' place dimensions Free, so Tekla moved the line to free space clear of the parts and the marks near them, which no distance inside a part survives. " +
          "To keep the distance, use a settings file whose placing is Fixed (Dimension properties, Placing), or move the line in Tekla; a larger distancePaperMm or the other side often lands nearer.";
    }

    /// <summary>Validates <c>distancePaperMm</c>: finite and in [MinDistancePaperMm, MaxDistancePaperMm] PAPER millimetres.</summary>
    public static double ValidateDistance(double distancePaperMm)
    {
      if (double.IsNaN(distancePaperMm) || double.IsInfinity(distancePaperMm))
        throw new ModelEditValidationException("distancePaperMm must be a finite number of paper millimetres.");
      // Zero and negative values get their own message, because a sign is a likely attempt to
      // choose the side.
      if (distancePaperMm <= 0)
        throw new ModelEditValidationException(
            "distancePaperMm must be positive (got " + distancePaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "): it is how far the dimension line sits from the points, in paper mm. Choose the direction with side (above/below/left/right), not with a sign. Nothing was done.");
      if (distancePaperMm < MinDistancePaperMm || distancePaperMm > MaxDistancePaperMm)
        throw new ModelEditValidationException(
            "distancePaperMm " + distancePaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture) + " is outside " +
            MinDistancePaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture) + "-" + MaxDistancePaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            " paper mm. It is measured on the PAPER, not in the model: 10 means 1 cm on the printed sheet whatever the view scale. Nothing was done.");
      return distancePaperMm;
    }

    /// <summary>
    /// Turns resolved measurement points (model mm) into a dimension set: the direction toward the requested side, the points ordered along the axis with
    /// near-duplicates merged, and how far they spread toward that side.
    /// </summary>
    /// <exception cref="System.ArgumentException">Fewer than two resolved points, all of them within the merge tolerance along the dimension axis (nothing to measure between), an aligned axis whose first and last points coincide, or an ambiguous above/below side.</exception>
    public static DimensionPlan Plan(
        System.Collections.Generic.IReadOnlyList<PlannedDimensionPoint> points, string axis, string side)
    {
      // Plan is public and called with resolved anchors, so it checks the count itself. It throws
      // ArgumentException rather than the validation exception, because it runs after resolution.
      if (points.Count < MinDimensionPoints)
        throw new global::System.ArgumentException(
            $"A dimension needs at least {MinDimensionPoints} points; {points.Count} were resolved. Nothing was created.");

      // 1. Direction along which the points are measured, and its perpendicular pi/2 anticlockwise (+Y for horizontal, -X for vertical),
      //    which the side then orients.
      double ux, uy;
      switch (axis)
      {
        case Horizontal: ux = 1; uy = 0; break;
        case Vertical: ux = 0; uy = 1; break;
        default:
          // The direction runs from the FIRST point to the LAST, so left/right are relative to travelling from points[0] to the last one.
          double dx = points[points.Count - 1].X - points[0].X;
          double dy = points[points.Count - 1].Y - points[0].Y;
          double length = global::System.Math.Sqrt(dx * dx + dy * dy);
          if (length < MergeToleranceMm)
            throw new global::System.ArgumentException(
                "axis \"aligned\" runs from the first point to the last, but they coincide in the view (less than " +
                MergeToleranceMm.ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm apart), so the direction is undefined. Nothing was created.");
          ux = dx / length; uy = dy / length;
          break;
      }
      // The perpendicular starts pi/2 anticlockwise of the axis: (0,1) for horizontal, (-1,0) for
      // vertical, and for an aligned axis running along +X it is (0,1). The side cases below
      // orient it.
      double upX = -uy, upY = ux;
      switch (side)
      {
        // The guarded cases come first so that an aligned set reaches them; for horizontal the
        // plain "above"/"below" cases below apply, and for vertical ParseSide has already refused
        // these words.
        case Above when axis != Horizontal: (upX, upY) = UpOrDown(upX, upY, true); break;
        case Below when axis != Horizontal: (upX, upY) = UpOrDown(upX, upY, false); break;
        // "right" of an aligned set flips the anticlockwise perpendicular, so right is clockwise
        // of the first-to-last direction; for a vertical axis this case is skipped and the fixed
        // (1,0) case below applies.
        case Right when axis != Vertical: (upX, upY) = (-upX, -upY); break;
        case Above: upX = 0; upY = 1; break;
        case Below: upX = 0; upY = -1; break;
        case Right: upX = 1; upY = 0; break;
        // The remaining cases are "left" and any side that reached here unchanged. Horizontal
        // keeps (0,1), aligned keeps the anticlockwise perpendicular, and vertical is pinned to
        // -X.
        default:
          if (axis == Vertical) { upX = -1; upY = 0; }
          break;
      }

      // 2. Order along the axis and merge near-duplicates (within MergeToleranceMm along the axis).
      var arranged = points.Select(p => (Point: p, Offset: p.X * ux + p.Y * uy)).OrderBy(p => p.Offset).ToList();
      var merged = new System.Collections.Generic.List<PlannedDimensionPoint>();
      // Negative infinity makes the first point always kept, so merged is never empty when points
      // is non-empty.
      double lastOffset = double.NegativeInfinity;
      int mergedAway = 0;
      foreach (var entry in arranged)
      {
        // Each point is compared with the last point KEPT, not the last point seen. In the
        // example, 0.3 merges into 0, and 500 is kept. A chain 0, 0.4, 0.8 keeps 0 and 0.8.
        if (entry.Offset - lastOffset < MergeToleranceMm) { mergedAway++; continue; }
        merged.Add(entry.Point);
        lastOffset = entry.Offset;
      }
      // Merging can leave fewer than two points even when two or more were given, for example a
      // part seen end-on whose min and max anchors share an offset.
      if (merged.Count < MinDimensionPoints)
        throw new global::System.ArgumentException(
            $"All {points.Count} points fall within {MergeToleranceMm.ToString(System.Globalization.CultureInfo.InvariantCulture)} mm of each other along the " +
            axis + " axis of the view, so there is nothing to measure. For a part seen end-on, dimension it in another view or along the other axis. Nothing was created.");

      // 3. How far the merged points spread toward the side, measured from the first one.
      double originUp = merged[0].X * upX + merged[0].Y * upY;
      // For example, with side "above" (0,1) and merged Y values 100, 250 and 180, originUp is 100
      // and the spread is 150 model mm.
      double upSpread = merged.Max(p => p.X * upX + p.Y * upY) - originUp;

      // The spread is clamped at 0 because the dimension line must clear the farthest point toward
      // the side, and a point behind the first one must never pull the line inward.
      return new DimensionPlan(merged, upX, upY, mergedAway, global::System.Math.Max(0.0, upSpread));
    }

    /// <summary>
    /// The distance from the first merged point to the dimension line: the requested clearance plus the points' spread toward the side
    /// divided by the view scale <paramref name="scale"/> (1 when the scale is not positive).
    /// </summary>
    public static double DistanceFromFirstPoint(DimensionPlan plan, double clearancePaperMm, double scale)
    {
      // The spread is in model mm, so it is divided by the scale to get paper mm. For example, 10
      // paper mm of clearance plus a 150 mm spread at scale 50 gives 10 + 3 = 13.
      return clearancePaperMm + plan.UpSpreadMm / (scale > 0 ? scale : 1.0);
    }

    /// <summary>Turns the perpendicular (nx, ny) toward +Y (up) or -Y (down); refuses one too close to horizontal to tell.</summary>
    private static (double X, double Y) UpOrDown(double nx, double ny, bool up)
    {
      // The threshold is |ny| < 0.1, which is sin of about 5.7 degrees. For example, a
      // perpendicular of (-0.995, 0.0998) is refused.
      if (global::System.Math.Abs(ny) < AmbiguousUpComponent)
        throw new global::System.ArgumentException(
            "side \"above\"/\"below\" is ambiguous for an aligned dimension whose points run (within about 6 degrees of) straight up the view: both perpendiculars are nearly horizontal, " +
            "so a tiny change in the points would flip the side. Use side \"left\" or \"right\" (of the first-to-last direction). Nothing was created.");
      // The sign is 1 when the perpendicular already points the requested way. For example, (0.6,
      // -0.8) with up=true becomes (-0.6, 0.8).
      double sign = ny > 0 == up ? 1.0 : -1.0;
      return (nx * sign, ny * sign);
    }

    // -- level_mark ------------------------------------------------------------------

    /// <summary>
    /// Validates a obdedor_add_level_marks request beyond what the MCP surface already guarantees: the part identifiers, the offset's paper-space bounds,
    /// the mark type, the settings and the prefix and postfix.
    /// </summary>
    public static ValidatedLevelMarkRequest ValidateLevelMarks(
        System.Collections.Generic.IReadOnlyList<string> parts, string at, int? viewId,
        global::TeklaMcpServer.Models.PaperOffsetDto offsetPaperMm, string subType,
        string settings, string prefix, string postfix)
    {
      var validatedParts = NormalizeOptionalIdentifiers(parts, "parts", MaxLevelMarks, "the drawing parts selected in the drawing editor");

      string parsedAt = ModelEditValidation.ParseEnum(at, LevelAt, Top, "at");
      int? parsedViewId = DrawingPointValidation.OptionalViewId(viewId, "viewId");

      double dx = DefaultOffsetXPaperMm, dy = DefaultOffsetYPaperMm;
      if (offsetPaperMm != null)
      {
        ModelEditValidation.RejectUnknownKeys(offsetPaperMm.UnknownKeys, "offsetPaperMm", "dx and dy (paper mm); nothing was done");
        // A missing component keeps its default even when the other one is given. For example,
        // {"dx": 20} gives dx 20 and dy 5.
        dx = offsetPaperMm.Dx ?? DefaultOffsetXPaperMm;
        dy = offsetPaperMm.Dy ?? DefaultOffsetYPaperMm;
        // The bound is checked on the result after the defaults are filled in, so both components
        // are always checked.
        foreach (var offset in new[] { (Value: dx, Name: "offsetPaperMm.dx"), (Value: dy, Name: "offsetPaperMm.dy") })
          if (double.IsNaN(offset.Value) || double.IsInfinity(offset.Value) || global::System.Math.Abs(offset.Value) > MaxOffsetPaperMm)
            throw new ModelEditValidationException(offset.Name + " must be a finite number of PAPER mm within +/-" +
                MaxOffsetPaperMm.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                " (it is multiplied by the view scale to get model mm). Nothing was done.");
      }

      // LevelMarkTypes[0] (OrthogonalLeaderLine) is the default subType.
      string parsedSubType = ModelEditValidation.ParseEnum(subType, LevelMarkTypes, LevelMarkTypes[0], "subType");

      string parsedSettings = ModelEditValidation.RequireText(settings, "settings");

      return new ValidatedLevelMarkRequest(validatedParts, parsedAt, parsedViewId, dx, dy, parsedSubType, parsedSettings,
                                           LimitText(prefix, "prefix"), LimitText(postfix, "postfix"));
    }

    // prefix and postfix are capped at 50 characters and refused by name beyond that.
    private static string LimitText(string value, string name)
    {
      // A null prefix or postfix stays null. Empty text is passed through as given.
      if (value == null) return null;
      if (value.Length > 50)
        throw new ModelEditValidationException(name + " is " + value.Length + " characters; at most 50 are allowed.");
      return value;
    }

    /// <summary>
    /// Null stays null (the tool's "no part list" result); a non-null list must be non-empty, and every entry must be an identifier, <paramref name="cap"/>-bounded: an empty list is refused rather than falling back to <paramref name="fallback"/>.
    /// </summary>
    public static System.Collections.Generic.List<string> NormalizeOptionalIdentifiers(
        System.Collections.Generic.IReadOnlyList<string> identifiers, string name, int cap, string fallback)
    {
      if (identifiers == null)
        return null;
      if (identifiers.Count == 0)
        throw new ModelEditValidationException(
            name + " was given as an empty list. Omit " + name + " entirely to use " + fallback +
            "; an empty list is refused so that a filter or query that matched nothing is never silently answered by acting on unrelated selected objects. Nothing was done.");
      // Nothing is shown of what NormalizeGuids does to duplicates. The cap is applied there, and
      // each result is then checked as an identifier.
      var normalized = ModelEditValidation.NormalizeGuids(identifiers, cap);
      foreach (string id in normalized)
        ModelEditValidation.RequireIdentifier(id, name + "[]");
      return normalized;
    }

    /// <summary>Whether the level mark type draws a leader line.</summary>
    public static bool HasLeaderLine(string subType) =>
        subType == "OrthogonalLeaderLine" || subType == "InclinedLeaderLine";

    // -- create_general_arrangement options -------------------------------------------

    /// <summary>
    /// Resolves the <c>orientation</c> GA option to its canonical keyword, or returns the trimmed value when it is a well-formed identifier
    /// (a model GUID or Tekla ID, which the handler then resolves).
    /// Null and blank give the default; the two keywords are matched case-insensitively, with spaces, underscores and hyphens ignored; anything else is refused.
    /// </summary>
    public static string ValidateGaOrientation(string orientation)
    {
      // Blank, whitespace-only text counts as omitted.
      if (orientation == null || orientation.Trim().Length == 0)
        return GaOrientationFirstObject;
      var trimmed = orientation.Trim();
      foreach (var keyword in new[] { GaOrientationFirstObject, GaOrientationGlobal })
      {
        // The second comparison strips separators, so "first_object", "First Object" and "GLOBAL"
        // all match.
        if (string.Equals(trimmed, keyword, System.StringComparison.OrdinalIgnoreCase)
            || string.Equals(trimmed.Replace("_", string.Empty).Replace("-", string.Empty).Replace(" ", string.Empty), keyword, System.StringComparison.OrdinalIgnoreCase))
          return keyword;
      }
      // The keywords are tried before the identifier check, so a keyword is never taken as an
      // identifier.
      if (ModelEditValidation.IsWellFormedIdentifier(trimmed)) return trimmed;
      throw new ModelEditValidationException(
          "orientation '" + trimmed + "' is not understood: give \"firstObject\" (the default: the first object's basic views), \"global\" (views from the " +
          "global axes: top looks down -Z with X to the right and Y up, front looks along +Y, end along -X), or the GUID or Tekla ID of the object whose basic views should orient the drawing.");
    }

    /// <summary>
    /// Validates the GA views list: <paramref name="views"/> null defaults to ["front","top"].
    /// Each entry must be front, top, end or 3d; an empty list and an empty entry are refused rather than creating a drawing with no usable view.
    /// </summary>
    /// <returns>The distinct keywords in their canonical spelling, in first-seen order.</returns>
    public static System.Collections.Generic.IReadOnlyList<string> ValidateGaViews(System.Collections.Generic.IReadOnlyList<string> views)
    {
      // A null list defaults to the front and top views.
      if (views == null)
        return new[] { FrontView, TopView };
      if (views.Count == 0)
        throw new ModelEditValidationException(
            "views is empty: a GA drawing needs at least one view. Give some of front, top, end, 3d, or omit views for front and top.");
      var validated = new System.Collections.Generic.List<string>();
      foreach (string view in views)
      {
        // An empty entry parses to the empty default and is refused by name.
        string parsed = ModelEditValidation.ParseEnum(view, GaViewKinds, string.Empty, "views[]");
        if (parsed.Length == 0)
          throw new ModelEditValidationException("views contains an empty entry; use front, top, end or 3d.");
        // Duplicates are dropped, keeping the first one seen. For example, ["top","front","TOP"]
        // gives ["top","front"] if ParseEnum canonicalises the case.
        if (!validated.Contains(parsed)) validated.Add(parsed);
      }
      return validated;
    }

    /// <summary>Requires the GA drawing name and bounds its length.</summary>
    public static string ValidateGaName(string name)
    {
      // The length is checked after RequireText, on the trimmed text it returns.
      string trimmed = ModelEditValidation.RequireText(name, "name");
      if (trimmed.Length > MaxGaNameLength)
        throw new ModelEditValidationException("name is " + trimmed.Length + " characters; at most " + MaxGaNameLength + " are allowed.");
      return trimmed;
    }

    /// <summary>Accepted anchor "at" values.</summary>
    public static readonly string[] AnchorKinds = new string[] { "min", "max", "center", "start", "end" };
    /// <summary>Accepted dimension axes.</summary>
    public static readonly string[] Axes = new string[] { "horizontal", "vertical", "aligned" };
    /// <summary>Accepted dimension sides.</summary>
    public static readonly string[] Sides = new string[] { "above", "below", "left", "right" };
    /// <summary>Accepted dimension types.</summary>
    public static readonly string[] DimensionTypes = new string[] { "Relative", "Absolute", "RelativeAndAbsolute" };
    /// <summary>Accepted arrowheads.</summary>
    public static readonly string[] Arrowheads = new string[] { "NoArrow", "FilledArrow", "LineArrow", "CircleArrow", "FilledCircleArrow" };
    /// <summary>Accepted level mark types; the first is the default.</summary>
    public static readonly string[] LevelMarkTypes = new string[] { "OrthogonalLeaderLine", "InclinedLeaderLine", "ArrowWithoutLeaderLine", "NoArrowNoLeaderLine" };
    /// <summary>Accepted level mark "at" values.</summary>
    public static readonly string[] LevelAt = new string[] { "top", "bottom" };
    /// <summary>Accepted GA views.</summary>
    public static readonly string[] GaViewKinds = new string[] { "front", "top", "end", "3d" };
    /// <summary>Accepted dimension kinds.</summary>
    public static readonly string[] DimensionKinds = new string[] { "straight", "angle", "radius", "curved" };
    /// <summary>Accepted curved dimension types.</summary>
    public static readonly string[] CurvedTypes = new string[] { "orthogonal", "radial", "both" };
    /// <summary>Accepted radial curved dimension measures.</summary>
    public static readonly string[] CurvedMeasures = new string[] { "Distance", "Angle" };
    /// <summary>Accepted angle dimension formats.</summary>
    public static readonly string[] AngleFormats = new string[] { "AngleOnSide", "Triangle", "AngleAtVertex", "TriangleWithDegrees", "AngleOnSideGradian", "AngleAtVertexGradian", "TriangleWithGradians" };
  }
}
