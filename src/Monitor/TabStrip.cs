/*
 * Draws a clickable, keyboard-driven header for a TabControl whose own headers are hidden, and
 * keeps no selection of its own: the selected page is always read from and written back to the
 * control's SelectedIndex. Each paint calls Measure, which rebuilds one rectangle per page from
 * that page's measured title and badge width. HitTest reuses those rectangles for hover and
 * clicks, and the _hover index drives the hot styling. Handlers on the tab control, its pages and
 * this control's focus all call Invalidate, so the strip repaints after any change to the
 * selection, the page list, a page title or focus.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The monitor's window-level navigation, drawn for the pages of a tab control whose own headers
    /// are hidden. Items are drawn either as segments on a rounded track or as flat items with an
    /// accent underline; a trailing "(badge)" in a page title is drawn as a pill beside the title.
    /// </summary>
    internal sealed class TabStrip : Control
    {
        /// <summary>
        /// Supplies the pages, titles and selected index; the strip only reads them and sets
        /// SelectedIndex.
        /// </summary>
        private readonly TabControl _tabs;
        private readonly bool _segmented;
        /// <summary>
        /// Item bounds, index-aligned with TabPages and rebuilt by Measure on every paint.
        /// </summary>
        private readonly List<Rectangle> _rects = new List<Rectangle>();
        /// <summary>
        /// Index of the item under the mouse, or -1 when none.
        /// </summary>
        private int _hover = -1;

        public TabStrip(TabControl tabs, bool segmented)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            _tabs = tabs;
            _segmented = segmented;
            Dock = DockStyle.Top;
            TabStop = true;
            Font = MonitorTheme.Body;
            Height = segmented ? MonitorTheme.S(44) : MonitorTheme.S(46);
            AccessibleRole = AccessibleRole.PageTabList;
            // These subscriptions are what keep the strip in sync; pages added later are hooked as
            // they arrive, existing ones by the loop below.
            tabs.SelectedIndexChanged += (_, __) => Invalidate();
            tabs.ControlAdded += delegate(object _, ControlEventArgs e) { Hook(e.Control); Invalidate(); };
            tabs.ControlRemoved += delegate(object _, ControlEventArgs __) { Invalidate(); };
            foreach (TabPage page in tabs.TabPages) Hook(page);
        }

        private void Hook(Control page) { if (page != null) page.TextChanged += (_, __) => Invalidate(); }

        private static int S(int pixels) { return MonitorTheme.S(pixels); }

        /// <summary>Splits a page title of the form "Title (badge)" into the title and the badge; the badge is null when there is none.</summary>
        internal static (string title, string badge) Split(string text)
        {
            // "Approvals (3 to approve)" gives ("Approvals", "3 to approve"); "(x)" stays whole
            // because a '(' at index 0 fails open > 0, as does text with ')' but no '('.
            string trimmed = text.Trim();
            if (trimmed.EndsWith(")", StringComparison.Ordinal))
            {
                int open = trimmed.LastIndexOf('(');
                if (open > 0)
                    return (trimmed.Substring(0, open).TrimEnd(), trimmed.Substring(open + 1, trimmed.Length - open - 2).Trim());
            }
            return (trimmed, null);
        }

        /// <summary>
        /// A waiting state read from the label, so the badge can be drawn in the warning tint
        /// regardless of the style's own selected and normal text colors.
        /// </summary>
        private static bool Waiting(string title, string badge)
        {
            // The phrase may sit in either the title or the badge, matched case-insensitively.
            string text = title + " " + badge;
            return text.IndexOf("to approve", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("to review", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Centers the track vertically; a height of 44 and track of 34, at a scale where S returns
        /// its argument, put the top at 5.
        /// </summary>
        private int TrackTop { get { return (Height - TrackHeight) / 2; } }
        private int TrackHeight { get { return S(34); } }
        private int FullPad { get { return _segmented ? S(14) : S(16); } }              // per-side text pad
        private int StartX { get { return _segmented ? (S(3) + S(3)) : S(4); } }         // track inset + rect inset

        /// <summary>
        /// Titles are measured in Semibold whatever the selection, so an item keeps its width when
        /// it becomes selected and is drawn bold.
        /// </summary>
        private List<int> TextWidths()
        {
            var widths = new List<int>();
            foreach (object o in _tabs.TabPages)
            {
                TabPage tp = (TabPage)o;
                var (title, badge) = TabStrip.Split(tp.Text);
                int w = TextRenderer.MeasureText(title, MonitorTheme.Semibold, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
                if (badge != null) w += S(6) + BadgeWidth(badge);
                widths.Add(w);
            }
            return widths;
        }

        /// <summary>Width the hosting form should give this strip: its item content plus the start inset
        /// and a 4px end inset. Each item is its text plus the padding on both sides and a 2px gap.</summary>
        public int PreferredWidth()
        {
            var widths = TextWidths();
            // Two flat items of 60 and 80, at a scale where S returns its argument, give 4 + 140 +
            // 2 * (32 + 2) + 4 = 216.
            return StartX + widths.Sum() + widths.Count * (2 * FullPad + S(2)) + S(4);
        }

        /// <summary>
        /// Fits the items to the available width: when the content would overflow it, the per-side
        /// padding shrinks evenly, down to a 4px minimum.
        /// </summary>
        private void Measure()
        {
            // Example: avail 100, widths 50 and 30, pad 16 gives 80 + 64 > 100, so pad becomes
            // max(4, 20 / 4) = 5. When even a 4px pad does not fit, the items run past the right
            // edge.
            _rects.Clear();
            int pad = FullPad;
            int x = StartX;
            int avail = Width - x - S(4);
            var widths = TextWidths();
            // The Count check keeps the shrink from dividing by zero when there are no pages.
            if (widths.Sum() + widths.Count * 2 * pad > avail && widths.Count > 0)
                pad = Math.Max(S(4), (avail - widths.Sum()) / (2 * widths.Count));
            foreach (int tw in widths)
            {
                int w = tw + 2 * pad;
                // Segmented items sit 3px inside the track top and bottom; flat items span the
                // height less the bottom row used by the separator.
                _rects.Add(_segmented ? new Rectangle(x, TrackTop + S(3), w, TrackHeight - S(6)) : new Rectangle(x, 0, w, Height - 1));
                x += w + (_segmented ? S(2) : S(2));
            }
        }

        private static int BadgeWidth(string badge)
        {
            // The pill is the badge text plus 7px on each side.
            return TextRenderer.MeasureText(badge, MonitorTheme.SmallSemibold, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + S(14);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(MonitorTheme.BackOf(Parent));
            // Measuring on every paint lets the rectangles follow resizes and title changes
            // without separate bookkeeping.
            Measure();
            if (_rects.Count == 0) return;

            if (_segmented)
            {
                // The track reaches from a 3px inset to 3px past the last item.
                Rectangle track = Rectangle.FromLTRB(S(3), TrackTop, _rects[_rects.Count - 1].Right + S(3), TrackTop + TrackHeight);
                MonitorTheme.FillRounded(g, track, S(9), MonitorTheme.SegmentTrack);
            }
            else
            {
                using (Pen separator = new Pen(MonitorTheme.Border))
                    g.DrawLine(separator, 0, Height - 1, Width, Height - 1);
            }

            // Both bounds are checked so an index never outruns the rectangles or the pages.
            for (int i = 0; i < _rects.Count && i < _tabs.TabCount; i++)
            {
                Rectangle r = _rects[i];
                bool selected = i == _tabs.SelectedIndex;
                bool hot = i == _hover && !selected;
                var (title, badge) = TabStrip.Split(_tabs.TabPages[i].Text);

                Color text;
                if (_segmented)
                {
                    if (selected)
                    {
                        // A subtle shadow one pixel below, then the surface with a strong border.
                        Rectangle shadow = r; shadow.Offset(0, 1);
                        MonitorTheme.FillRounded(g, shadow, S(7), Color.FromArgb(28, 0, 0, 0));
                        MonitorTheme.FillRounded(g, r, S(7), MonitorTheme.Surface, MonitorTheme.BorderStrong);
                    }
                    else if (hot)
                        MonitorTheme.FillRounded(g, r, S(7), Color.FromArgb(242, 244, 247));
                    text = selected ? MonitorTheme.Text : (hot ? MonitorTheme.Text : MonitorTheme.Muted);
                }
                else
                {
                    if (hot)
                    {
                        Rectangle wash = Rectangle.FromLTRB(r.Left + S(2), r.Top + S(6), r.Right - S(2), r.Bottom - S(6));
                        MonitorTheme.FillRounded(g, wash, S(6), MonitorTheme.HoverFill);
                    }
                    if (selected)
                        using (SolidBrush accent = new SolidBrush(MonitorTheme.Accent))
                            g.FillRectangle(accent, r.Left + S(8), Height - S(3), r.Width - S(16), S(3));
                    text = selected ? MonitorTheme.AccentText : (hot ? MonitorTheme.Text : MonitorTheme.Muted);
                }
                // Only the selected label is bold; the widths were already measured in Semibold,
                // so it still fits.
                Font labelFont = selected ? MonitorTheme.Semibold : Font;

                // Center the label and its badge as one group within the item.
                int titleW = TextRenderer.MeasureText(title, MonitorTheme.Semibold, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width;
                int badgeW = badge == null ? 0 : (S(6) + BadgeWidth(badge));
                // An item 120 wide with a 60 title and a 30 badge (36 with its gap) starts the
                // group 12px in; the Max keeps an overfull group from starting left of the item.
                int drawX = r.Left + Math.Max(0, (r.Width - titleW - badgeW) / 2);
                // Width is clamped to the item's right edge; flat items drop 2px so the label
                // stays clear of the underline.
                Rectangle titleBounds = new Rectangle(drawX, r.Top, Math.Min(titleW, r.Right - drawX), r.Height - (_segmented ? 0 : S(2)));
                TextRenderer.DrawText(g, title, labelFont, titleBounds, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);

                if (badge != null)
                {
                    bool waiting = Waiting(title, badge);
                    int bw = BadgeWidth(badge);
                    int bh = S(20);
                    // The pill sits after the title's measured width plus a 6px gap, centered on
                    // the title's band.
                    Rectangle badgeRect = new Rectangle(drawX + titleW + S(6), titleBounds.Top + (titleBounds.Height - bh) / 2, bw, bh);
                    MonitorTheme.FillRounded(g, badgeRect, bh / 2, waiting ? MonitorTheme.WarningTint : MonitorTheme.NeutralTint);
                    TextRenderer.DrawText(g, badge, MonitorTheme.SmallSemibold, badgeRect, waiting ? MonitorTheme.Warning : MonitorTheme.Muted,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                }

                // Only the selected item gets the ring, and only while focused with focus cues on;
                // the focus handlers below repaint to show or hide it.
                if (selected && Focused && ShowFocusCues)
                {
                    Rectangle f = Rectangle.FromLTRB(r.Left + S(2), r.Top + S(4), r.Right - S(2), r.Bottom - S(4));
                    using (Pen ring = new Pen(MonitorTheme.Accent, 2f) { DashStyle = DashStyle.Solid })
                    {
                        SmoothingMode mode = g.SmoothingMode;
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        using (GraphicsPath path = MonitorTheme.Rounded(f, S(6)))
                            g.DrawPath(ring, path);
                        g.SmoothingMode = mode;
                    }
                }
            }
        }

        private int HitTest(Point p)
        {
            // Measures on demand when no paint has yet filled the rectangles.
            if (_rects.Count == 0) Measure();
            for (int i = 0; i < _rects.Count; i++)
                if (_rects[i].Contains(p)) return i;
            return -1;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int hit = HitTest(e.Location);
            Cursor = hit >= 0 ? Cursors.Hand : Cursors.Default;
            // Repaints only when the hovered item actually changes.
            if (hit != _hover) { _hover = hit; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            int hit = HitTest(e.Location);
            // Left clicks on an item other than the current one change the page; setting
            // SelectedIndex raises the tab control's event, which repaints.
            if (e.Button == MouseButtons.Left && hit >= 0 && hit != _tabs.SelectedIndex) _tabs.SelectedIndex = hit;
        }

        /// <summary>
        /// Claiming these keys as input keeps arrows, Home and End from moving focus, so they reach
        /// OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            return keyData == Keys.Left || keyData == Keys.Right || keyData == Keys.Home || keyData == Keys.End || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            int count = _tabs.TabCount;
            if (count == 0) return;
            int next;
            switch (e.KeyCode)
            {
                // Wraps around: with 4 pages and index 0, Left gives (0 - 1 + 4) % 4 = 3; with no
                // selection (-1), Right gives 0.
                case Keys.Left: next = (_tabs.SelectedIndex - 1 + count) % count; break;
                case Keys.Right: next = (_tabs.SelectedIndex + 1) % count; break;
                case Keys.Home: next = 0; break;
                case Keys.End: next = count - 1; break;
                default: next = -1; break;
            }
            // Only the four navigation keys are marked handled; other keys pass on unchanged.
            if (next >= 0) { _tabs.SelectedIndex = next; e.Handled = true; }
        }

        /// <summary>
        /// Focus changes only toggle the focus ring, so a repaint is all they need.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    }
}
