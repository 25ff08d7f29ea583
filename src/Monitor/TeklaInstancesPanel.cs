using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Services;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// A server binds to exactly one Tekla Structures instance, and the user can make the choice in two
    /// places: this tab, saying what runs and which instance each server is on, and the servers tab's
    /// "Bind to Tekla instance..." dialog. Everything the listing reports is read from Windows without
    /// connecting to a Tekla instance.
    /// </summary>
    internal sealed class TeklaInstancesPanel : UserControl
    {
        private static readonly Color GreyText = Color.FromArgb(120, 120, 120);

        private InstanceSnapshot? _snapshot;
        private bool _verifying;
        private readonly ToolStripButton _verify = new("Verify models");
        private readonly ToolStripButton _bind = new("Bind a server to the selected instance...");
        private readonly ToolStripLabel _count = new();
        private readonly ListView _list = new Buffered();
        private readonly Label _help = new();

        public event Action<TeklaInstance?>? BindRequested;
        public event Action? VerifyRequested;
        public event Action<string>? StatusMessage;

        public TeklaInstancesPanel()
        {
            Dock = DockStyle.Fill;

            BuildLayout();
        }

        internal ListView List => _list;
        internal ToolStripButton VerifyButton => _verify;

        /// <summary>The row selected in this list, when there is one.</summary>
        public TeklaInstance? SelectedInstance => _list.SelectedItems.Count > 0 ? _list.SelectedItems[0].Tag as TeklaInstance : null;

        private static int S(int pixels) => MonitorUi.S(pixels);

        private void BuildLayout()
        {
            ToolStrip strip = new()
            {
                GripStyle = ToolStripGripStyle.Hidden,
                Padding = new Padding(6, 2, 6, 2),
                RenderMode = ToolStripRenderMode.System
            };
            _verify.ToolTipText = "Ask each instance which model it has open: one short probe process per instance (up to 15 s). The model from the window title is a guess; this is the answer. Tekla is only read.";
            // The flag stops a second probe round while one runs, even if the button is still
            // enabled.
            _verify.Click += (_, _) =>
            {
                if (!_verifying)
                {
                    VerifyRequested?.Invoke();
                }
            };

            // A convenience only: the full per-server picker lives on the servers tab ("Bind to Tekla
            // instance..." on a server row's right-click menu).
            _bind.ToolTipText = "Bind the server selected in 'Running servers' above (or the only one) to the instance selected here; "
                                + "also on a server row's right-click menu. For a session that runs one server per model this makes that "
                                + "model's server the current one.";
            // The selected instance may be null; the handler decides what to do with no row
            // chosen.
            _bind.Click += (_, _) => BindRequested?.Invoke(SelectedInstance);
            _count.Alignment = ToolStripItemAlignment.Right;
            _count.ForeColor = GreyText;
            strip.Items.Add(_verify);
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(_bind);
            strip.Items.Add(_count);

            _list.View = View.Details;
            _list.FullRowSelect = true;
            _list.HideSelection = false;
            _list.MultiSelect = false;
            _list.Dock = DockStyle.Fill;
            _list.ShowItemToolTips = true;

            // Same dots as the server list: green bindable, amber live but not bindable, red gone, grey otherwise.
            _list.SmallImageList = MonitorTheme.StatusDots(
                Color.FromArgb(46, 160, 67),
                Color.FromArgb(219, 154, 4),
                Color.FromArgb(207, 34, 46),
                Color.FromArgb(140, 140, 140));

            // Widths are scaled with S so columns keep their size at higher display scaling.
            foreach ((string title, int width) in new[]
                     {
                         ("Process", 80), ("Started", 85), ("Version", 125), ("Session", 110), ("Model", 125),
                         ("Model folder", 150), ("State", 150), ("Verified model", 110), ("Servers", 300), ("Edition", 260)
                     })
            {
                // Only the pid column is right-aligned so the numbers line up.
                _list.Columns.Add(title, S(width), title == "Process" ? HorizontalAlignment.Right : HorizontalAlignment.Left);
            }

            // Double-clicking a row asks to bind a server to that instance, as the button does.
            _list.DoubleClick += (_, _) => BindRequested?.Invoke(SelectedInstance);

            _help.Dock = DockStyle.Bottom;
            _help.AutoSize = false;
            _help.Height = S(58);
            _help.Padding = new Padding(S(4), S(6), S(4), 0);
            _help.ForeColor = GreyText;
            // Mnemonics are off so an ampersand in the text shows as written.
            _help.UseMnemonic = false;
            _help.Text =
                "Every Tekla Structures running in this Windows session, read from Windows without connecting to it. A server binds to ONE instance when it starts (Settings > Tekla and logging: Tekla Structures instance; with several and none chosen it asks once). To switch a running server, right-click it above: Bind to Tekla instance. A session that runs one server per model (the hub) lists its model servers under its row, and the Servers column names them. The model comes from the window title; Verify models asks each instance.";

            Controls.Add(_list);
            Controls.Add(_help);
            Controls.Add(strip);
        }

        public void ShowSnapshot(InstanceSnapshot snapshot, IReadOnlyList<HubStatus>? hubs = null)
        {
            _snapshot = snapshot;
            hubs ??= [];
            // The selection is taken before the list is cleared, since clearing drops it.
            TeklaInstance? selected = SelectedInstance;

            _list.BeginUpdate();
            try
            {
                // Rows are rebuilt from scratch on every snapshot; BeginUpdate and EndUpdate keep
                // the refill to one repaint.
                _list.Items.Clear();

                foreach (TeklaInstance instance in snapshot.Instances)
                {
                    string columnValue = instance.Pid is { } pid ? pid.ToString(CultureInfo.InvariantCulture) : "?";

                    ListViewItem item = new(columnValue, InstanceText.Dot(instance)) { Tag = instance };
                    // Today's starts show the time only; older ones add month and day.
                    item.SubItems.Add(instance.ProcessStartUtc is { } start
                        ? start.ToLocalTime().ToString(start.ToLocalTime().Date == DateTime.Today ? "HH:mm:ss" : "MM-dd HH:mm", CultureInfo.InvariantCulture)
                        : string.Empty);
                    item.SubItems.Add(InstanceText.Version(instance));
                    item.SubItems.Add(InstanceText.Session(instance));
                    item.SubItems.Add(InstanceText.Model(instance));
                    item.SubItems.Add(instance.ModelPath
                        ?? (instance.Live ? "(no model in the title)" : string.Empty));
                    item.SubItems.Add(InstanceText.State(instance));
                    item.SubItems.Add(InstanceText.Verified(instance));

                    // Which of this session's relay groups serves it, every pid with its kind: the group's
                    // Tekla, the shared model hub, or a model server (a pid with 'session' on its row).
                    item.SubItems.Add(HubText.ServersFor(instance, hubs));

                    item.SubItems.Add(InstanceText.Edition(instance));

                    item.ToolTipText = instance.Describe()
                        + (HubText.ServersFor(instance, hubs) is { Length: > 0 } servers
                            ? "\nServers: " + servers + " (a pid with 'session' is a model server of that relay's hub)"
                            : string.Empty)
                        + (instance.Channel is { } channel ? "\nChannel: " + channel : string.Empty)
                        + InstanceText.HostLines(instance)
                        + (instance.ExePath is { } exe ? "\nProgram: " + exe : string.Empty)
                        + (instance.WindowTitle is { } window ? "\nWindow: " + window : string.Empty)
                        + (instance.Families is { Count: > 0 } families ? "\nChannel families: " + families.Count.ToString(CultureInfo.InvariantCulture) : string.Empty);

                    // Rows a server cannot use are greyed, matching the grey and red dots.
                    if (!instance.Live || !instance.Supported)
                    {
                        item.ForeColor = GreyText;
                    }

                    _list.Items.Add(item);

                    // Keep the selection on the instance the user had, rather than going back to the top.
                    if (selected is not null && selected.Pid == instance.Pid && InstanceSelector.SameStart(selected.ProcessStartUtc, instance.ProcessStartUtc))
                    {
                        item.Selected = true;
                    }
                }
            }
            finally
            {
                // EndUpdate runs in finally so the list is not left frozen if building a row
                // throws.
                _list.EndUpdate();
            }

            int live = snapshot.Instances.Count(i => i.Live);
            // A read error is put in front of the counts, so a partial list is not taken for
            // complete.
            _count.Text = (snapshot.Error is { } readError ? "Could not read every instance: " + readError + "   " : string.Empty)
                + string.Format("{0} running, {1} a server can bind to", live, snapshot.LiveSupportedCount)
                + (snapshot.FromTestHook ? " (test data)" : string.Empty)
                + string.Format("   read {0:HH:mm:ss}", snapshot.ReadUtc.ToLocalTime());

            // Binding to an instance that is gone is a silent failure in the relay, so the button is off when none can be bound.
            _bind.Enabled = snapshot.LiveSupportedCount > 0;
        }

        public void VerifyStarted()
        {
            // VerifyFinished must be called after every VerifyStarted, or the button stays off and
            // the flag stays set.
            _verifying = true;
            _verify.Enabled = false;
            _verify.Text = "Verifying...";
        }

        public void VerifyFinished(string message)
        {
            _verifying = false;
            _verify.Enabled = true;
            _verify.Text = "Verify models";
            StatusMessage?.Invoke(message);
        }

        /// <summary>A ListView that does not flicker while it is refilled every few seconds.</summary>
        private sealed class Buffered : ListView
        {
            public Buffered() => DoubleBuffered = true;
        }
    }
}
