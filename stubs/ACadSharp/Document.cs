// Stand-in for the ACadSharp and CSMath libraries, which no registry here serves: only the types and
// members that the program calls, written from its callers. DXF files (ASCII and binary) are read for
// real by IO/DxfReader.cs; DWG reading is not part of the stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using ACadSharp.Tables;
using CSMath;

namespace CSMath
{
    /// <summary>A point or direction in 3D.</summary>
    public struct XYZ
    {
        public double X;
        public double Y;
        public double Z;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly XYZ AxisZ = new XYZ(0, 0, 1);
    }

    /// <summary>A point in 2D.</summary>
    public struct XY
    {
        public double X;
        public double Y;

        public XY(double x, double y)
        {
            X = x;
            Y = y;
        }
    }
}

namespace ACadSharp
{
    public enum NotificationType
    {
        NotImplemented,
        None,
        Warning,
        Error,
    }

    public sealed class NotificationEventArgs : EventArgs
    {
        public NotificationEventArgs(string message, NotificationType type)
        {
            Message = message;
            NotificationType = type;
        }

        public string Message { get; }
        public NotificationType NotificationType { get; }
    }

    public delegate void NotificationEventHandler(object sender, NotificationEventArgs e);

    public enum UnitsType
    {
        Unitless = 0,
        Inches = 1,
        Feet = 2,
        Millimeters = 4,
        Centimeters = 5,
        Meters = 6,
    }

    public enum MeasurementUnits
    {
        English = 0,
        Metric = 1,
    }

    /// <summary>An index colour (1-255; negative on a layer that is off) or a true colour.</summary>
    public struct Color
    {
        private readonly int _rgb;

        public Color(short index)
        {
            Index = index;
            _rgb = 0;
            IsTrueColor = false;
        }

        private Color(int rgb)
        {
            Index = 0;
            _rgb = rgb & 0xFFFFFF;
            IsTrueColor = true;
        }

        public static Color FromTrueColor(int rgb) => new Color(rgb);

        public short Index { get; }

        public bool IsTrueColor { get; }

        /// <summary>The nearest of the basic index colours (1-9) and the greys (250-255).</summary>
        public byte GetApproxIndex()
        {
            if (!IsTrueColor)
            {
                return (byte)Math.Abs(Index);
            }
            // For a true colour this stub weighs only the fifteen colours below, while ACadSharp
            // matches against its whole index palette.
            int r = (_rgb >> 16) & 0xFF, g = (_rgb >> 8) & 0xFF, b = _rgb & 0xFF;
            byte best = 7;
            int bestDistance = int.MaxValue;
            foreach (var (index, pr, pg, pb) in Palette)
            {
                int distance = (r - pr) * (r - pr) + (g - pg) * (g - pg) + (b - pb) * (b - pb);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = index;
                }
            }
            return best;
        }

        private static readonly (byte, int, int, int)[] Palette =
        {
            (1, 255, 0, 0), (2, 255, 255, 0), (3, 0, 255, 0), (4, 0, 255, 255), (5, 0, 0, 255),
            (6, 255, 0, 255), (7, 255, 255, 255), (8, 128, 128, 128), (9, 192, 192, 192),
            (250, 51, 51, 51), (251, 80, 80, 80), (252, 105, 105, 105), (253, 130, 130, 130),
            (254, 190, 190, 190), (255, 0, 0, 0),
        };
    }

    public sealed class CadHeader
    {
        public string VersionString { get; set; } = "AC1009";
        public string CodePage { get; set; } = "ANSI_1252";
        public UnitsType InsUnits { get; set; }
        public MeasurementUnits MeasurementUnits { get; set; }
        public XYZ ModelSpaceExtMin { get; set; }
        public XYZ ModelSpaceExtMax { get; set; }
    }

    /// <summary>A read drawing: header, layers and block records (model and paper space among them).</summary>
    public sealed class CadDocument
    {
        public const string ModelSpaceName = "*Model_Space";
        public const string PaperSpaceName = "*Paper_Space";

        public CadHeader Header { get; } = new CadHeader();
        public List<Layer> Layers { get; } = new List<Layer>();
        public List<BlockRecord> BlockRecords { get; } = new List<BlockRecord>();

        /// <summary>
        /// A new document in this stub has no layers or block records, so this is null until
        /// DxfReader adds the record. ACadSharp's CadDocument creates model space, paper space and
        /// layer 0 when it is built.
        /// </summary>
        public BlockRecord ModelSpace => Record(ModelSpaceName);
        public BlockRecord PaperSpace => Record(PaperSpaceName);

        internal BlockRecord Record(string name) =>
            BlockRecords.FirstOrDefault(b => string.Equals(b.Name, name, StringComparison.OrdinalIgnoreCase));

        internal Layer Layer(string name)
        {
            name = string.IsNullOrEmpty(name) ? "0" : name;
            var layer = Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (layer == null)
            {
                layer = new Layer { Name = name };
                Layers.Add(layer);
            }
            return layer;
        }
    }
}

namespace ACadSharp.Tables
{
    [Flags]
    public enum LayerFlags
    {
        None = 0,
        Frozen = 1,
        FrozenNewViewports = 2,
        Locked = 4,
    }

    public sealed class Layer
    {
        public string Name { get; set; } = "0";
        public Color Color { get; set; } = new Color(7);
        public bool IsOn { get; set; } = true;
        public LayerFlags Flags { get; set; }
    }

    [Flags]
    public enum BlockTypeFlags
    {
        None = 0,
        Anonymous = 1,
        NonConstantAttributeDefinitions = 2,
        XRef = 4,
        XRefOverlay = 8,
        XRefDependent = 16,
    }

    /// <summary>The BLOCK entity that opens a block definition.</summary>
    public sealed class Block
    {
        public XYZ BasePoint { get; set; }
        public BlockTypeFlags Flags { get; set; }
    }

    public sealed class BlockRecord
    {
        public string Name { get; set; }
        public Block BlockEntity { get; } = new Block();
        public List<Entities.Entity> Entities { get; } = new List<Entities.Entity>();
    }
}
