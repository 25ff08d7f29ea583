/*
 * Shows a modal guide window with a list of page titles on the left and the chosen page's text on
 * the right. Topics holds every page as a fixed title/body pair. The constructor fills the list
 * from Topics in array order, so a row number in the list is also an index into Topics. Picking a
 * row calls ShowTopic, which rewrites the text box with the title in large bold and the body below
 * it. Show builds the form, chooses the first page by title, runs it modally and disposes it once
 * it closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TeklaMcpServer.Monitor
{
    /// <summary>
    /// The in-app guide: one place where the detailer can read how to start, what each part of the monitor
    /// shows and how the safety checks work, without opening the documentation files.
    /// </summary>
    internal sealed class HelpForm : Form
    {
        /// <summary>
        /// The guide's pages, in the order the list shows them. A row's index in the list is the
        /// same as its index here, and ShowTopic relies on that. Each title is also the key that
        /// Show matches against, case-insensitively. Renaming a title therefore stops any caller
        /// that passes the old title from landing on that page. Those callers then open the first
        /// page instead. Several bodies point readers to other pages by title in plain text, such
        /// as "see Troubleshooting" or "see Licence". Those mentions are not links, so they have to
        /// be kept in step with the titles by hand. The bodies are verbatim strings, so "" stands
        /// for one quote mark and their line breaks come from the source text.
        /// </summary>
        internal static readonly (string Title, string Body)[] Topics =
        {
            ("What this is",
@"The MibeTia MCP server lets an AI assistant (Claude, ChatGPT/Codex, or a local model) work in Tekla Structures for you: read the model, create and change parts, bolts, welds and connections, work on drawings, check the model and export.

You do not start the server yourself. Your AI client starts it when a chat begins and stops it afterwards. The server then talks to the Tekla Structures that is running on this computer, with the model you have open.

This window (the monitor) only reads the files the server writes. It shows whether a server is running and connected, what the assistant did, and lets you review saved tools, memory and projects and change the settings. It never changes your model."),

            ("Getting started",
@"1. Start Tekla Structures and open a model.
2. Install MibeTia with its setup, which also connects your AI assistants (or, for Claude, install the Claude Desktop extension or the Claude Code plugin instead).
3. Start a chat and ask something simple, such as ""what model is open?"".
4. This window opens by itself when a server starts (and from the ""MibeTia MCP Monitor"" shortcut on the desktop and in the Start menu): the server should show a green dot and the model's name.

No settings are needed: the server finds the Tekla installation by itself. If the dot stays amber or red, see Troubleshooting."),

            ("The monitor window",
@"Running servers: one row per server. Green = connected to Tekla, amber = not connected yet (it connects on the first tool call), red = Tekla is running but the connection failed, grey = stopped. [DEBUG] means debug mode is on.

Activity history: every tool call the assistant made, newest first, with its result. Use Show problems to see only refused and failed calls. Select a call to see its details.

Saved tools: scripts the assistant saved as reusable tools. They are approved automatically (Settings: approvals.autoApprove, on by default); with it off they only run after YOU approve them here. Revoke stops one.

Memory: the notes the assistant keeps between sessions, lessons it may learn from its mistakes, and learned design profiles.

Projects: everything the server keeps per model, with Delete (to the Recycle Bin).

Shared: with sharing on (Settings: Sharing), whether the shared folder can be reached, the people who share and what each one shares, and the connection plug-ins, saved tools and catalog entries other people wrote that wait for your approval (see Sharing over the office network).

Tekla instances: every Tekla Structures running on this computer, with its model and the servers bound to it. The Instance column of a server row names the Tekla it works in; right-click a row to bind it to another (see Several Tekla Structures). With several Tekla open, one session can run a server per model: they are listed under the session's row, and the Servers column of the Tekla instances tab names them.

Restart servers (top right): stops and starts the running servers again, for example after changing the settings. The AI client stays connected and gets the new tool list; a call running at that moment finishes first (up to a minute). Saving the settings offers the same restart.

File menu: open the log, export a support bundle or just the errors to send to someone. Settings > Licence...: install the licence key from your email (see Licence)."),

            ("Safety: how changes are made",
@"Changes to the model are careful by default:
- A dry run (dryRun) only checks and reports; nothing changes.
- Changes stay pending until a commit; you can still undo them in Tekla.
- Deleting, renumbering and large changes need an explicit confirmation, and the assistant is told to ask you first.
- Unknown or misspelt inputs are refused instead of guessed.
- Scripts and macros are off unless you turn them on (Settings: Scripts and macros).

Still: the assistant can be wrong. Review what it built, and keep backups of real projects."),

            ("Memory and learning",
@"Memory: the assistant keeps short notes between sessions: your preferences, the model's design decisions, a handoff of what was done and what is left, and lessons from earlier mistakes. Notes are only notes: they never switch off a safety check. They are kept in your own folder (~/.mibetia/memory), never inside a model, and you can read, edit or delete them on the Memory tab.

Lessons: when the same mistake appears in the history more than once (a refused call followed by one that worked), it is offered on the Memory tab. With approvals.autoApprove on (the default) it is kept automatically; you can still dismiss it.

Design learn mode: the server can scan a finished model (read-only) and learn how it was designed: profiles per member and span, connections per profile pair with their plates, stiffeners, welds and bolts (joint recipes), patterns from floor to floor, and what breaks the pattern. The assistant then uses it as precedent for new work. Start a scan from Memory > Learn a model's design. Memory > Learn a model's drawings reads the model's finished drawings the same way (sheets, scales, views, marks per drawing family, every GA sheet), so the assistant can suggest and check drawings; a long learn continues where it stopped. A very large model (a stadium) is learned in parts: one phase, a saved selection filter or a grid range at a time."),

            ("Saved tools and macros",
@"When a script the assistant wrote works and the job will come up again, it can save it as a named tool with inputs (for example a bolt resistance check or a cut list). A saved tool is approved automatically unless you turned approvals.autoApprove off; then it waits for your approval on the Saved tools tab: read the script and approve it, and only then can it run. If it changes later, it needs approval again.

An approved tool can also be exported as a Tekla macro, so it runs from Tekla's Applications & components panel without the assistant. A macro runs outside the server's checks, so only export tools you trust."),

            ("Where files are kept",
@"Everything the server writes for itself is in one folder: %USERPROFILE%\.mibetia (File > Open data folder):
- logs: the log, the errors-only log, debug files and the script audit
- activity: the history this window shows
- memory: notes, lessons and design profiles
- projects: per model, saved connections, project standards and saved tools
- config.json: your settings (unless a config.json sits next to the program)

Nothing here is part of your Tekla model, and updating or reinstalling the server does not delete it."),

            ("Settings: Tekla and logging",
@"Tekla Structures bin folder: leave empty; the server finds Tekla by itself. Fill it in only if it picks the wrong version.

Windows session name override: leave empty unless the troubleshooting guide tells you otherwise.

Tekla Structures instance: leave empty when you run one Tekla. With several, it names the one a server works in: model:<name> (follows that model), path:<model folder>, pid:<process id>, version:<a.b.c> or session:<channel session>. The line under the field says which running Tekla it names now.

Run one server per open Tekla model: on by default. With two or more Tekla open, the one entry in your AI client reaches each model through its own server (the assistant names the model with teklaModel), and calls to different models run at the same time. Stop a model's server after: minutes without a call before a model server ends (0 = never, at most 1440); the first and the current server never do. Most servers one session runs: a safety maximum from 1 to 32.

When several run and none is chosen: ask (default) asks you once in the chat; first takes the one started first and names it in every answer; refuseWrites takes the first but refuses changes until you choose.

Tool calls that arrive together: queue (default) runs one Tekla call at a time. reads lets the assistant's read-only questions about the model run alongside each other, which is about twice as fast when it asks several at once; changes to the model, drawing tools, the clash check, pictures and point picks still run one at a time. Running servers use it after a restart.

Write a log / Log level / Log file / Start a new log file at: the main log. The defaults are fine.

Errors-only log: a small separate log with only warnings, errors and failed calls, easy to send when something goes wrong. Keep it on.

Debug mode: records every call in full (all inputs and results) and how long Tekla took. Turn it on only while chasing a problem: the files grow quickly and name the parts of your model."),

            ("Settings: Memory and learning",
@"Memory: let the assistant keep notes between sessions. Off: it keeps and reads none.

Lessons from the activity history: report = offer them to you on the Memory tab (default); write = keep them straight away; off = do not look.

Briefing size: how much the assistant reads from memory at the start of a session. Smaller suits small local models.

Repeats before a mistake becomes a lesson: how often a mistake must appear first. Default 2.

Design learn mode: let the assistant scan a model and learn its design (read-only).

Largest model one scan reads: default 50,000 parts. A bigger scope is refused, so learn it in parts.

Time one scan may hold Tekla: default 120 seconds. Other assistant calls wait while a scan runs.

Joints read in full: how many joints of each kind are studied in detail for the connection recipes; the rest are counted."),

            ("Settings: Tools",
@"Dynamic mode: off (default) offers every tool group you tick from the start. On lets the assistant load groups as it needs them, which keeps the tool list short for local models with a small context.

Tool groups: which families of tools the server offers (drawings, connections, outputs, ...). None ticked = all of them, which is right for Claude.

Restore the loaded groups for: in dynamic mode, how long the groups loaded in one chat are kept for the next."),

            ("Settings: Scripts and macros",
@"Allow C# scripts: lets the assistant write and run small C# programs against Tekla, for questions no ready tool answers. Off by default. A script runs with your Windows rights, so turn it on only for sessions you watch.

Also allow scripts to change the model: off by default; even when on, each run still needs a confirmation.

Macros obdedor_run_macro may run: the Tekla macros the assistant may start, one per line (for example modeling/MyMacro.cs). Empty = none."),

            ("Settings: Output and projects",
@"Network shares the output tools may write to: exports (IFC, PDF, NC, reports) may only go to local folders unless a share is listed here. Allow ANY network path: not recommended.

Send pictures in tool results: tools that draw (sketches, connection previews) send the picture next to their answer. Turn it off when the AI client or model cannot read images; the answer then links each picture, and with a folder set below the pictures are also saved there as PNG files you can open.

Keep saved connections and project standards: server (default) keeps them in your data folder per model name; model keeps them inside the model folder, so they travel with the model.

Projects folder: where the per-model files go in server mode. Leave empty for the default."),

            ("Settings: Sharing",
@"Shared folder: the one folder on the office network that every PC points at; empty = sharing off. Browse picks it, Check looks whether this PC can reach it. It must be a full path (\\server\share\folder or a drive letter every PC has the same way).

Name others see: shown next to your entries. Your account (DOMAIN\user) decides ownership and trust, not this name.

Share each project's files: with sharing on, a project's connections, standards, saved tools and plug-ins live in the shared folder under the project's key.

Refresh the local copy every: this PC keeps a copy of the shared folder to read while it cannot be reached (10 to 3600 seconds, default 120).

Approve other people's connection plug-ins and saved tools automatically: off (default) means their code waits for you on the Shared tab. On approves it the moment it appears and it runs on this PC; turn it on only if you trust everyone who can write to the folder.

Trusted authors: accounts (DOMAIN\user, one per line) whose code is approved automatically when the author check on the share says verified. Running servers use these settings after they restart."),

            ("Settings: Joints at scale",
@"A model can hold thousands of joints. These are the caps on how many joints and members one assistant call works on, and how long it may read them. The defaults suit a few hundred joints; raise only the one a call actually hit (its answer names the setting).

Seconds one obdedor_apply_connection call works: default 45. There is no cap on how many joints an apply builds: it builds joints until its time is spent, says how many are left, and calling again with the same arguments continues (joints already built are skipped).

Members one joint search takes, joints one page lists, and the seconds allowed for measuring members, reading the connections already on them and looking for plate joints: a longer search holds Tekla longer, and every other tool waits meanwhile.

Members measured around one part: how many members arriving at one part obdedor_suggest_connection measures."),

            ("Settings: Views and history",
@"Grow the open views' work areas: Tekla draws nothing outside a view's work area, so after the server adds or moves parts it enlarges the open views to show them. Margin: the space added around the parts.

Keep the activity history / Keep history for: the list this window shows; older days are deleted automatically.

Open this window when a server starts: on by default; it never takes the focus from the AI client and does nothing when the window is already open.

Keep a desktop and Start menu shortcut: ""MibeTia MCP Monitor"", created on the first run and updated after an update. Delete it and it stays deleted.

The window and the shortcuts run a copy of the program kept in %USERPROFILE%\.mibetia\monitor, so an open window never stops the AI client from updating or removing the server. Started by double-clicking MibeTia.exe in its install folder, it locks that folder until you close it.

Let this window restart the servers: each server runs behind a small helper process, so Restart servers can restart it while the AI client stays connected. On by default; a change applies to servers started afterwards."),

            ("Several Tekla Structures",
@"You can run two or more Tekla Structures at once (for example two revisions of a model). Each server works in ONE of them, chosen when it starts: by the setting Tekla Structures instance, or, when nothing chose one, by asking you once.

The Tekla instances tab lists every Tekla Structures in this Windows session: its process number, version, the model its window title names, and the servers bound to it. Stale means its Tekla has closed; not supported means another release than 2026. The model comes from the window title; Verify models asks each Tekla which model is open (it takes a few seconds and changes nothing).

To move a server to another Tekla: right-click its row and choose Bind to Tekla instance..., pick the Tekla, choose whether the binding keeps that process or follows that model, and say Yes. The server restarts behind its relay into the chosen Tekla; the AI client stays connected. Tell the assistant which model it now works in: ids from the other model do not apply, and changes not committed there stay pending there.

The menu item is greyed out for a server started without the restart relay or by an older version; its tooltip says what to do. The assistant can also switch itself (obdedor_bind_instance); it asks you first.

One server per model (the default): when two or more Tekla are open, the session runs a server for each model behind the one entry in your AI client, and the assistant names the model with teklaModel (a model name or the Tekla process number). Calls that name no model go to the CURRENT server, the one whose role reads ""..., current"". The session's row lists its servers underneath: model, Tekla process, primary or model server, calls, the last call and the state. Right-click the session row: Make current... (the calls without a model now go to the model you pick; nothing restarts) and Start a server for model... (for an open Tekla that has none yet). Right-click a model server: Make current, Restart server (that one only, running calls finish first) and Stop server (never the first one; it starts again with the next call that names its model). A server whose model has no call for the idle time (Settings: Tekla and logging) is stopped by itself, and one whose Tekla closes ends with it. A request to the hub is answered in the status bar."),

            ("Sharing over the office network",
@"Detailers of one office can share what the assistant builds: connection plug-ins, office catalog entries (materials, shapes, profiles, bolt standards), office saved tools and connections, and per project its standards, connections, saved tools and plug-ins. Nothing is sent over the network by a server: every PC reads and writes files in ONE shared folder (for example \\server\TeklaFirm\BelveVio). Notes, lessons, remembered answers, history and logs are never shared.

To turn it on, set the Shared folder in Settings: Sharing (the same folder on every PC) and restart the servers. Who you are is your Windows login (DOMAIN\user); the name others see is the display name there.

Owners: every shared entry has an owner, the person who created it. Only the owner changes, renames or deletes it; anybody else gets a message naming the owner and can copy the entry (the copy remembers what it was made from). A name belongs to whoever created it first.

Trust: code that someone else wrote (a connection plug-in runs inside Tekla, a saved tool on this PC) waits for YOUR approval, even if it is shared. It appears on the Shared tab under ""Waiting for you"" with its author and the author check (verified = the file on the share is owned by the author's account). Approve it after reading it (Show in its tab), or choose ""Trust <name>"" to approve that person's code automatically from then on (Settings: Sharing, Trusted authors). Approve other people's code automatically turns the waiting off for everybody; use it only in an office you trust fully. Office catalog entries are data and follow Approve automatically in Settings: Scripts and macros.

Offline: when the shared folder cannot be reached, the tabs show this PC's copy of it (the Shared tab says when it was made) and writing to a shared place is refused with a message; nothing is queued. Sync now refreshes the copy. The copy is kept every few minutes while a server runs and is safe to delete.

Projects: with a project number set in Tekla's Project properties (or a TeklaMcpServer\project-id.json in the model folder with { ""key"": ""..."" }) the project's files live in projects/<key> of the shared folder, so everyone who opens that project, over Tekla multi-user or Model Sharing, sees the same standards and connections. The Projects tab marks such a project ""shared project <key>""."),

            ("Saved connections",
@"The Saved connections tab lists every connection saved on this PC, from every project and the office library, with its sketch and its numbers. Filter by project or kind, or find by name, profile or a saved number such as boltSize = 20.

Sketches are drawn while the assistant works in Tekla: when a connection is saved, and whenever one without a current sketch is dry-run or built on a joint. None yet means that has not happened since the feature came in; asking for a dry run of it on any joint of those profiles draws one. Out of date means the entry was changed after it was drawn. The tab itself never connects to Tekla.

To reuse a connection, select the members in Tekla, click Copy apply request and paste it to the assistant. To change one, click Copy modify request and finish the sentence: the change is saved under a new name and shown as a dry run before anything is built. Copy to... puts a copy in another project's library or the office library, with what it took from its own project's standards written into it. Delete... removes it from its library file. The model never changes from this tab.

Settings: Output and files, connections.repeatSave. When the same connection has been built more than twice in a model (same builder or component, profiles and numbers), ask (the default) asks once whether to save it, auto saves it under a name made from its kind and profiles and says so, off does neither. A no is remembered for that model (Memory, Remembered answers). Separate plates, bolts and welds built by hand are not counted: save such a joint with obdedor_save_connection fromJoint."),

            ("Licence",
@"MibeTia works with Tekla Structures only under a licence from BelveVio LLC. After you sign up, BelveVio emails you an account key (OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX). Some companies get a licence key instead (a long line that starts with obdedor1.) or a licence file (licence.json).

The account key: Settings > Licence..., tab Account key. Paste the key and click Activate: this computer and your Windows user take one seat of the account, and the licence is renewed once a day by itself (Refresh now does it at once, for example after paying). Colleagues enter the same key on their own computers until all seats are in use. The tab Seats and subscription lists the seats (Release frees one), Buy opens the payment page (monthly or yearly, the number of seats), Manage subscription opens the subscription page (card, invoices, seats, cancel) and Get a new key replaces the account key with a code sent to the account email. A computer with a licence installed by hand (a developer or company licence) keeps using it and needs no account key.

A licence key or file: tab Licence key or file.

To install it: Settings > Licence... (or Help > Install licence key...). Paste the key into the box (Paste from clipboard), or Open licence file... The window checks it as you paste: what licence it is, for which company, until when, for which Windows users, and whether it works on this computer. Line breaks the email put inside the key do not matter, and a whole pasted email works too. Then click Install. Running servers use the new licence from their next tool call; nothing needs a restart.

The licence is installed for your Windows user in the data folder (licence\licence.json); the one it replaces is kept beside it as licence.json.bak-<date and time> (the last five). A licence you install wins over one that came with a company build, as long as it is valid.

When the assistant is refused for having no licence, this window opens by itself. Help > About names the licence in use and its file.

IT and scripts: MibeTia.exe --activate <account key>, --install-licence <licence.json or key> and --licence-status."),

            ("Updates",
@"Help > Updates... shows the version you have, what the last update check found and its release notes. MibeTia looks for a new version once a week while the monitor is open (it looks when it opens and every 4 hours; choose once a day, once a month or never in the same window) and shows a bar at the top of the monitor when there is one. It never installs by itself: click Install when you are ready.

Install needs every AI assistant that uses MibeTia to be closed, because the program files are replaced. The window names the ones still running; quit them completely, and the install starts by itself while the window is open. Then start your assistant again.

An update is offered only when your licence covers it. A copy installed with a plugin package is updated by installing the new package.

IT and scripts: MibeTia.exe --check-updates, --install-update and --update-status (add --json)."),

            ("Get started",
@"Settings > Get started... leads you through the three things MibeTia needs before your AI assistant can work with Tekla Structures: accepting the terms of use, entering the account key from your email (or installing a licence) and connecting at least one AI assistant. Each row shows whether that step is done and has a button that opens the window for it; Next step opens the first one not done. It changes nothing by itself.

The setup opens it when it finishes. You can open it again at any time, or run MibeTia.exe --setup."),

            ("Connect assistants",
@"Settings > Connect assistants... lists the AI assistants MibeTia can work with: Claude Desktop, Claude Code, the ChatGPT desktop app and Codex, and LM Studio. Each row shows its state: Not found on this PC, Not connected, Connected, Needs repair (the entry is wrong, or you connected it before and the assistant lost it), or Could not be read (its settings file is damaged: nothing is changed until you fix it).

Select a row, then click Connect, Repair or Disconnect. Connecting adds ONE entry to that assistant's own settings and changes nothing else in them; Disconnect asks first and removes that entry again. Another assistant... shows the settings to copy into any other assistant that can use MCP servers (Cursor, VS Code and others). The details box under the list names the settings file and says what was found.

After a change, quit the assistant (Claude Desktop: from its tray icon) and start it again, then start a new chat. Connecting needs MibeTia installed with its setup; the buttons stay grey until then. Claude Desktop is not connected while its MibeTia extension is installed (remove it in Claude Desktop, Settings > Extensions, then connect again); a Claude Code or Codex plugin of MibeTia is removed when you connect, so the tools do not show twice.

A few seconds after the monitor opens it checks whether an assistant you connected has lost its entry and says so in the status line at the bottom.

IT and scripts: MibeTia.exe --list-clients, --register-clients and --unregister-clients (add --dry-run to see the steps; exit 0 ok, 1 a wrong option, 2 an assistant failed)."),

            ("Troubleshooting",
@"No server listed: the AI client has not started one; start a chat in it.

Amber dot: normal before the first tool call. Ask the assistant something about the model.

Red dot / ""not connected"": Tekla must run on THIS computer, as the same Windows user, with a model open. If Tekla runs as administrator, the AI client must too (or neither).

A tool keeps failing: File > Export errors only, and send the zip. For a hard problem, turn on Debug mode (Settings: Tekla and logging), repeat the step, then export a support bundle.

Settings changes apply when the server restarts: say Yes when Save asks, or click Restart servers. A server that cannot be restarted from here (an older version) restarts when the AI client restarts it (Claude: Settings > Extensions, off and on).

The assistant says it has no Tekla tools although a server is listed: start a new chat. A chat that was open while the extension was removed or reinstalled does not get the tools back."),
        };

        /// <summary>
        /// The page titles, one row per Topics entry in the same order. Its SelectedIndex drives
        /// which body _text shows.
        /// </summary>
        private readonly ListBox _list;
        /// <summary>
        /// The read-only view of the selected page. ShowTopic clears and refills it every time the
        /// selection changes.
        /// </summary>
        private readonly RichTextBox _text;

        /// <summary>
        /// Builds the whole window. The topic is the title of the page to open on; null or a title
        /// that matches no page opens the first page. The constructor is private, so the window is
        /// only created through Show.
        /// </summary>
        private HelpForm(string topic)
        {
            // The caption shown in the window's title bar.
            Text = "MibeTia MCP Monitor - guide";
            // When ShowDialog is given an owner, this centres the guide over that owner's window.
            StartPosition = FormStartPosition.CenterParent;
            // The form's Font is also the base that ShowTopic scales for the title and body sizes.
            Font = SystemFonts.MessageBoxFont;
            // Turning off automatic scaling leaves the sizes below exactly as given through
            // MonitorUi.S, with no further rescaling by the form.
            AutoScaleMode = AutoScaleMode.None;
            // The opening size of the client area, in pixels after MonitorUi.S.
            ClientSize = new Size(MonitorUi.S(940), MonitorUi.S(620));
            // The user can shrink the window this far and no further.
            MinimumSize = new Size(MonitorUi.S(600), MonitorUi.S(400));
            // The guide has no icon and cannot be minimised. It can still be resized and
            // maximised.
            ShowIcon = false;
            MinimizeBox = false;

            // The left panel keeps its width when the window is resized, so only the text side
            // grows or shrinks.
            var split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.Panel1,
                SplitterWidth = MonitorUi.S(5),
            };
            // With IntegralHeight off, the list fills its panel to the exact height instead of
            // snapping to a whole number of rows.
            _list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None };
            // Titles are added in array order, so list row i always names Topics[i].
            foreach (var (title, _) in Topics)
            {
                _list.Items.Add(title);
            }
            // The text box is read-only, so the guide cannot be edited. DetectUrls is off, so text
            // such as \\server\share is not turned into clickable links.
            _text = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = SystemColors.Window,
                DetectUrls = false,
                Padding = new Padding(MonitorUi.S(8)),
            };
            // Padding around the list inside the left panel.
            split.Panel1.Padding = new Padding(MonitorUi.S(6));
            // The text side gets a wider left margin so the text does not start right against the
            // splitter.
            split.Panel2.Padding = new Padding(MonitorUi.S(12), MonitorUi.S(8), MonitorUi.S(8), MonitorUi.S(8));
            // This matches the text box's own Window background, so the panel's padding and the
            // text area look like one surface.
            split.Panel2.BackColor = SystemColors.Window;
            // Each control docks to fill its own panel, inside that panel's padding.
            split.Panel1.Controls.Add(_list);
            split.Panel2.Controls.Add(_text);

            // The button row along the bottom. With RightToLeft flow, the first control added ends
            // up at the far right.
            var bottom = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                FlowDirection = FlowDirection.RightToLeft,
                AutoSize = true,
                Padding = new Padding(MonitorUi.S(6)),
            };
            // DialogResult.Cancel makes a click close the modal dialog without any handler of its
            // own.
            var close = new ThemedButton { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
            // A grey note placed to the left of Close. Its top margin lowers it within the row,
            // and its right margin keeps a gap before the button.
            var note = new Label
            {
                Text = "Full reference: docs/configuration.md and docs/tools.md in the server's documentation.",
                AutoSize = true,
                ForeColor = SystemColors.GrayText,
                Margin = new Padding(0, MonitorUi.S(8), MonitorUi.S(16), 0),
            };
            // Close is added first, so with right-to-left flow it sits at the right edge and the
            // note sits to its left.
            bottom.Controls.Add(close);
            bottom.Controls.Add(note);

            // Pressing Esc clicks Close, so the keyboard closes the guide too.
            CancelButton = close;
            // Docking is laid out from the last-added control back to the first. Adding split
            // before bottom means the bottom bar claims its strip first, and the Fill area ends
            // above it. In the other order, the split would reach under the button row.
            Controls.Add(split);
            Controls.Add(bottom);
            // This is set only after split has been docked into the form. At that point the
            // container has the form's width, so the distance falls inside the range
            // SplitContainer accepts.
            split.SplitterDistance = MonitorUi.S(250);
            MonitorTheme.Apply(this);

            // The handler is attached before SelectedIndex is set below. That way the first
            // selection already fills the text box and the window never opens with an empty page.
            _list.SelectedIndexChanged += (_, _) => ShowTopic(_list.SelectedIndex);
            // The starting page is found by title. For example, "troubleshooting" finds the last
            // page, because OrdinalIgnoreCase ignores case. A null topic skips the search and uses
            // 0. If two titles were equal, the first one in the array would win.
            int start = topic == null
                ? 0
                : Array.FindIndex(Topics, t => string.Equals(t.Title, topic, StringComparison.OrdinalIgnoreCase));
            // FindIndex returns -1 when no title matches, and that falls back to the first page.
            // Setting the index here raises SelectedIndexChanged, which calls ShowTopic.
            _list.SelectedIndex = start < 0 ? 0 : start;
        }

        /// <summary>
        /// Replaces the text box's contents with one page: the title in bold at 1.35 times the
        /// form's font size, then a blank line, then the body at 1.1 times. For a 9 pt font, that
        /// gives about 12.2 pt for the title and 9.9 pt for the body.
        /// </summary>
        private void ShowTopic(int index)
        {
            // A ListBox reports -1 when nothing is selected, so the guard also covers a cleared
            // selection. In that case the text box keeps the previous page instead of being
            // emptied.
            if (index < 0 || index >= Topics.Length)
            {
                return;
            }
            // The title and body are read from Topics at the same index as the list row.
            var (title, body) = Topics[index];
            // Clearing leaves the caret at the start of an empty box. That lets the fonts set next
            // apply to the text appended after them.
            _text.Clear();
            // The selection font is set before each AppendText, so that text is written in this
            // font. Later appends do not change earlier text.
            _text.SelectionFont = new Font(Font.FontFamily, Font.Size * 1.35f, FontStyle.Bold);
            // The two line breaks end the title and leave one empty line before the body.
            _text.AppendText(title + "\n\n");
            // The body's font is switched in before the body is appended, so the title keeps its
            // bold size.
            _text.SelectionFont = new Font(Font.FontFamily, Font.Size * 1.1f, FontStyle.Regular);
            // Each "\n" in the body becomes Environment.NewLine before it goes into the box. On
            // Windows that turns "a\nb" into "a\r\nb".
            _text.AppendText(body.Replace("\n", Environment.NewLine));
            // Appending leaves the caret at the end. Moving it to 0 and scrolling brings the view
            // back to the title, so every page opens at its top.
            _text.SelectionStart = 0;
            _text.ScrollToCaret();
        }

        /// <summary>
        /// Shows the guide as a modal window. A non-null <paramref name="topic"/> opens that page
        /// (matching a page title, case-insensitively).
        /// </summary>
        public static void Show(IWin32Window owner, string topic = null)
        {
            // ShowDialog does not dispose the form when it closes, so the using declaration frees
            // the form and its controls once this method returns.
            using var form = new HelpForm(topic);
            // This blocks until the user closes the guide, either with Close, Esc or the title
            // bar. The owner stays disabled until then.
            form.ShowDialog(owner);
        }
    }
}
