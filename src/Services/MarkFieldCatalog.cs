using System.Collections.Generic;

namespace TeklaMcpServer.Services
{
    /// <summary>
    /// Catalog of mark element names, grouped by mark kind, for the field tools.
    /// </summary>
    public static class MarkFieldCatalog
    {
        // (kind, human-readable description, element names)
        private static readonly (string Kind, string Description, string[] Fields)[] Groups = new[]
        {
            ("PartMarkPropertyElementTypes",
                "part mark (position/profile/material label on a beam, column, plate, ...)",
                new[] { "AssemblyPosition", "Camber", "CenterToCenterDistance", "Class", "FaceDirection",
                        "Finish", "FittingsNsFs", "GageOfOutstandingLeg", "Length", "Material", "Name",
                        "PartPosition", "Profile", "RotationAngle", "Size" }),
            ("BoltMarkPropertyElementTypes",
                "bolt mark (size/count/standard label on a bolt group)",
                new[] { "AssemblyType", "BoltDiameter", "BoltLength", "CenterToCenterDistance", "Countersunk",
                        "FullName", "GageOfOutstandingLeg", "HoleDepth", "HoleDiameter", "Material",
                        "NumberOfBolts", "ShortName", "Size", "SlotHeight", "SlotLength", "SlotLengthX",
                        "SlotLengthY", "Standard" }),
            ("ReinforcementMarkPropertyElementTypes",
                "reinforcement bar mark",
                new[] { "Cc", "CcExact", "CcMax", "CcMin", "CcTarget", "Class", "Diameter", "Grade", "Length",
                        "Name", "Number", "Position", "Shape", "Weight" }),
            ("ReinforcementMeshMarkPropertyElementTypes",
                "reinforcement mesh mark",
                new[] { "CcCrossing", "CcExactCrossing", "CcExactLongitudinal", "CcLongitudinal",
                        "CcMaxCrossing", "CcMaxLongitudinal", "CcMinCrossing", "CcMinLongitudinal", "Class",
                        "DiameterCrossing", "DiameterLongitudinal", "Grade", "MeshLength", "MeshWidth", "Name",
                        "Number", "Position", "Shape", "Size", "Weight" }),
            ("MergedMarkPropertyElementTypes",
                "merged mark (several marks combined into one)",
                new[] { "BlockPrefix", "DistancesBetweenGroups", "SingleMarkContent",
                        "SymbolSeparatingBlocksInMarks" }),
            ("SurfacingMarkPropertyElementTypes",
                "surface treatment mark",
                new[] { "Class", "Code", "Material", "Name", "SurfaceTreatmentName" }),
            ("ChamferMarkPropertyElementTypes",
                "chamfer mark",
                new[] { "DX", "DY", "Length", "Name" }),
            ("ConnectionMarkPropertyElementTypes",
                "connection/component mark",
                new[] { "Code", "ConnectionError", "ConnectionNumber", "DSTVCode", "Group", "Name",
                        "RunningNumber" }),
            ("DetailMarkPropertyElementTypes",
                "detail mark (points at a detail view)",
                new[] { "DetailName", "SourceDrawingName", "SourceDrawingNameWhenMoved" }),
            ("SectionMarkPropertyElementTypes",
                "section mark (points at a section view)",
                new[] { "SectionName", "SourceDrawingName", "SourceDrawingNameWhenMoved" }),
            ("ViewLabelMarkPropertyElementTypes",
                "view label (name/scale under a view)",
                new[] { "DrawingName", "Scale", "SourceDrawingName", "SourceDrawingNameWhenMoved", "ViewName" }),
            ("DetailViewLabelMarkPropertyElementTypes",
                "detail view label",
                new[] { "DetailName", "DrawingName", "Scale", "SourceDrawingName", "SourceDrawingNameWhenMoved" }),
            ("SectionViewLabelMarkPropertyElementTypes",
                "section view label",
                new[] { "DrawingName", "Scale", "SectionName", "SourceDrawingName", "SourceDrawingNameWhenMoved" }),
            ("PourMarkPropertyElementTypes",
                "concrete pour mark",
                new[] { "Class", "Material", "Name", "PourConcreteMixture", "PourNumber", "PourType" }),
        };

        /// <summary>Flattened catalog of (kind, field) definitions.</summary>
        public static System.Collections.Generic.IReadOnlyList<MarkFieldDefinition> Definitions { get; } =
            System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.SelectMany(Groups,
                    g => System.Linq.Enumerable.Select(g.Fields,
                        f => new MarkFieldDefinition(g.Kind, g.Description, f))));

        /// <summary>All mark kinds with their human-readable descriptions.</summary>
        public static System.Collections.Generic.IReadOnlyList<(string Kind, string Description)> Kinds { get; } =
            System.Linq.Enumerable.ToList(
                System.Linq.Enumerable.Select(Groups, g => (g.Kind, g.Description)));
    }
}
