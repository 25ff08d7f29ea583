using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TeklaMcpServer.Services.ConnectionPlugins
{
    /// <summary>
    /// The dialog sketch of a plug-in (picture.json), drawn for the dialog and the tool's image.
    /// The format is this program's own, the plainest its callers need: <c>{width, height, items}</c> in pixels, y down,
    /// each item one of <c>{type: "line", points: [[x, y], ...]}</c>, <c>{type: "rect", x, y, width, height, fill?}</c>,
    /// <c>{type: "circle", x, y, r, fill?}</c>, <c>{type: "text", x, y, text}</c> and
    /// <c>{type: "dim", from: [x, y], to: [x, y], tag, offset?}</c>; a dimension's tag is the <c>tag</c> of the parameter
    /// it dimensions, and the dialog puts that parameter's field at the dimension.
    /// </summary>
    public static class PluginPicture
    {
        /// <summary>
        /// MaxSide bounds each side of the bitmap, and MaxItems bounds the drawing work of one
        /// picture.
        /// </summary>
        public const int MaxSide = 1200;
        public const int MaxItems = 500;

        public sealed class Picture
        {
            public int Width { get; set; }
            public int Height { get; set; }
            public List<Item> Items { get; } = new List<Item>();
        }

        public sealed class Item
        {
            public string Type { get; set; } = string.Empty;
            public List<PointF> Points { get; } = new List<PointF>();
            public float X { get; set; }
            public float Y { get; set; }
            public float Width { get; set; }
            public float Height { get; set; }
            public float R { get; set; }
            public bool Fill { get; set; }
            public string Text { get; set; }
            public string Tag { get; set; }
            public float Offset { get; set; }
        }

        /// <summary>
        /// The fields each item type may carry. Any other field is reported, and an item whose type
        /// is missing here is skipped.
        /// </summary>
        private static readonly Dictionary<string, string[]> Keys = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["line"] = new[] { "type", "points" },
            ["rect"] = new[] { "type", "x", "y", "width", "height", "fill" },
            ["circle"] = new[] { "type", "x", "y", "r", "fill" },
            ["text"] = new[] { "type", "x", "y", "text" },
            ["dim"] = new[] { "type", "from", "to", "tag", "offset" },
        };

        /// <summary>The picture as far as it reads; each problem is added to <paramref name="problems"/>. Null when it is no JSON object.</summary>
        public static Picture Parse(string json, List<string> problems)
        {
            JsonElement root;
            try
            {
                using (JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
                    root = document.RootElement.Clone();
            }
            catch (JsonException ex)
            {
                problems.Add("picture is not valid JSON (" + ex.Message + ").");
                return null;
            }
            if (root.ValueKind != JsonValueKind.Object)
            {
                problems.Add("picture must be an object {width, height, items}.");
                return null;
            }
            foreach (JsonProperty property in root.EnumerateObject().Where(p => p.Name is not ("width" or "height" or "items")))
                problems.Add("picture has an unknown field " + property.Name + " (known: width, height, items).");
            // A missing or non-numeric side reads as 0 and is then clamped. A fraction is
            // truncated, so 300.7 gives 300.
            var picture = new Picture { Width = (int)Number(root, "width", "picture", problems), Height = (int)Number(root, "height", "picture", problems) };
            if (picture.Width < 1 || picture.Width > MaxSide || picture.Height < 1 || picture.Height > MaxSide)
            {
                problems.Add("picture width and height must be 1 to " + MaxSide + " pixels.");
                // The picture is kept drawable despite the problem: 5000 becomes 1200, and 0 or -3
                // becomes 1.
                picture.Width = Math.Min(Math.Max(picture.Width, 1), MaxSide);
                picture.Height = Math.Min(Math.Max(picture.Height, 1), MaxSide);
            }
            if (!root.TryGetProperty("items", out JsonElement items) || items.ValueKind != JsonValueKind.Array)
            {
                problems.Add("picture.items must be an array.");
                return picture;
            }
            if (items.GetArrayLength() > MaxItems) problems.Add("picture has " + items.GetArrayLength() + " items; at most " + MaxItems + ".");
            int index = 0;
            // Items past MaxItems are reported once above and dropped. The index still counts
            // skipped items, so each message names the item's JSON position.
            foreach (JsonElement element in items.EnumerateArray().Take(MaxItems))
            {
                string where = "picture.items[" + index++.ToString(CultureInfo.InvariantCulture) + "]";
                string type = element.ValueKind == JsonValueKind.Object && element.TryGetProperty("type", out JsonElement t) && t.ValueKind == JsonValueKind.String ? t.GetString() : null;
                if (type == null || !Keys.TryGetValue(type, out string[] known))
                {
                    problems.Add(where + ".type must be one of " + string.Join(", ", Keys.Keys) + ".");
                    continue;
                }
                foreach (JsonProperty property in element.EnumerateObject().Where(p => !known.Contains(p.Name)))
                    problems.Add(where + " (" + type + ") has an unknown field " + property.Name + " (known: " + string.Join(", ", known) + ").");
                // An item with problems is still kept, with 0 or (0, 0) in place of what was
                // wrong, so the picture draws as far as it reads.
                var item = new Item { Type = type };
                switch (type)
                {
                    case "line":
                        if (element.TryGetProperty("points", out JsonElement points) && points.ValueKind == JsonValueKind.Array)
                            foreach (JsonElement point in points.EnumerateArray()) item.Points.Add(Point(point, where + ".points", problems));
                        if (item.Points.Count < 2) problems.Add(where + ": a line needs points, at least two [x, y].");
                        break;
                    case "rect":
                        item.X = Number(element, "x", where, problems); item.Y = Number(element, "y", where, problems);
                        item.Width = Number(element, "width", where, problems); item.Height = Number(element, "height", where, problems);
                        // Only a literal true fills. A missing fill, false or any other value
                        // leaves the shape open.
                        item.Fill = element.TryGetProperty("fill", out JsonElement rectFill) && rectFill.ValueKind == JsonValueKind.True;
                        break;
                    case "circle":
                        item.X = Number(element, "x", where, problems); item.Y = Number(element, "y", where, problems);
                        item.R = Number(element, "r", where, problems);
                        item.Fill = element.TryGetProperty("fill", out JsonElement circleFill) && circleFill.ValueKind == JsonValueKind.True;
                        break;
                    case "text":
                        item.X = Number(element, "x", where, problems); item.Y = Number(element, "y", where, problems);
                        item.Text = Text(element, "text", where, problems);
                        break;
                    // Only dim reaches this branch, since the type was matched against Keys above.
                    default:
                        item.Points.Add(element.TryGetProperty("from", out JsonElement from) ? Point(from, where + ".from", problems) : Missing(where + ".from", problems));
                        item.Points.Add(element.TryGetProperty("to", out JsonElement to) ? Point(to, where + ".to", problems) : Missing(where + ".to", problems));
                        item.Tag = Text(element, "tag", where, problems);
                        item.Offset = element.TryGetProperty("offset", out JsonElement offset) && offset.ValueKind == JsonValueKind.Number ? (float)offset.GetDouble() : 0f;
                        break;
                }
                picture.Items.Add(item);
            }
            return picture;
        }

        /// <summary>The tags the picture dimensions, in drawing order.</summary>
        public static IReadOnlyList<string> Tags(Picture picture) =>
            picture.Items.Where(i => i.Type == "dim" && !string.IsNullOrEmpty(i.Tag)).Select(i => i.Tag).ToList();

        public static byte[] RenderPng(Picture picture)
        {
            using (Bitmap bitmap = Render(picture))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        /// <summary>The dialog's bitmap (Tekla reads plug-in pictures as .bmp).</summary>
        public static void RenderBmp(Picture picture, string path)
        {
            // GetFullPath gives a bare file name a directory, so GetDirectoryName has one to
            // create.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (Bitmap bitmap = Render(picture))
                bitmap.Save(path, ImageFormat.Bmp);
        }

        private static Bitmap Render(Picture picture)
        {
            // A new 24-bit bitmap starts black, so it is cleared to white before drawing.
            var bitmap = new Bitmap(picture.Width, picture.Height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 1f))
            using (var dimPen = new Pen(Color.Blue, 1f))
            using (var fill = new SolidBrush(Color.LightGray))
            using (var font = new Font(FontFamily.GenericSansSerif, 8f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(Color.White);
                // Items are drawn in list order, so a later item paints over an earlier one.
                foreach (Item item in picture.Items)
                {
                    switch (item.Type)
                    {
                        case "line":
                            // Parse keeps lines with fewer than two points, and DrawLines needs at
                            // least two.
                            if (item.Points.Count >= 2) g.DrawLines(pen, item.Points.ToArray());
                            break;
                        case "rect":
                            // The fill goes first so the outline stays visible on top.
                            if (item.Fill) g.FillRectangle(fill, item.X, item.Y, item.Width, item.Height);
                            g.DrawRectangle(pen, item.X, item.Y, item.Width, item.Height);
                            break;
                        case "circle":
                            // X and Y are the centre and R the radius. Example: x 50, y 50, r 10
                            // gives the box 40..60 in both directions.
                            if (item.Fill) g.FillEllipse(fill, item.X - item.R, item.Y - item.R, 2 * item.R, 2 * item.R);
                            g.DrawEllipse(pen, item.X - item.R, item.Y - item.R, 2 * item.R, 2 * item.R);
                            break;
                        case "text":
                            g.DrawString(item.Text ?? string.Empty, font, Brushes.Black, item.X, item.Y);
                            break;
                        default:
                            Dimension(g, dimPen, font, item);
                            break;
                    }
                }
            }
            return bitmap;
        }

        /// <summary>A dimension: extension lines out by the offset, the dimension line with end ticks, the tag at its middle.</summary>
        private static void Dimension(Graphics g, Pen pen, Font font, Item item)
        {
            PointF a = item.Points[0], b = item.Points[1];
            float dx = b.X - a.X, dy = b.Y - a.Y;
            float length = (float)Math.Sqrt(dx * dx + dy * dy);
            // A dimension whose ends coincide has no direction, and dividing by its length would
            // fail, so it is skipped.
            if (length < 1e-3f) return;
            // The normal to the left of a->b carries the offset.
            float nx = -dy / length, ny = dx / length;
            // Example: a (0, 0), b (100, 0), offset 10 gives normal (0, 1), so the dimension line
            // runs from (0, 10) to (100, 10), below the ends on screen since y grows down.
            var a2 = new PointF(a.X + nx * item.Offset, a.Y + ny * item.Offset);
            var b2 = new PointF(b.X + nx * item.Offset, b.Y + ny * item.Offset);
            if (Math.Abs(item.Offset) > 0) { g.DrawLine(pen, a, a2); g.DrawLine(pen, b, b2); }
            g.DrawLine(pen, a2, b2);
            foreach (PointF end in new[] { a2, b2 })
                g.DrawLine(pen, end.X - (nx + dx / length) * 4, end.Y - (ny + dy / length) * 4, end.X + (nx + dx / length) * 4, end.Y + (ny + dy / length) * 4);
            if (!string.IsNullOrEmpty(item.Tag))
                g.DrawString(item.Tag, font, Brushes.Blue, (a2.X + b2.X) / 2 + nx * 4, (a2.Y + b2.Y) / 2 + ny * 4);
        }

        private static float Number(JsonElement element, string name, string where, List<string> problems)
        {
            // A missing or non-numeric value reads as 0 after reporting, so callers always get a
            // number.
            if (element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.Number) return (float)value.GetDouble();
            problems.Add(where + "." + name + " must be a number.");
            return 0f;
        }

        private static string Text(JsonElement element, string name, string where, List<string> problems)
        {
            // An empty string counts as missing, as does a non-string.
            if (element.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String && value.GetString().Length > 0) return value.GetString();
            problems.Add(where + "." + name + " must be text.");
            return null;
        }

        private static PointF Point(JsonElement element, string where, List<string> problems)
        {
            // A point is exactly two numbers. Three numbers, or a string in place of a number, are
            // reported and read as (0, 0).
            if (element.ValueKind == JsonValueKind.Array && element.GetArrayLength() == 2 && element.EnumerateArray().All(v => v.ValueKind == JsonValueKind.Number))
                return new PointF((float)element[0].GetDouble(), (float)element[1].GetDouble());
            return Missing(where, problems);
        }

        private static PointF Missing(string where, List<string> problems)
        {
            problems.Add(where + " must be a point [x, y].");
            return PointF.Empty;
        }
    }
}
