/*
 * Lays out a modal editor whose Save hands the chosen kind, text and tags to the caller's apply
 * function. The dialog closes only when that function returns null. A returned message or a thrown
 * exception is shown in red under the fields, and the dialog stays open. The limits in the
 * captions and the live counter only inform the user; nothing in the dialog itself blocks longer
 * text or more tags.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Memory;

namespace TeklaMcpServer.Monitor
{
    // The window for adding a note or editing one: the kind, the text, the tags.
    internal sealed class MemoryNoteDialog : ToolDialogBase
    {
        /// <summary>
        /// Takes kind, text and tags, in that order, and returns null for success or an error
        /// message to show.
        /// </summary>
        private readonly Func<string, string, string, string> _apply;
        private readonly ComboBox _kind = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(200) };
        private readonly TextBox _text = new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Width = S(560), Height = S(130) };
        private readonly TextBox _tags = new TextBox { Width = S(560) };
        private readonly Label _count = new Label { AutoSize = true, ForeColor = SystemColors.GrayText };
        private readonly Label _error = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(S(560), 0),
            ForeColor = Color.FromArgb(207, 34, 46),
            Margin = new Padding(0, 0, 0, S(6)),
            UseMnemonic = false
        };

        public MemoryNoteDialog(string title, string where, string kind, string text, string tags, bool kindEditable,
            Func<string, string, string, string> apply)
            : base(title)
        {
            _apply = apply;

            int width = S(560);
            var body = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Padding = new Padding(S(16), S(14), S(16), S(4))
            };
            body.Controls.Add(Wrapped(where, width, SystemColors.GrayText));

            body.Controls.Add(Caption("Kind"));
            // Handoff is listed only when the note being edited already has that kind, so no other
            // note can be switched to it here.
            _kind.Items.AddRange(MemoryKinds.All.Where(k => k != "handoff" || kind == "handoff")
                .Cast<object>().ToArray());
            _kind.SelectedItem = kind;
            // A kind that is not among the items leaves nothing selected, so the selection falls
            // back to note.
            if (_kind.SelectedIndex < 0)
            {
                _kind.SelectedItem = "note";
            }
            _kind.Enabled = kindEditable;
            body.Controls.Add(_kind);

            body.Controls.Add(Caption(string.Format("Text (1-{0} characters)", 600)));
            _text.Text = text;
            _text.TextChanged += (_, __) => UpdateCount();
            body.Controls.Add(_text);
            body.Controls.Add(_count);

            body.Controls.Add(Caption(string.Format("Tags (comma separated; at most {0}, each at most {1} characters)",
                8, 40)));
            _tags.Text = tags;
            body.Controls.Add(_tags);

            body.Controls.Add(_error);

            var save = new ThemedButton { Kind = ButtonKind.Primary, Text = "Save", AutoSize = true };
            // Cancel closes through its DialogResult. Save has none, so it closes only when Apply
            // sets OK.
            var cancel = new ThemedButton { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
            save.Click += (_, __) => Apply();
            body.Controls.Add(ButtonRow(width, save, cancel));

            // No AcceptButton: Enter inside the two text boxes produces a new line.
            AcceptButton = null;
            CancelButton = cancel;

            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(body);

            UpdateCount();
        }

        private static Label Caption(string text)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                UseMnemonic = false,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, S(6), 0, S(2))
            };
        }

        private void UpdateCount()
        {
            var length = _text.Text.Length;
            _count.Text = string.Format("{0} / {1}", length, 600);
            // For example, 601 characters shows "601 / 600" in red; the counter warns but does not
            // stop Save.
            _count.ForeColor = length > 600 ? Color.FromArgb(207, 34, 46) : SystemColors.GrayText;
        }

        private void Apply()
        {
            string error;
            try
            {
                // The items were added as kind strings, so the selected item casts to string.
                error = _apply((string)_kind.SelectedItem, _text.Text, _tags.Text);
            }
            catch (Exception problem)
            {
                error = problem.Message;
            }
            if (error == null)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                // The dialog stays open with the message shown, and TryApply reads this label to
                // report the result.
                _error.Text = error;
            }
        }

        // Applies what is shown and reports the problem without closing: what a test drives.
        internal string TryApply()
        {
            Apply();
            return _error.Text.Length == 0 ? null : _error.Text;
        }

        internal TextBox TextBox { get { return _text; } }

        internal TextBox TagsBox { get { return _tags; } }
    }
}
