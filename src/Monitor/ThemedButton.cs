using System;
using System.Drawing;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// A button drawn entirely by the owner: a rounded fill and border per state, a focus ring while
    /// focus cues are shown, an optional glyph before the label, and the label drawn with
    /// TextRenderer, with its mnemonic underline hidden while keyboard cues are off.
    /// </summary>
    internal class ThemedButton : Button
    {
        private bool _hover;
        private bool _pressed;
        private char? _glyph;
        /// <summary>
        /// Tracks whether Glyph was assigned, so an explicit null suppresses the glyph instead of
        /// falling back to the label's glyph.
        /// </summary>
        private bool _glyphSet;

        public ThemedButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // Flat style with UserPaint leaves every pixel of the face to OnPaint.
            FlatStyle = FlatStyle.Flat;
            UseVisualStyleBackColor = false;
            Font = MonitorTheme.Body;
            Size = new Size(MonitorTheme.S(88), MonitorTheme.S(30));
            MinimumSize = new Size(0, MonitorTheme.S(28));
        }

        /// <summary>Chosen by the owner; when left at the default, the kind is derived from the label and the form's accept button at paint time.</summary>
        public ButtonKind Kind { get; set; }

        /// <summary>The glyph drawn before the label; unless set explicitly, it is derived from the label.</summary>
        public char? Glyph
        {
            // The derived glyph follows the current label, so changing Text also changes the glyph
            // until one is set explicitly.
            get { return _glyphSet ? _glyph : MonitorTheme.GlyphFor(Text); }
            set { _glyph = value; _glyphSet = true; Invalidate(); }
        }

        private ButtonKind EffectiveKind
        {
            get
            {
                // Order matters: an explicit kind wins, then being the form's accept button, then
                // a "Delete" label prefix; anything else is Secondary.
                if (Kind != ButtonKind.Auto) return Kind;
                Form owner = FindForm();
                if (owner != null && ReferenceEquals(owner.AcceptButton, this)) return ButtonKind.Primary;
                return Text.StartsWith("Delete", StringComparison.OrdinalIgnoreCase) ? ButtonKind.Danger : ButtonKind.Secondary;
            }
        }

        // The glyph, and the gap to the label, are a fixed width.
        private int GlyphWidth { get { return MonitorTheme.Glyphs != null && Glyph.HasValue ? (MonitorTheme.S(16) + MonitorTheme.S(6)) : 0; } }

        /// <summary>
        /// The width and height the label needs, so a container AutoSize sizes to each button's own
        /// text rather than the 88x30 default.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize)
        {
            // Primary labels are measured in the semibold face they are drawn in, so the preferred
            // width matches the painted text.
            Font labelFont = EffectiveKind == ButtonKind.Primary ? MonitorTheme.Semibold : Font;
            Size text = TextRenderer.MeasureText(Text, labelFont, Size.Empty, TextFormatFlags.SingleLine);
            // Each side gets at least 16px of padding even when Padding is smaller.
            int horizontal = Math.Max(MonitorTheme.S(16), Padding.Left) + Math.Max(MonitorTheme.S(16), Padding.Right);
            return new Size(
                Math.Max(MonitorTheme.S(80), text.Width + GlyphWidth + horizontal),
                Math.Max(MonitorTheme.S(30), text.Height + MonitorTheme.S(10)));
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving clears the pressed state too, so a press dragged off the button does not stay
        /// drawn pressed.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs mevent) { if (mevent.Button == MouseButtons.Left) { _pressed = true; Invalidate(); } base.OnMouseDown(mevent); }
        protected override void OnMouseUp(MouseEventArgs mevent) { _pressed = false; Invalidate(); base.OnMouseUp(mevent); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            Graphics g = pevent.Graphics;
            // Corners outside the rounded face show the parent's background, cleared first so they
            // do not keep stale pixels.
            g.Clear(MonitorTheme.BackOf(Parent));

            ButtonKind kind = EffectiveKind;
            var colors = MonitorTheme.ButtonColors(kind, Enabled, _hover, _pressed, false);
            Color fill = colors.Item1, border = colors.Item2, labelColor = colors.Item3;
            // The ring is shown only while Windows shows focus cues, so mouse clicks alone do not
            // draw it.
            bool showFocus = Focused && ShowFocusCues && Enabled;

            Rectangle r = new Rectangle(0, 0, Width, Height);
            int corner = MonitorTheme.S(6);
            if (showFocus)
            {
                // The focus ring is filled from the edge inward in steps: the accent ring, a two pixel
                // gap, then the button face.
                MonitorTheme.FillRounded(g, r, corner + 2, MonitorTheme.Accent);
                // Each inset shrinks the rectangle by 2px on each side; a 100x30 button leaves a
                // 96x26 gap fill and then a 94x24 face.
                r.Inflate(-2, -2);
                MonitorTheme.FillRounded(g, r, corner, kind == ButtonKind.Primary ? Color.White : fill);
                r.Inflate(-1, -1);
                // The corner radius never drops below 1px for the innermost fill.
                MonitorTheme.FillRounded(g, r, Math.Max(1, corner - 1), fill, kind == ButtonKind.Primary ? (Color?)null : border);
            }
            else
            {
                MonitorTheme.FillRounded(g, r, corner, fill, border);
            }

            Font labelFont = kind == ButtonKind.Primary ? MonitorTheme.Semibold : Font;
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis;
            // Without keyboard cues the mnemonic ampersand still works but its underline is
            // hidden.
            if (!ShowKeyboardCues) flags |= TextFormatFlags.HidePrefix;
            Size textSize = TextRenderer.MeasureText(g, Text, labelFont, Size.Empty, TextFormatFlags.SingleLine);
            char? glyph = MonitorTheme.Glyphs != null ? Glyph : default(char?);
            int labelWidth = textSize.Width + (glyph.HasValue ? (MonitorTheme.S(16) + MonitorTheme.S(6)) : 0);
            // The glyph and label are centered as one group, but never start closer than 8px to
            // the left edge.
            int drawX = Math.Max(MonitorTheme.S(8), (Width - labelWidth) / 2);
            if (glyph.HasValue)
            {
                MonitorTheme.DrawGlyph(g, glyph.Value, new Rectangle(drawX, 0, MonitorTheme.S(16), Height), labelColor);
                drawX += MonitorTheme.S(16) + MonitorTheme.S(6);
            }
            // The width is clamped at zero, so a very narrow button draws no text rather than
            // passing a negative width.
            TextRenderer.DrawText(g, Text, labelFont, new Rectangle(drawX, 0, Math.Max(0, Width - drawX - MonitorTheme.S(6)), Height), labelColor, flags);
        }
    }
}
