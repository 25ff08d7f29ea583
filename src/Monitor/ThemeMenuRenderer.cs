using System.Drawing;
using System.Windows.Forms;

// Menu-strip + status-bar renderer (the ribbon uses ToolbarRenderer). STRIPS the Office
// 2007-blue menu gradient + borders so menus match the rest of the themed chrome.
namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// Used for the menu strip and status bar; the ribbon uses ToolbarRenderer.
    /// </summary>
    internal sealed class ThemeMenuRenderer : ToolStripProfessionalRenderer
    {
        public ThemeMenuRenderer() : base(new ThemeColors()) { RoundedEdges = false; }

        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            // Checked before MenuStrip, since the status bar returns early and must not reach the
            // base gradient.
            if (e.ToolStrip is StatusStrip)
            {
                // Status bar: flat window grey + a 1px top divider (no gradient/bevel).
                using (var b = new SolidBrush(MonitorTheme.WindowBack)) e.Graphics.FillRectangle(b, e.AffectedBounds);
                // Drawn at y=0 so the divider separates the status bar from the content above it.
                using (var pen = new Pen(MonitorTheme.Border)) e.Graphics.DrawLine(pen, 0, 0, e.ToolStrip.Width, 0);
                return;
            }
            if (e.ToolStrip is MenuStrip)
            {
                // Dropdown panels fall through to the base, which reads
                // ToolStripDropDownBackground from ThemeColors.
                using (var b = new SolidBrush(MonitorTheme.Surface)) e.Graphics.FillRectangle(b, e.AffectedBounds);
            }
            else base.OnRenderToolStripBackground(e); // dropdown panels stay flat (Surface comes from ThemeColors)
        }

        // 1px bottom divider under the menu strip; the status bar already draws its own top
        // divider, so its stock border is suppressed.
        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // The divider sits at Height-1, the last row inside the strip; Height would fall
            // outside the painted area.
            if (e.ToolStrip is MenuStrip)
                using (var pen = new Pen(MonitorTheme.Border))
                    e.Graphics.DrawLine(pen, 0, e.ToolStrip.Height - 1, e.ToolStrip.Width, e.ToolStrip.Height - 1);
            else if (!(e.ToolStrip is StatusStrip)) base.OnRenderToolStripBorder(e);
        }
    }

    // All the chrome colors ToolStripProfessionalRenderer asks for, mapped onto the theme.
    // Covers the menu STRIP, its open DROPDOWN panels and the STATUS BAR - without overriding
    // these the renderer paints them with its own (Office 2007 blue) base.
    internal sealed class ThemeColors : ProfessionalColorTable
    {
        /// <summary>
        /// With UseSystemColors on, the base table would return system colours instead of the
        /// overrides below.
        /// </summary>
        public ThemeColors() { UseSystemColors = false; } // don't fall back to the system blue palette
        /// <summary>
        /// Begin and end are equal in each gradient pair so the base paints a solid fill.
        /// </summary>
        public override Color MenuStripGradientBegin { get { return MonitorTheme.Surface; } }
        public override Color MenuStripGradientEnd   { get { return MonitorTheme.Surface; } }
        public override Color MenuItemSelected       { get { return MonitorTheme.AccentTintLight; } }
        public override Color MenuItemBorder         { get { return MonitorTheme.AccentTint; } }
        public override Color MenuItemSelectedGradientBegin { get { return MonitorTheme.AccentTintLight; } }
        public override Color MenuItemSelectedGradientEnd   { get { return MonitorTheme.AccentTintLight; } }
        public override Color MenuItemPressedGradientBegin  { get { return MonitorTheme.AccentTint; } }
        public override Color MenuItemPressedGradientMiddle { get { return MonitorTheme.AccentTint; } }
        public override Color MenuItemPressedGradientEnd    { get { return MonitorTheme.AccentTint; } }
        public override Color MenuBorder             { get { return MonitorTheme.BorderStrong; } }
        // dropdown panels (File / Settings menus) - the Office-blue washout lived here
        public override Color ToolStripDropDownBackground   { get { return MonitorTheme.Surface; } }
        public override Color ImageMarginGradientBegin      { get { return MonitorTheme.Surface; } }
        public override Color ImageMarginGradientMiddle     { get { return MonitorTheme.Surface; } }
        public override Color ImageMarginGradientEnd        { get { return MonitorTheme.Surface; } }
        public override Color SeparatorDark          { get { return MonitorTheme.Border; } }
        /// <summary>
        /// Matching Surface makes the separator's light half vanish, leaving a single-line rule.
        /// </summary>
        public override Color SeparatorLight         { get { return MonitorTheme.Surface; } }
        // status bar for all modes
        public override Color StatusStripGradientBegin { get { return MonitorTheme.WindowBack; } }
        public override Color StatusStripGradientEnd   { get { return MonitorTheme.WindowBack; } }
        // Fallback rectangle highlight (RoundedEdges=false, so rarely seen) - keep it an accent tint.
        public override Color ButtonSelectedHighlight
            { get { return MonitorTheme.AccentTintLight; } }
        public override Color ButtonSelectedGradientBegin
            { get { return MonitorTheme.AccentTintLight; } }
        public override Color ButtonSelectedGradientEnd
            { get { return MonitorTheme.AccentTintLight; } }
        public override Color ButtonSelectedBorder
            { get { return MonitorTheme.AccentTint; } }
        public override Color ButtonSelectedHighlightBorder
            { get { return MonitorTheme.BorderStrong; } }
    }
}
