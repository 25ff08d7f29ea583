using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Status Summary's readiness line, drawn as tinted pill chips instead of a plain muted line.
    /// Each chip carries a dot in its tone's color and the part's text.
    /// </summary>
    internal sealed class StatusLine : Control
    {
        private List<(string text, StatusTone tone)> _parts = new List<(string, StatusTone)>();

        public StatusLine()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Font = MonitorTheme.Semibold;
        }

        /// <summary>Joined "a  |  b" for the accessible value and text search; drawn as one chip per part.</summary>
        public void SetParts(IEnumerable<(string text, StatusTone tone)> parts)
        {
            _parts = parts.ToList();
            // The separator is used only for Text; painting uses the parts themselves.
            Text = string.Join("  |  ", _parts.Select(p => p.text));
            Invalidate();
        }

        internal IReadOnlyList<(string text, StatusTone tone)> Parts { get { return _parts; } }

        /// <summary>Tall enough for the 28 px chips with a margin above and below.</summary>
        protected override Size DefaultSize => new Size(MonitorTheme.S(200), MonitorTheme.S(36));

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.Clear(MonitorTheme.BackOf(Parent));
            int border = MonitorTheme.S(1);            // chip border width
            int chipHeight = MonitorTheme.S(28);       // chips vertically centered
            int chipXPad = MonitorTheme.S(2);          // left edge of the next chip
            int y = (Height - chipHeight) / 2;
            foreach (var part in _parts)
            {
                Size textSize = TextRenderer.MeasureText(part.text, Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                // Chip width is a 12px lead, a 10px dot, an 8px gap, the text and a 12px trailing
                // pad.
                int chipWidth = MonitorTheme.S(12) + MonitorTheme.S(10) + MonitorTheme.S(8) + textSize.Width + MonitorTheme.S(12);
                int maxWidth = Width - chipXPad - MonitorTheme.S(4);
                // Later chips are skipped once less than 60px remains, so a chip is never clipped
                // mid-way.
                if (maxWidth < MonitorTheme.S(60)) return; // too narrow: stop drawing rather than clipping mid-chip
                chipWidth = Math.Min(chipWidth, maxWidth);
                var chip = new Rectangle(chipXPad, y, chipWidth, chipHeight);

                Color fill = part.tone == StatusTone.Success ? MonitorTheme.SuccessTint
                    : part.tone == StatusTone.Warning ? MonitorTheme.WarningTint
                    : part.tone == StatusTone.Error ? MonitorTheme.ErrorTint
                    : part.tone == StatusTone.Busy ? MonitorTheme.AccentTintLight
                    : MonitorTheme.NeutralTint;
                Color stroke = part.tone == StatusTone.Success ? MonitorTheme.Success
                    : part.tone == StatusTone.Warning ? MonitorTheme.Warning
                    : part.tone == StatusTone.Error ? MonitorTheme.Error
                    : part.tone == StatusTone.Busy ? MonitorTheme.AccentText
                    : MonitorTheme.Muted;
                // A radius of half the height gives fully rounded pill ends.
                MonitorTheme.FillRounded(g, chip, chipHeight / 2, fill);

                int dot = MonitorTheme.S(10);
                SmoothingMode mode = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                using (SolidBrush dotBrush = new SolidBrush(MonitorTheme.ToneColor(part.tone)))
                    g.FillEllipse(dotBrush, chipXPad + MonitorTheme.S(12), y + (chipHeight - dot) / 2f, dot, dot);
                g.SmoothingMode = mode;

                // Text ends 10px before the chip's right edge, so a chip clamped to maxWidth
                // ellipsizes its text.
                var textBounds = Rectangle.FromLTRB(chipXPad + MonitorTheme.S(12) + dot + MonitorTheme.S(8), y, chip.Right - MonitorTheme.S(10), y + chipHeight);
                TextRenderer.DrawText(g, part.text, Font, textBounds, stroke, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
                // At scale 1 this is 8 + 1 - 1, so chips are spaced by an 8px gap.
                chipXPad += chipWidth + MonitorTheme.S(8) + border - 1; // 8px gap plus the border, less one overlapping pixel
            }
        }
    }
}
