using System;
using System.Linq;
using System.Windows.Forms;
using TeklaMcpServer.Monitor;
using TeklaMcpServer.Services;
using Xunit;

namespace TeklaMcpServer.Tests.Monitor
{
    /// <summary>The bind dialog the instances page opens, over a snapshot of three instances.</summary>
    public sealed class BindWindowTests
    {
        private static TeklaInstance Instance(int pid, string model, bool supported = true) => new TeklaInstance
        {
            Pid = pid, ModelName = model, Supported = supported, ChannelSession = "Console-" + pid, ChannelVersion = "2026.0.1234",
        };

        [Fact]
        public void TheBindDialogOffersOnlyAnotherBindableInstanceAndAModelSelectorOnlyWhenItIsUnique()
        {
            // Pid 101 is the one the server is bound to (BoundTeklaPid). 303 opens the same model
            // name as 101, and 404 is unsupported.
            TeklaInstance bound = Instance(101, "Depot"), other = Instance(202, "Stadium"), twin = Instance(303, "Depot"), old = Instance(404, "Shed", false);
            var snapshot = new InstanceSnapshot(new[] { bound, other, twin, old }, null, false, DateTime.UtcNow);
            var server = new InstanceView(new InstanceStatusDto { Pid = 9000, Client = "Claude Desktop", BoundTeklaPid = 101, RelayPid = 8000 }, true, false);

            // BindUnavailable gives null when the relay predicate says process 8000 listens.
            // Otherwise it gives a reason naming the relay's pid.
            Assert.Null(InstanceText.BindUnavailable(server, snapshot, relay => relay == 8000));
            Assert.StartsWith("Its relay (process 8000) does not listen", InstanceText.BindUnavailable(server, snapshot, _ => false));

            using (var dialog = new BindInstanceDialog(server, snapshot, bound))
            {
                dialog.Show();
                // Subitem 5 is the status column, one row per instance in snapshot order.
                Assert.Equal(new[] { "bound now", "", "", "cannot be chosen" }, dialog.List.Items.Cast<ListViewItem>().Select(r => r.SubItems[5].Text));
                Assert.Equal("The server is bound to this instance already.", dialog.NoteText);
                Assert.False(dialog.CanBind);
                // Depot is open twice, so following the model by name could land in either.
                Assert.False(dialog.ModelChoiceEnabled);

                dialog.List.SelectedItems.Clear();
                // Stadium is open only once, so choosing it enables both binding and following the
                // model by name.
                dialog.List.Items[1].Selected = true;
                Assert.True(dialog.CanBind);
                Assert.True(dialog.ModelChoiceEnabled);

                dialog.List.SelectedItems.Clear();
                // Row 3 is the unsupported instance; it can be selected but not bound.
                dialog.List.Items[3].Selected = true;
                Assert.False(dialog.CanBind);
                Assert.StartsWith("This instance cannot be chosen: not supported", dialog.NoteText);
            }
        }
        [Fact]
        public void TheHubDialogMakesAnotherModelCurrentAndSaysWhenItsServerMustStartFirst()
        {
            TeklaInstance depot = Instance(101, "Depot"), stadium = Instance(202, "Stadium"), shed = Instance(303, "Shed");
            var snapshot = new InstanceSnapshot(new[] { depot, stadium, shed }, null, false, DateTime.UtcNow);
            var hub = new HubStatus { RelayPid = 8000 };
            hub.Children.Add(new HubChild { ChildPid = 9001, TeklaPid = 101, Model = "Depot", Current = true });
            hub.Children.Add(new HubChild { ChildPid = 9002, TeklaPid = 202, Model = "Stadium" });

            // Depot has the current child server, Stadium has a child that is not current, and
            // Shed has none.
            using (var dialog = new HubServerDialog(true, hub, "Claude Desktop", snapshot, depot))
            {
                dialog.Show();
                Assert.Equal("This is the current server already.", dialog.NoteText);
                Assert.False(dialog.CanOk);

                dialog.List.SelectedItems.Clear();
                // Rows are picked by the TeklaInstance in their Tag rather than by position.
                dialog.List.Items.Cast<ListViewItem>().Single(r => ((TeklaInstance)r.Tag).Pid == 202).Selected = true;
                Assert.True(dialog.CanOk);
                Assert.StartsWith("Object ids and GUIDs read from the current model", dialog.NoteText);

                dialog.List.SelectedItems.Clear();
                dialog.List.Items.Cast<ListViewItem>().Single(r => ((TeklaInstance)r.Tag).Pid == 303).Selected = true;
                Assert.True(dialog.CanOk);
                // Shed has no child server, so choosing it is allowed but a server has to be
                // started first.
                Assert.StartsWith("No server works in this model yet: one is started", dialog.NoteText);
            }
        }
    }
}
