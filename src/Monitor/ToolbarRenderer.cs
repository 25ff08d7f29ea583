using System.Drawing;
using System.Windows.Forms;

// The ZenHub ribbon toolbar: themed and FLAT. Buttons render as rounded chips on a matte,
// borderless strip - no drop shadow, no per-button frames, no chunky dividers - so the toolbar
// reads as part of the window rather than a separate painted billboard.
namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Shared by the ribbon strip and its dropdowns. Every override hands dropdown strips back to
    /// the professional base, so only the ribbon itself gets the flat chip look.
    /// </summary>
    internal sealed class ToolbarRenderer : ToolStripProfessionalRenderer
    {
        /// <summary>
        /// RoundedEdges off keeps the base from clipping rounded strip corners, which would clash
        /// with the flat ground painted below.
        /// </summary>
        public ToolbarRenderer() : base(new ThemeColors()) { RoundedEdges = false; }

        // Theme sizes are authored at the 125% reference scale; express design pixels in the
        // current system DPI so they stay constant in physical space.
        private static int S(int pixels) { return MonitorTheme.S(pixels); }

        // The strip sits flat on its parent's ground, with one soft "ZenHub pill" behind each
        // hosted control (ToolStripControlHost) - no shadow, no border.
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Dropdowns take their panel colours from ThemeColors through the base; filling them
            // with the parent's ground here would lose that.
            if (e.ToolStrip is ToolStripDropDown) { base.OnRenderToolStripBackground(e); return; }
            using (SolidBrush back = new SolidBrush(MonitorTheme.BackOf(e.ToolStrip.Parent))) e.Graphics.FillRectangle(back, e.AffectedBounds);

            foreach (ToolStripItem item in e.ToolStrip.Items)
            {
                // Only visible hosted controls still on the main strip get a pill; overflowed
                // items live in the overflow dropdown, so a pill at their stale bounds would float
                // over empty strip.
                if (!(item is ToolStripControlHost && item.Available && !item.IsOnOverflow)) continue;
                Rectangle b = item.Bounds;
                // The pill is at least S(30) tall and otherwise 1px taller than the control at
                // each edge; e.g. a 24px control at S(30)=38 gets a 38px pill starting 7px above
                // it.
                int h = System.Math.Max(S(30), b.Height + 2);
                // Widened by S(4) on each side so the control's own edges never touch the pill
                // outline.
                Rectangle pill = new Rectangle(b.X - S(4), b.Y + (b.Height - h) / 2, b.Width + S(8), h);
                MonitorTheme.FillRounded(e.Graphics, pill, S(5), MonitorTheme.Surface,
                    item.Selected ? MonitorTheme.Muted : MonitorTheme.BorderStrong);
            }
        }

        // No perimeter border: the toolbar doesn't introduce a second outline (flat ZenHub border).
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // The ribbon gets no outline at all; only dropdown panels keep the stock menu border.
            if (e.ToolStrip is ToolStripDropDown) base.OnRenderToolStripBorder(e);
        }

        // ---- Button chips: ghost at rest, accent on hover, filled active + brand border
        private static (Color back, Color border, Color text) Colors(ToolStripItem item)
        {
            // Kind and the three interaction states all feed one theme lookup, so chip back,
            // border, text and glyph colours stay in step.
            ButtonKind kind = MonitorTheme.KindOf(item);
            bool enabled = item.Enabled, selected = item.Selected, pressed = item.Pressed;
            bool isButton = item is ToolStripButton;
            // Checked is read only from ToolStripButton; other item types never render as active.
            bool active = isButton && ((ToolStripButton)item).Checked; // docked-window toggles
            return MonitorTheme.ButtonColors(kind, enabled, selected, pressed, active);
        }

        private static void DrawButton(Graphics g, ToolStripItem item)
        {
            var (back, border, _) = Colors(item);
            // Drawn at Point.Empty because item graphics are already translated to the item's own
            // origin.
            MonitorTheme.FillRounded(g, new Rectangle(Point.Empty, item.Size), S(6), back, border);
        }

        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            // Dropdown menu items keep the base's themed highlight rather than chips.
            if (e.ToolStrip is ToolStripDropDown) { base.OnRenderButtonBackground(e); return; }
            DrawButton(e.Graphics, e.Item);
        }

        /// <summary>
        /// Dropdown buttons share the chip look so they line up with plain buttons.
        /// </summary>
        protected override void OnRenderDropDownButtonBackground(ToolStripItemRenderEventArgs e)
        {
            if (e.ToolStrip is ToolStripDropDown) { base.OnRenderDropDownButtonBackground(e); return; }
            DrawButton(e.Graphics, e.Item);
        }

        // ---- Text: matches the chip owner; disabled labels take the disabled text color.
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            if (!(e.ToolStrip is ToolStripDropDown))
            {
                // Labels keep their own colour while enabled; only buttons and dropdown buttons
                // follow the chip's text colour.
                if (e.Item is ToolStripButton || e.Item is ToolStripDropDownButton)
                    e.TextColor = Colors(e.Item).text;
                else if (e.Item is ToolStripLabel && !e.Item.Enabled)
                    e.TextColor = MonitorTheme.DisabledText;
            }
            base.OnRenderItemText(e);
        }

        // ---- FontAwesome glyphs: drawn in place of the empty Image for items with an icon ----
        protected override void OnRenderItemImage(ToolStripItemImageRenderEventArgs e)
        {
            if (!(e.ToolStrip is ToolStripDropDown))
            {
                char? glyph = MonitorTheme.GlyphOf(e.Item);
                // With no glyph the base draws the item's Image as usual.
                if (glyph.HasValue)
                {
                    var (_, _, text) = Colors(e.Item);
                    MonitorTheme.DrawGlyph(e.Graphics, glyph.Value, e.ImageRectangle, text);
                    // Returning here skips the base, so any Image on a glyph item is never drawn.
                    return;
                }
            }
            base.OnRenderItemImage(e);
        }

        // A short vertical rule between the command groups (not full-height).
        protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
        {
            // Horizontal separators and dropdown separators keep the stock look.
            if (e.ToolStrip is ToolStripDropDown || !e.Vertical) { base.OnRenderSeparator(e); return; }
            using (Pen pen = new Pen(MonitorTheme.BorderStrong))
            {
                int x = e.Item.Width / 2;
                // Inset S(6) from top and bottom so the rule stays short of the full strip height.
                e.Graphics.DrawLine(pen, x, S(6), x, e.Item.Height - S(6));
            }
        }

        // Arrow-bearing items: color-matched so the arrow glyph stays readable on the chip
        // instead of painting a stock black outline.
        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            var owner = e.Item;
            // Arrows inside dropdowns keep the base colour; on the ribbon they take the chip text
            // colour, so they also dim when disabled.
            if (owner != null && !(owner.Owner is ToolStripDropDown)) e.ArrowColor = Colors(e.Item).text;
            base.OnRenderArrow(e);
        }
    }
}
