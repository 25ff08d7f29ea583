// Stand-in for the ACadSharp library (see Document.cs): reads an ASCII or binary DXF into a
// CadDocument (header, layers, blocks, and the entities the program maps). DWG reading is not part
// of the stand-in: DwgReader says so.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.IO
{
    public sealed class DwgReaderConfiguration
    {
        public bool Failsafe { get; set; }
    }

    public static class DwgReader
    {
        /// <summary>
        /// This always throws in the stub, whereas ACadSharp's DwgReader reads the drawing.
        /// </summary>
        public static CadDocument Read(Stream stream, DwgReaderConfiguration configuration, NotificationEventHandler notification = null) =>
            throw new NotSupportedException("DWG reading is not part of this ACadSharp stand-in; save the drawing as DXF.");
    }

    public sealed class DxfReader
    {
        private const string BinarySentinel = "AutoCAD Binary DXF\r\n\u001a\0";
        private const double DegToRad = Math.PI / 180.0;

        private readonly List<(int Code, string Value)> _groups;
        private readonly NotificationEventHandler _notification;
        private readonly CadDocument _document = new CadDocument();
        private readonly List<(Insert Insert, string Block)> _inserts = new List<(Insert, string)>();
        private int _at;

        private DxfReader(List<(int, string)> groups, NotificationEventHandler notification)
        {
            _groups = groups;
            _notification = notification;
        }

        public static CadDocument Read(Stream stream, NotificationEventHandler notification = null)
        {
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            var data = bytes.ToArray();
            var reader = new DxfReader(IsBinary(data) ? BinaryGroups(data) : AsciiGroups(data), notification);
            return reader.ReadDocument();
        }

        private static bool IsBinary(byte[] data) =>
            data.Length >= BinarySentinel.Length && Encoding.ASCII.GetString(data, 0, BinarySentinel.Length) == BinarySentinel;

        private static List<(int, string)> AsciiGroups(byte[] data)
        {
            // Text is always decoded as UTF-8 here, and $DWGCODEPAGE is ignored. ACadSharp decodes
            // older drawings by their code page.
            var lines = Encoding.UTF8.GetString(data).Split('\n');
            var groups = new List<(int, string)>();
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                if (!int.TryParse(lines[i].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int code))
                {
                    throw new InvalidDataException("Line " + (i + 1) + " holds no group code: '" + lines[i].Trim() + "'.");
                }
                groups.Add((code, lines[i + 1].TrimEnd('\r')));
            }
            return groups;
        }

        /// <summary>Binary DXF: a two-byte group code, then a value whose type the code decides.</summary>
        private static List<(int, string)> BinaryGroups(byte[] data)
        {
            var groups = new List<(int, string)>();
            using (var reader = new BinaryReader(new MemoryStream(data, BinarySentinel.Length, data.Length - BinarySentinel.Length)))
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    int code = reader.ReadInt16();
                    string value;
                    switch (ValueKind(code))
                    {
                        case 'd': value = reader.ReadDouble().ToString("R", CultureInfo.InvariantCulture); break;
                        case 's': value = reader.ReadInt16().ToString(CultureInfo.InvariantCulture); break;
                        case 'i': value = reader.ReadInt32().ToString(CultureInfo.InvariantCulture); break;
                        case 'l': value = reader.ReadInt64().ToString(CultureInfo.InvariantCulture); break;
                        case 'b': value = reader.ReadByte().ToString(CultureInfo.InvariantCulture); break;
                        case 'c': value = BitConverter.ToString(reader.ReadBytes(reader.ReadByte())).Replace("-", ""); break;
                        default: value = ReadString(reader); break;
                    }
                    groups.Add((code, value));
                }
            }
            return groups;
        }

        private static string ReadString(BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte b;
            while ((b = reader.ReadByte()) != 0)
            {
                bytes.Add(b);
            }
            return Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>d double, s int16, i int32, l int64, b bool byte, c binary chunk, t text.</summary>
        private static char ValueKind(int code)
        {
            if (code >= 10 && code <= 59 || code >= 110 && code <= 149 || code >= 210 && code <= 239
                || code >= 460 && code <= 469 || code >= 1010 && code <= 1059)
            {
                return 'd';
            }
            if (code >= 60 && code <= 79 || code >= 170 && code <= 179 || code >= 270 && code <= 289
                || code >= 370 && code <= 389 || code >= 400 && code <= 409 || code >= 1060 && code <= 1070)
            {
                return 's';
            }
            if (code >= 90 && code <= 99 || code >= 420 && code <= 429 || code >= 440 && code <= 459 || code == 1071)
            {
                return 'i';
            }
            if (code >= 160 && code <= 169)
            {
                return 'l';
            }
            if (code >= 290 && code <= 299)
            {
                return 'b';
            }
            if (code >= 310 && code <= 319 || code == 1004)
            {
                return 'c';
            }
            return 't';
        }

        private CadDocument ReadDocument()
        {
            _document.Layer("0");
            while (_at < _groups.Count)
            {
                var (code, value) = _groups[_at++];
                if (code != 0 || value != "SECTION" || _at >= _groups.Count)
                {
                    continue;
                }
                string name = _groups[_at++].Value;
                switch (name)
                {
                    case "HEADER": ReadHeader(); break;
                    case "TABLES": ReadTables(); break;
                    case "BLOCKS": ReadBlocks(); break;
                    case "ENTITIES": ReadEntities(); break;
                    default: SkipSection(); break;
                }
            }
            Record(CadDocument.ModelSpaceName);
            Record(CadDocument.PaperSpaceName);
            foreach (var (insert, block) in _inserts)
            {
                insert.Block = _document.Record(block);
            }
            foreach (var (dimension, block) in _dimensionBlocks)
            {
                dimension.Block = _document.Record(block);
            }
            return _document;
        }

        private BlockRecord Record(string name)
        {
            var record = _document.Record(name);
            if (record == null)
            {
                record = new BlockRecord { Name = name };
                _document.BlockRecords.Add(record);
            }
            return record;
        }

        private bool AtSectionEnd() => _at >= _groups.Count || _groups[_at].Code == 0 && _groups[_at].Value == "ENDSEC";

        private void SkipSection()
        {
            while (!AtSectionEnd())
            {
                _at++;
            }
        }

        /// <summary>The groups up to the next group 0.</summary>
        private List<(int Code, string Value)> Body()
        {
            var body = new List<(int, string)>();
            while (_at < _groups.Count && _groups[_at].Code != 0)
            {
                body.Add(_groups[_at++]);
            }
            return body;
        }

        private void ReadHeader()
        {
            string variable = null;
            var values = new Dictionary<string, List<(int Code, string Value)>>();
            while (!AtSectionEnd())
            {
                var group = _groups[_at++];
                if (group.Code == 9)
                {
                    variable = group.Value;
                    values[variable] = new List<(int, string)>();
                }
                else if (variable != null)
                {
                    values[variable].Add(group);
                }
            }
            // Only these six header variables are kept in this stub. ACadSharp's reader fills in
            // the rest of the header as well.
            var header = _document.Header;
            if (values.TryGetValue("$ACADVER", out var version)) header.VersionString = Text(version, 1, header.VersionString);
            if (values.TryGetValue("$DWGCODEPAGE", out var codePage)) header.CodePage = Text(codePage, 3, header.CodePage);
            if (values.TryGetValue("$INSUNITS", out var units)) header.InsUnits = (UnitsType)Int(units, 70);
            if (values.TryGetValue("$MEASUREMENT", out var measurement)) header.MeasurementUnits = (MeasurementUnits)Int(measurement, 70);
            if (values.TryGetValue("$EXTMIN", out var min)) header.ModelSpaceExtMin = Xyz(min, 10);
            if (values.TryGetValue("$EXTMAX", out var max)) header.ModelSpaceExtMax = Xyz(max, 10);
        }

        private void ReadTables()
        {
            while (!AtSectionEnd())
            {
                var (code, value) = _groups[_at++];
                // Only LAYER entries are read here. Line types, text styles, dimension styles and
                // the other tables that ACadSharp reads are skipped.
                if (code != 0 || value != "LAYER")
                {
                    continue;
                }
                var body = Body();
                var layer = _document.Layer(Text(body, 2, "0"));
                int color = Int(body, 62, 7);
                layer.IsOn = color >= 0;
                layer.Color = Has(body, 420) ? Color.FromTrueColor(Int(body, 420)) : new Color((short)color);
                layer.Flags = (LayerFlags)Int(body, 70);
            }
        }

        private void ReadBlocks()
        {
            while (!AtSectionEnd())
            {
                var (code, value) = _groups[_at++];
                if (code != 0 || value != "BLOCK")
                {
                    continue;
                }
                var body = Body();
                var record = Record(Text(body, 2, string.Empty));
                record.BlockEntity.BasePoint = Xyz(body, 10);
                record.BlockEntity.Flags = (BlockTypeFlags)Int(body, 70);
                ReadEntityList(record, null, "ENDBLK");
            }
        }

        private void ReadEntities()
        {
            ReadEntityList(Record(CadDocument.ModelSpaceName), Record(CadDocument.PaperSpaceName), "ENDSEC");
        }

        /// <summary>Entities up to the group 0 that ends the list; paper-space ones (67 = 1) go to paper.</summary>
        private void ReadEntityList(BlockRecord target, BlockRecord paper, string end)
        {
            while (_at < _groups.Count && !(_groups[_at].Code == 0 && (_groups[_at].Value == end || _groups[_at].Value == "ENDSEC")))
            {
                string type = _groups[_at++].Value;
                var body = Body();
                var entity = ReadEntity(type, body);
                if (entity == null)
                {
                    continue;
                }
                entity.Layer = _document.Layer(Text(body, 8, "0"));
                entity.Handle = ulong.TryParse(Text(body, 5, "0"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong handle) ? handle : 0;
                (paper != null && Int(body, 67) == 1 ? paper : target).Entities.Add(entity);
            }
            if (_at < _groups.Count && _groups[_at].Value == end && end != "ENDSEC")
            {
                _at++;
                Body();
            }
        }

        private Entity ReadEntity(string type, List<(int Code, string Value)> body)
        {
            switch (type)
            {
                case "LINE":
                    return new Line { StartPoint = Xyz(body, 10), EndPoint = Xyz(body, 11) };
                case "POINT":
                    return new Entities.Point { Location = Xyz(body, 10) };
                case "CIRCLE":
                    return new Circle { Center = Xyz(body, 10), Radius = Double(body, 40), Normal = Normal(body) };
                case "ARC":
                    return new Arc
                    {
                        Center = Xyz(body, 10), Radius = Double(body, 40), Normal = Normal(body),
                        StartAngle = Double(body, 50) * DegToRad, EndAngle = Double(body, 51) * DegToRad,
                    };
                case "LWPOLYLINE":
                    var light = new LwPolyline { IsClosed = (Int(body, 70) & 1) != 0, Normal = Normal(body), Elevation = Double(body, 38) };
                    foreach (var (code, value) in body)
                    {
                        if (code == 10) light.Vertices.Add(new LwPolyline.Vertex { Location = new XY(Number(value), 0) });
                        else if (code == 20 && light.Vertices.Count > 0) light.Vertices[light.Vertices.Count - 1].Location = new XY(light.Vertices[light.Vertices.Count - 1].Location.X, Number(value));
                        else if (code == 42 && light.Vertices.Count > 0) light.Vertices[light.Vertices.Count - 1].Bulge = Number(value);
                    }
                    return light;
                case "POLYLINE":
                    int flags = Int(body, 70);
                    Polyline polyline = (flags & 64) != 0 ? new PolyfaceMesh() : (flags & 16) != 0 ? new PolygonMesh()
                        : (flags & 8) != 0 ? (Polyline)new Polyline3D() : new Polyline2D();
                    polyline.IsClosed = (flags & 1) != 0;
                    polyline.Normal = Normal(body);
                    polyline.Elevation = Xyz(body, 10).Z;
                    while (_at < _groups.Count && _groups[_at].Code == 0 && _groups[_at].Value == "VERTEX")
                    {
                        _at++;
                        var vertex = Body();
                        polyline.Vertices.Add(new Vertex { Location = Xyz(vertex, 10), Bulge = Double(vertex, 42), Flags = (VertexFlags)Int(vertex, 70) });
                    }
                    SkipSeqEnd();
                    return polyline;
                case "TEXT":
                case "ATTDEF":
                    var text = type == "TEXT" ? new TextEntity() : new AttributeDefinition { Tag = Text(body, 2, string.Empty) };
                    text.Value = Text(body, 1, string.Empty);
                    text.Height = Double(body, 40);
                    text.Rotation = Double(body, 50) * DegToRad;
                    text.InsertPoint = Xyz(body, 10);
                    text.AlignmentPoint = Xyz(body, 11);
                    text.Normal = Normal(body);
                    text.HorizontalAlignment = (TextHorizontalAlignment)Int(body, 72);
                    text.VerticalAlignment = (TextVerticalAlignment)Int(body, type == "TEXT" ? 73 : 74);
                    return text;
                case "MTEXT":
                    return new MText
                    {
                        Value = string.Concat(body.Where(g => g.Code == 3).Select(g => g.Value)) + Text(body, 1, string.Empty),
                        Height = Double(body, 40), Rotation = Double(body, 50) * DegToRad,
                        InsertPoint = Xyz(body, 10), AlignmentPoint = Xyz(body, 11),
                    };
                case "INSERT":
                    var insert = new Insert
                    {
                        InsertPoint = Xyz(body, 10), XScale = Double(body, 41, 1), YScale = Double(body, 42, 1),
                        Rotation = Double(body, 50) * DegToRad,
                        ColumnCount = (ushort)Int(body, 70, 1), RowCount = (ushort)Int(body, 71, 1),
                        ColumnSpacing = Double(body, 44), RowSpacing = Double(body, 45), Normal = Normal(body),
                    };
                    _inserts.Add((insert, Text(body, 2, string.Empty)));
                    if (Int(body, 66) == 1)
                    {
                        while (_at < _groups.Count && _groups[_at].Code == 0 && _groups[_at].Value == "ATTRIB")
                        {
                            _at++;
                            var attribute = Body();
                            insert.Attributes.Add(new AttributeEntity { Tag = Text(attribute, 2, string.Empty), Value = Text(attribute, 1, string.Empty) });
                        }
                        SkipSeqEnd();
                    }
                    return insert;
                case "DIMENSION":
                    return ReadDimension(body);
                // Entity types outside this switch, such as ELLIPSE, SPLINE or HATCH, are dropped
                // with a notification, though ACadSharp reads them.
                default:
                    _notification?.Invoke(this, new NotificationEventArgs("The entity type " + type + " is not read.", NotificationType.NotImplemented));
                    return null;
            }
        }

        private void SkipSeqEnd()
        {
            if (_at < _groups.Count && _groups[_at].Code == 0 && _groups[_at].Value == "SEQEND")
            {
                _at++;
                Body();
            }
        }

        private Dimension ReadDimension(List<(int Code, string Value)> body)
        {
            var flags = (DimensionType)Int(body, 70);
            Dimension dimension;
            switch ((int)flags & 7)
            {
                case 0: dimension = new DimensionLinear { FirstPoint = Xyz(body, 13), SecondPoint = Xyz(body, 14), Rotation = Double(body, 50) * DegToRad }; break;
                case 1: dimension = new DimensionAligned { FirstPoint = Xyz(body, 13), SecondPoint = Xyz(body, 14) }; break;
                case 2: dimension = new DimensionAngular2Line { FirstPoint = Xyz(body, 13), SecondPoint = Xyz(body, 14), AngleVertex = Xyz(body, 15), DimensionArc = Xyz(body, 16) }; break;
                case 3: dimension = new DimensionDiameter { AngleVertex = Xyz(body, 15) }; break;
                case 4: dimension = new DimensionRadius { AngleVertex = Xyz(body, 15) }; break;
                case 5: dimension = new DimensionAngular3Pt { FirstPoint = Xyz(body, 13), SecondPoint = Xyz(body, 14), AngleVertex = Xyz(body, 15) }; break;
                default: dimension = new DimensionOrdinate { FeatureLocation = Xyz(body, 13), LeaderEndpoint = Xyz(body, 14) }; break;
            }
            dimension.Flags = flags;
            dimension.DefinitionPoint = Xyz(body, 10);
            dimension.TextMiddlePoint = Xyz(body, 11);
            dimension.Text = Has(body, 1) ? Text(body, 1, null) : null;
            string block = Text(body, 2, null);
            if (block != null)
            {
                _dimensionBlocks.Add((dimension, block));
            }
            return dimension;
        }

        private readonly List<(Dimension, string)> _dimensionBlocks = new List<(Dimension, string)>();

        private static bool Has(List<(int Code, string Value)> body, int code) => body.Any(g => g.Code == code);

        private static string Text(List<(int Code, string Value)> body, int code, string fallback)
        {
            foreach (var group in body)
            {
                if (group.Code == code)
                {
                    return group.Value;
                }
            }
            return fallback;
        }

        private static double Number(string value) =>
            double.TryParse(value.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double number) ? number : 0;

        private static double Double(List<(int Code, string Value)> body, int code, double fallback = 0)
        {
            string text = Text(body, code, null);
            return text == null ? fallback : Number(text);
        }

        private static int Int(List<(int Code, string Value)> body, int code, int fallback = 0)
        {
            string text = Text(body, code, null);
            return text != null && int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : fallback;
        }

        private static XYZ Xyz(List<(int Code, string Value)> body, int code) =>
            new XYZ(Double(body, code), Double(body, code + 10), Double(body, code + 20));

        private static XYZ Normal(List<(int Code, string Value)> body) =>
            Has(body, 210) ? new XYZ(Double(body, 210), Double(body, 220), Double(body, 230, 1)) : XYZ.AxisZ;
    }
}
