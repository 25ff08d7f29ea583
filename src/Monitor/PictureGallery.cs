/*
 * Collects the pictures a design profile lists, or those of every part in a part library, and
 * shows them as a grid of thumbnail tiles. Each Show call first frees the previous tiles and
 * thumbnails, then builds one tile per item, silently skipping pictures that fail to load. Every
 * image is read through LoadCopy into memory, so the files stay unlocked. The gallery owns its
 * thumbnails and frees them on Clear and Dispose. Clicking a tile opens PictureViewer, which loads
 * its own full-size copy and frees it when the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Learn;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// One picture a design profile carries, with its title, caption and the number
    /// of joints the part holds; Source names the library part it comes from.
    /// </summary>
    internal sealed record GalleryItem(string Path, string Title, string Caption, int? Joints = null, string Source = null)
    {
        /// <summary>The label under the picture and the prefix of its tooltip.</summary>
        public string Label => (Source == null ? string.Empty : Source + ": ")
            + MemoryCatalog.Visible(Title, false)
            + (Joints is not int n ? string.Empty : " (" + n.ToString(System.Globalization.CultureInfo.InvariantCulture) + " joint" + (n == 1 ? string.Empty : "s") + ")");

        /// <summary>
        /// The picture entries that belong to a profile: those of every part when the
        /// profile is the part library, else those of the profile file itself.
        /// </summary>
        public static List<GalleryItem> For(DesignProfileRow row)
        {
            List<GalleryItem> items = new();
            try
            {
                // Trailing separators are trimmed so that GetFileName returns the library folder's
                // name rather than an empty string. The path is split into parent and leaf because
                // the library calls take them separately.
                if (row.IsLibrary && Directory.Exists(row.Path))
                {
                    string root = row.Path.TrimEnd('\\', '/');
                    string parent = System.IO.Path.GetDirectoryName(root);
                    string leaf = System.IO.Path.GetFileName(root);
                    // Each part's pictures carry the part name as Source, so their labels read
                    // "part: title".
                    foreach (string part in DesignProfileLibrary.PartNames(parent, leaf))
                    {
                        Add(items, DesignProfileLibrary.PartPath(parent, leaf, part), part);
                    }
                }
                else
                {
                    // Also reached when a library row's folder does not exist, in which case the
                    // path is treated as a single profile file.
                    Add(items, row.Path, null);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // an unreadable library or profile folder simply shows no pictures
            }
            // If an exception stops the loop partway, the items already added are still returned.
            return items;
        }

        private static void Add(List<GalleryItem> items, string profileFile, string source)
        {
            // Pictures are appended in the order LearnPictures.Resolve yields them, each paired
            // with its resolved file path.
            DesignProfile document = DesignProfileStore.Load(profileFile);
            foreach ((ProfilePicture entry, string resolved) in LearnPictures.Resolve(profileFile, document))
            {
                items.Add(new GalleryItem(resolved, entry.Title, entry.Caption, entry.Joints, source));
            }
        }
    }

    /// <summary>
    /// A bordered grid of established-part pictures with their names under them;
    /// a click opens the picture full size. Owns the images it makes from files
    /// (the design profile, the part library parts) so closing the page frees them.
    /// </summary>
    internal sealed class PictureGallery : Panel
    {
        /// <summary>
        /// Thumbnail box size before MonitorUi.S scaling; Fit shrinks each picture into this box.
        /// </summary>
        private const int ThumbWidth = 190;
        private const int ThumbHeight = 130;

        private readonly FlowLayoutPanel _flow = new();
        private readonly Label _empty = new();
        private readonly ToolTip _tips = new();
        /// <summary>
        /// Thumbnails are kept here so that Clear and Dispose can free them explicitly, rather than
        /// relying on the tiles that show them.
        /// </summary>
        private readonly List<Image> _images = new();

        public PictureGallery()
        {
            Dock = DockStyle.Fill;
            _flow.Dock = DockStyle.Fill;
            _flow.AutoScroll = true;
            _flow.WrapContents = true;
            _flow.Padding = new Padding(MonitorUi.S(4));
            _empty.Dock = DockStyle.Fill;
            _empty.TextAlign = ContentAlignment.MiddleCenter;
            _empty.ForeColor = MonitorTheme.Muted;
            _empty.Text = "No pictures";
            Controls.Add(_flow);
            // Both children fill the panel; Show toggles their visibility so that only one of them
            // is seen.
            Controls.Add(_empty);
        }

        /// <summary>
        /// Counts the built tiles, so pictures that failed to load are not included.
        /// </summary>
        internal int Count => _flow.Controls.Count;

        /// <summary>
        /// Reads the first Label in each tile, which is the item's Label text.
        /// </summary>
        internal IReadOnlyList<string> Labels => _flow.Controls.OfType<Control>()
            .Select(c => c.Controls.OfType<Label>().FirstOrDefault()?.Text ?? string.Empty).ToList();

        public void Show(IReadOnlyList<GalleryItem> items, string emptyText)
        {
            // Clears before anything else, so the previous tiles and thumbnails are freed even
            // when the new list is empty.
            Clear();
            _empty.Text = emptyText;
            // Visibility follows the item count rather than the number of tiles built.
            _empty.Visible = items.Count == 0;
            _flow.Visible = items.Count > 0;
            // Layout is suspended so the panel lays out once after all tiles are added, instead of
            // once per tile.
            _flow.SuspendLayout();
            foreach (GalleryItem item in items)
            {
                Control tile = BuildTile(item);
                if (tile != null)
                {
                    _flow.Controls.Add(tile);
                }
            }
            _flow.ResumeLayout();
        }

        private Control BuildTile(GalleryItem item)
        {
            Image image;
            try
            {
                using Bitmap raw = LoadCopy(item.Path);
                // Fit draws into a new bitmap, so the raw full-size copy can be disposed when this
                // block ends.
                image = Fit(raw, MonitorUi.S(ThumbWidth), MonitorUi.S(ThumbHeight));
            }
            catch (Exception ex) when (IsPictureLoadFailure(ex))
            {
                // A null tile makes Show skip this item.
                return null;
            }
            _images.Add(image);

            // The extra 52 height units leave room for the label strip under the picture box.
            Panel tile = new()
            {
                Width = MonitorUi.S(ThumbWidth + 12),
                Height = MonitorUi.S(ThumbHeight + 52),
                Margin = new Padding(MonitorUi.S(6)),
                Cursor = Cursors.Hand,
                BackColor = Color.White,
                Padding = new Padding(MonitorUi.S(1)),
            };
            // Each tile has its own hot flag, captured by its Paint handler and by PointerOn,
            // which choose between the accent and normal border colours.
            bool hot = false;
            tile.Paint += (_, e) =>
            {
                using Pen pen = new(hot ? MonitorTheme.Accent : MonitorTheme.Border);
                e.Graphics.DrawRectangle(pen, 0, 0, tile.Width - 1, tile.Height - 1);
            };
            // Repaints only when the state actually changes.
            void PointerOn(bool on)
            {
                if (hot != on)
                {
                    hot = on;
                    tile.Invalidate();
                }
            }

            PictureBox picture = new()
            {
                Image = image,
                SizeMode = PictureBoxSizeMode.CenterImage,
                Dock = DockStyle.Top,
                Height = MonitorUi.S(ThumbHeight + 4),
                Cursor = Cursors.Hand,
            };
            Label label = new()
            {
                Text = item.Label,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.TopCenter,
                AutoEllipsis = true,
                Cursor = Cursors.Hand,
                Font = MonitorTheme.Small,
                ForeColor = MonitorTheme.Muted,
                Padding = new Padding(MonitorUi.S(4), MonitorUi.S(4), MonitorUi.S(4), MonitorUi.S(2)),
            };
            // The viewer's owner is the form that holds the gallery.
            void Open(object sender, EventArgs e) => PictureViewer.Show(FindForm(), item);
            tile.Click += Open;
            picture.Click += Open;
            label.Click += Open;
            foreach (Control c in new Control[] { tile, picture, label })
            {
                c.MouseEnter += (_, _) => PointerOn(true);
                // Moving from the tile onto its picture or label raises MouseLeave on the tile.
                // Checking whether the cursor is still inside the tile's screen rectangle keeps
                // the highlight on in that case.
                c.MouseLeave += (_, _) => PointerOn(tile.RectangleToScreen(tile.ClientRectangle).Contains(Control.MousePosition));
            }
            _tips.SetToolTip(picture, MemoryCatalog.Visible(item.Caption, false));
            _tips.SetToolTip(label, MemoryCatalog.Visible(item.Caption, false));
            // The Fill label is added before the Top picture because WinForms docks controls in
            // reverse z-order. This lets the picture claim the top strip while the label fills the
            // rest.
            tile.Controls.Add(label);
            tile.Controls.Add(picture);
            return tile;
        }

        private void Clear()
        {
            // Iterates over a copy, because removing children changes the collection being
            // enumerated.
            foreach (Control child in _flow.Controls.Cast<Control>().ToList())
            {
                _flow.Controls.Remove(child);
                child.Dispose();
            }
            foreach (Image image in _images)
            {
                image.Dispose();
            }
            _images.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Frees the tiles and thumbnails before the base class disposes the panel.
                Clear();
                _tips.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// A copy of the image held in memory alone: the file is never locked while
        /// the gallery is alive.
        /// </summary>
        internal static Bitmap LoadCopy(string path)
        {
            using MemoryStream stream = new(File.ReadAllBytes(path));
            using Image image = Image.FromStream(stream);
            // Image.FromStream needs its stream for the image's lifetime. Copying into a new
            // Bitmap lets both the stream and the decoded image be disposed at once.
            return new Bitmap(image);
        }

        private static Bitmap Fit(Image source, int width, int height)
        {
            // The smaller ratio fits both axes, and capping it at 1 means a picture is never
            // enlarged. For example, 800×400 in a 190×130 box gives a scale of 0.2375 and a 190×95
            // thumbnail, while a 100×50 picture stays at 100×50.
            double scale = Math.Min((double)width / source.Width, (double)height / source.Height);
            // Math.Max keeps each side at least 1 pixel, since a Bitmap cannot have a zero size.
            int drawn = Math.Max(1, (int)Math.Round(source.Width * Math.Min(1d, scale)));
            int fit = Math.Max(1, (int)Math.Round(source.Height * Math.Min(1d, scale)));
            Bitmap result = new(drawn, fit);
            using Graphics graphics = Graphics.FromImage(result);
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            graphics.DrawImage(source, 0, 0, drawn, fit);
            return result;
        }

        /// <summary>
        /// GDI+ reports invalid image data as OutOfMemoryException or ArgumentException, so these
        /// are treated as unloadable pictures, not as crashes.
        /// </summary>
        private static bool IsPictureLoadFailure(Exception ex) =>
            ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException;
    }

    /// <summary>The picture full size, the part's title and the caption under it.</summary>
    internal static class PictureViewer
    {
        public static void Show(IWin32Window owner, GalleryItem item)
        {
            Bitmap picture;
            try
            {
                // The viewer loads its own full-size copy rather than reusing the gallery's
                // thumbnail.
                picture = PictureGallery.LoadCopy(item.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                MessageBox.Show(owner, "The picture cannot be opened: " + ex.Message, "Design profiles",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            using Form viewer = new()
            {
                Text = item.Label,
                StartPosition = FormStartPosition.CenterParent,
                KeyPreview = true,
                ShowInTaskbar = false,
                Width = Math.Min(Screen.PrimaryScreen?.WorkingArea.Width ?? 1200, picture.Width + MonitorUi.S(40)),
                Height = Math.Min(Screen.PrimaryScreen?.WorkingArea.Height ?? 900, picture.Height + MonitorUi.S(150)),
            };
            Label caption = new()
            {
                Text = MemoryCatalog.Visible(item.Caption, false),
                Dock = DockStyle.Bottom,
                Height = MonitorUi.S(60),
                Padding = new Padding(MonitorUi.S(8)),
            };
            PictureBox box = new()
            {
                Image = picture,
                SizeMode = PictureBoxSizeMode.Zoom,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
            };
            // As with the tiles, the Fill box is added before the Bottom caption so that docking
            // leaves the caption its strip.
            viewer.Controls.Add(box);
            viewer.Controls.Add(caption);
            MonitorTheme.Apply(viewer, false);
            // KeyPreview lets Escape reach this handler even when a child control has focus.
            viewer.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    viewer.Close();
                }
            };
            viewer.ShowDialog(owner);
            // ShowDialog blocks until the viewer closes, so the bitmap is freed only after it is
            // no longer displayed.
            picture.Dispose();
        }
    }
}
