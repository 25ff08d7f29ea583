/*
 * Builds and runs a Windows Forms window that puts a licence in place on this computer, using
 * three tabs: activating an account key online, handling the account's seats, subscription and key
 * replacement, and installing a pasted or opened licence key or file. The constructor builds the
 * controls, wires their events, reads the licence state through ShowCurrent and checks both input
 * boxes before it picks the tab in front. Online requests go through RunOnline, which sets _busy,
 * runs the call off the UI thread unless Synchronous is set, shows the answer and then calls
 * ShowCurrent. UpdateOnlineState is the one place that works out which controls are enabled, from
 * _busy, the blocked reasons, the typed key, the code and the seat selection. The static entry
 * points open the window on its own thread, before the monitor window, or as a dialog of an owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TeklaMcpServer.Services.Licensing;

namespace TeklaMcpServer.Monitor
{
    /// <summary>The part of the licence window shown in front.</summary>
    public enum LicenceWindowPart
    {
        /// <summary>
        /// The numbers are not in declaration order. SelectPart and SelectedPart map values by
        /// name, and SelectPart sends any value other than AccountKey or Seats, LicenceKey
        /// included, to the file tab.
        /// </summary>
        LicenceKey = 2,
        AccountKey = 0,
        Seats = 1,
    }

    /// <summary>
    /// The window a customer uses to install a licence on this computer and to keep that computer's seat
    /// of an account licence: the account key, the seats, buying and the licence file.
    /// </summary>
    internal sealed class LicenceWindow : Form
    {
        /// <summary>
        /// Bold first line. ShowCurrent picks its text according to whether OnlineBlocked gives a
        /// reason.
        /// </summary>
        private readonly Label _intro;
        /// <summary>
        /// Several lines written by ShowCurrent: the validity with a summary or a reason, the file
        /// that was read, and where Install writes.
        /// </summary>
        private readonly Label _current;
        /// <summary>
        /// One-line verdict from Headline. It turns to the warning colour when a valid licence has
        /// three days or fewer left.
        /// </summary>
        private readonly Label _standing;

        // The window holds three parts, one tab each: the account key, the seats and the paid
        // subscription, and the licence key or file.
        private readonly TabControl _parts;
        /// <summary>
        /// The pages are kept as fields so that SelectPart, SelectedPart, the tab-change handler
        /// and the Shown handler can compare SelectedTab with them by reference.
        /// </summary>
        private readonly TabPage _accountPage;
        private readonly TabPage _seatsPage;
        private readonly TabPage _filePage;

        /// <summary>
        /// Holds licence text that was pasted, typed or read from a file. Each change restarts
        /// _checkTimer, and CheckNow inspects the whole text.
        /// </summary>
        private readonly TextBox _input;
        /// <summary>
        /// Verdict on _input, written by CheckNow, PasteFromClipboard and OpenFile, in the muted,
        /// error, warning or success colour.
        /// </summary>
        private readonly Label _check;
        /// <summary>
        /// Outcome of the last InstallNow, with the server note added on success.
        /// </summary>
        private readonly Label _result;
        /// <summary>
        /// CheckNow enables this button only while the latest inspection says the text is genuine.
        /// </summary>
        private readonly Button _install;

        // Why online features are refused on this computer, read once per ShowCurrent.
        private string _onlineBlocked;
        /// <summary>
        /// A null _onlineBlocked is a valid cached answer meaning online features work here, so
        /// this separate flag, not a null test, records whether the reason has been read.
        /// </summary>
        private bool _onlineBlockedKnown;

        /// <summary>
        /// Result of the latest CheckNow, or null when the box is blank. InstallClicked runs
        /// CheckNow again and reads this to decide on the warning and on closing.
        /// </summary>
        private LicenceInspection _inspection;

        /// <summary>
        /// Set when an activation or an install succeeds. InstallNow ORs the result in, so a later
        /// failed install leaves it true.
        /// </summary>
        public bool Installed { get; private set; }

        // The pasted text is checked once it has settled; the timer is stopped as soon as it fires and
        // disposed when the window closes.
        private readonly System.Windows.Forms.Timer _checkTimer = new System.Windows.Forms.Timer { Interval = 250 };

        /// <summary>
        /// Builds the control tree in layout order, then wires the events, then fills in the state.
        /// When SelectPart runs at the end while the form has no handle yet, the tab-change handler
        /// returns early, and the Shown handler loads the seats instead.
        /// </summary>
        public LicenceWindow()
        {
            Text = "MibeTia licence";
            Icon = MonitorForm.MakeIcon();
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = true;
            MinimizeBox = false;
            MaximizeBox = true;
            Font = new Font("Segoe UI", 9.5f);
            BackColor = SystemColors.Control;
            // Every pixel size passes through S, so the layout is written in design pixels and
            // converted in one place.
            ClientSize = new Size(S(780), S(700));
            MinimumSize = new Size(S(600), S(560));

            // textWidth limits labels in the root column. innerWidth is smaller for labels inside
            // the tab pages, and labels inside group boxes subtract a further S(30).
            int textWidth = S(740);
            int innerWidth = S(700);

            // RowCount starts at 0 because AddRow adds one row style per control and sets RowCount
            // from the number of styles.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, Padding = new Padding(S(14)) };

            _intro = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(textWidth, 0),
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, S(8)),
            };
            AddRow(root, _intro);

            // The group box grows and shrinks with its two labels, so the tab control below, the
            // only Percent row of root, takes the height that is left.
            var stateBox = new GroupBox { Text = "Licence in use", Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(S(8)) };
            var stateFlow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
            _standing = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(textWidth - S(24), 0),
                Font = new Font(Font, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, S(4)),
            };
            _current = new Label { AutoSize = true, MaximumSize = new Size(textWidth - S(24), 0) };
            stateFlow.Controls.Add(_standing);
            stateFlow.Controls.Add(_current);
            stateBox.Controls.Add(stateFlow);
            AddRow(root, stateBox);

            _parts = new TabControl
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0, S(8), 0, 0),
            };
            _accountPage = new TabPage("Account key") { UseVisualStyleBackColor = true };
            _seatsPage = new TabPage("Seats and subscription") { UseVisualStyleBackColor = true };
            _filePage = new TabPage("Licence key or file") { UseVisualStyleBackColor = true };
            _parts.TabPages.Add(_accountPage);
            _parts.TabPages.Add(_seatsPage);
            _parts.TabPages.Add(_filePage);
            // SizeType.Percent gives this row 100% of the height left after the auto-sized rows,
            // so the tabs stretch as the window is resized.
            AddRow(root, _parts, SizeType.Percent);

            // Column() with padding turns on AutoScroll, so a tab whose content is taller than the
            // window can still be scrolled into view.
            var accountPart = Column();

            // UpdateOnlineState sets this warning and makes it visible only when OnlineBlocked
            // returns a reason.
            _onlineNote = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), ForeColor = MonitorTheme.Warning, Margin = new Padding(0, 0, 0, S(8)) };
            AddRow(accountPart, _onlineNote);

            AddRow(accountPart, new Label
            {
                Text = "Enter the account key from the BelveVio email (OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX), then click Activate. "
                    + "It takes one seat of the account for this computer and this Windows user; colleagues enter the same key on their own computers.",
                AutoSize = true,
                MaximumSize = new Size(innerWidth, 0),
            });

            var accountKeyRow = Row();
            // The typed text is not used as it stands: CheckKeyNow normalises it, and only the
            // normalised form is sent on activation.
            _accountKey = new TextBox
            {
                Width = S(330),
                Font = new Font("Consolas", 10.5f),
                MaxLength = 4096,
                Margin = new Padding(0, S(6), S(6), 0),
            };
            _pasteKey = Btn("Paste");
            _activate = Btn("Activate");
            // Stays disabled until CheckKeyNow accepts the key. From then on UpdateOnlineState
            // enables it only while online and idle.
            _activate.Enabled = false;
            accountKeyRow.Controls.AddRange(new Control[] { _accountKey, _pasteKey, _activate });
            AddRow(accountPart, accountKeyRow);

            _keyCheck = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), ForeColor = MonitorTheme.Muted, Margin = new Padding(0, S(4), 0, 0) };
            AddRow(accountPart, _keyCheck);

            // Shared answer area for activation, Refresh now and the trial sign-up.
            // UpdateOnlineState clears it when online features become blocked while idle.
            _accountResult = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), Margin = new Padding(0, S(6), 0, 0) };
            AddRow(accountPart, _accountResult);

            var refreshBox = Group("This computer's online licence");
            var refreshColumn = Column(false);
            // ShowRefreshState writes this label from the refresh record when a secret exists, or
            // from the removal record otherwise.
            _refreshState = new Label { AutoSize = true, MaximumSize = new Size(innerWidth - S(30), 0) };
            AddRow(refreshColumn, _refreshState);
            var refreshRow = Row();
            _refreshNow = Btn("Refresh now");
            refreshRow.Controls.Add(_refreshNow);
            refreshRow.Controls.Add(new Label
            {
                Text = "MibeTia refreshes the licence once a day by itself; after paying or adding seats, Refresh now brings the new licence at once.",
                AutoSize = true,
                MaximumSize = new Size(innerWidth - S(160), 0),
                ForeColor = MonitorTheme.Muted,
                Margin = new Padding(S(4), S(8), 0, 0),
            });
            AddRow(refreshColumn, refreshRow);
            refreshBox.Controls.Add(refreshColumn);
            AddRow(accountPart, refreshBox);

            var trialBox = Group("No account key yet? Start a free trial");
            var trialColumn = Column(false);
            AddRow(trialColumn, new Label
            {
                Text = "A free trial is for one computer for 5 days. Sign up on the BelveVio website with your work email; the account key comes by email.",
                AutoSize = true,
                MaximumSize = new Size(innerWidth - S(30), 0),
            });
            var signUpRow = Row();
            // SignUpClicked opens the browser and writes its hint into _accountResult in place of
            // any earlier answer.
            _signUp = Btn("Start a free trial...");
            signUpRow.Controls.Add(_signUp);
            signUpRow.Controls.Add(new Label { Text = "Opens https://licensing.example/#trial in your browser.", AutoSize = true, ForeColor = MonitorTheme.Muted, Margin = new Padding(S(4), S(10), 0, 0) });
            AddRow(trialColumn, signUpRow);
            trialBox.Controls.Add(trialColumn);
            AddRow(accountPart, trialBox);

            _accountPage.Controls.Add(accountPart);

            var seatsPart = Column();

            // Shows the reason from SeatsBlocked. That reason comes either from OnlineBlocked or
            // from the missing installation secret.
            _seatsNote = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), ForeColor = MonitorTheme.Warning, Margin = new Padding(0, 0, 0, S(6)) };
            AddRow(seatsPart, _seatsNote);

            // Filled by ShowAccount with AccountSummary, with a prompt to refresh, or with
            // nothing. ReleaseNow empties it after this computer's own seat is released.
            _accountText = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), Margin = new Padding(0, 0, 0, S(6)) };
            AddRow(seatsPart, _accountText);

            // Each item's Tag holds its SeatInfo, which ReleaseClicked reads back. MultiSelect is
            // off, and Release also needs exactly one selected item.
            _seats = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                GridLines = true,
                Width = innerWidth,
                Height = S(150),
            };
            // The column order matches the sub-items that ShowSeats adds and the |-joined fields
            // that SeatRows returns.
            _seats.Columns.Add("Computer", S(150));
            _seats.Columns.Add("Windows user", S(170));
            _seats.Columns.Add("First seen", S(130));
            _seats.Columns.Add("Last seen", S(130));
            _seats.Columns.Add("This computer", S(100));
            AddRow(seatsPart, _seats);

            var seatsButtons = Row();
            _refreshSeats = Btn("Refresh list");
            _release = Btn("Release seat...");
            seatsButtons.Controls.AddRange(new Control[] { _refreshSeats, _release });
            AddRow(seatsPart, seatsButtons);

            var buyBox = Group("Subscription");
            var buyColumn = Column(false);
            var buyRow = Row();
            buyRow.Controls.Add(new Label { Text = "Pay:", AutoSize = true, Margin = new Padding(0, S(9), S(4), 0) });
            // Index 0 is monthly and index 1 is yearly. BuyClicked turns index 1 into "year" and
            // any other index into "month".
            _interval = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = S(110), Margin = new Padding(0, S(6), S(10), 0) };
            _interval.Items.AddRange(new object[] { "monthly", "yearly" });
            _interval.SelectedIndex = 0;
            buyRow.Controls.Add(_interval);
            buyRow.Controls.Add(new Label { Text = "Seats:", AutoSize = true, Margin = new Padding(0, S(9), S(4), 0) });
            // The range runs from 1 to 100. BuyClicked casts the value to int and sends it as the
            // number of seats.
            _seatCount = new NumericUpDown { Minimum = 1, Maximum = 100, Value = 1, Width = S(70), Margin = new Padding(0, S(6), S(10), 0) };
            buyRow.Controls.Add(_seatCount);
            _buy = Btn("Buy...");
            _portal = Btn("Manage subscription...");
            buyRow.Controls.AddRange(new Control[] { _buy, _portal });
            AddRow(buyColumn, buyRow);
            // Hidden at start. UpdateOnlineState shows it when the seats part is open but
            // BuyAllowed refuses the account's state.
            _buyNote = new Label
            {
                Text = BuyInPortalText,
                AutoSize = true,
                MaximumSize = new Size(innerWidth - S(30), 0),
                ForeColor = MonitorTheme.Warning,
                Margin = new Padding(0, S(4), 0, 0),
                Visible = false,
            };
            AddRow(buyColumn, _buyNote);
            AddRow(buyColumn, new Label
            {
                Text = "Buy opens the payment page in the browser. Manage subscription opens the subscription page: card, invoices, number of seats, monthly or yearly, cancel. "
                    + "After a change, click Refresh now on the Account key tab.",
                AutoSize = true,
                MaximumSize = new Size(innerWidth - S(30), 0),
                ForeColor = MonitorTheme.Muted,
                Margin = new Padding(0, S(4), 0, 0),
            });
            buyBox.Controls.Add(buyColumn);
            AddRow(seatsPart, buyBox);

            var keyBox = Group("Get a new account key");
            var keyColumn = Column(false);
            AddRow(keyColumn, new Label
            {
                Text = "When the account key reached someone it should not have: 1. Send code (it goes to the account's email address), "
                    + "2. enter the 6-digit code and Confirm. Seats in use keep working; the old key no longer activates new seats.",
                AutoSize = true,
                MaximumSize = new Size(innerWidth - S(30), 0),
            });
            var codeRow = Row();
            _sendCode = Btn("1. Send code");
            codeRow.Controls.Add(_sendCode);
            codeRow.Controls.Add(new Label { Text = "2. Code:", AutoSize = true, Margin = new Padding(S(10), S(9), S(4), 0) });
            // Enabled only after a code has been sent. Confirm needs exactly six digits here, and
            // the count ignores any other characters.
            _code = new TextBox { Width = S(90), MaxLength = 20, Font = new Font("Consolas", 10.5f), Margin = new Padding(0, S(6), S(6), 0) };
            _confirmCode = Btn("Confirm");
            codeRow.Controls.AddRange(new Control[] { _code, _confirmCode });
            AddRow(keyColumn, codeRow);
            var newKeyRow = Row();
            // Hidden until ConfirmCodeClicked receives a fresh key. It is read-only, so the key
            // can be selected and copied but not edited.
            _newKey = new TextBox { ReadOnly = true, Width = S(330), Font = new Font("Consolas", 10.5f), Visible = false, Margin = new Padding(0, S(6), S(6), 0) };
            _copyKey = Btn("Copy");
            _copyKey.Visible = false;
            newKeyRow.Controls.AddRange(new Control[] { _newKey, _copyKey });
            AddRow(keyColumn, newKeyRow);
            keyBox.Controls.Add(keyColumn);
            AddRow(seatsPart, keyBox);

            // Shared answer area for every seats-tab request. OpenBrowser adds its hint here after
            // a successful Buy or Manage subscription.
            _seatsResult = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(innerWidth, 0),
                Margin = new Padding(0, S(6), 0, 0),
            };
            AddRow(seatsPart, _seatsResult);

            _seatsPage.Controls.Add(seatsPart);

            var filePart = Column();

            AddRow(filePart, new Label
            {
                Text = "A licence key (it starts with obdedor1.) or a licence file (licence.json) from BelveVio LLC also works without an account key. " + "Paste the licence key from your email:",
                AutoSize = true,
                MaximumSize = new Size(innerWidth, 0),
                Margin = new Padding(0, 0, 0, S(4)),
            });

            // Allows up to 1048576 characters. OpenFile uses the same figure as its byte limit for
            // a file.
            _input = new TextBox
            {
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                WordWrap = true,
                AcceptsReturn = true,
                Dock = DockStyle.Fill,
                Font = new Font("Consolas", 9.5f),
                MaxLength = 1048576,
                MinimumSize = new Size(0, S(90)),
            };
            // This is the only Percent row of filePart, so the text box takes the height the
            // labels and buttons leave free.
            AddRow(filePart, _input, SizeType.Percent);

            var buttonRow = Row();
            var pasteButton = Btn("Paste from clipboard");
            var openButton = Btn("Open licence file...");
            var clearButton = Btn("Clear");
            buttonRow.Controls.AddRange(new Control[] { pasteButton, openButton, clearButton });
            AddRow(filePart, buttonRow);

            _check = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), Margin = new Padding(0, S(8), 0, 0), ForeColor = MonitorTheme.Muted };
            AddRow(filePart, _check);

            _result = new Label { AutoSize = true, MaximumSize = new Size(innerWidth, 0), Margin = new Padding(0, S(6), 0, 0) };
            AddRow(filePart, _result);

            // RightToLeft flow places Install at the right edge of the tab.
            var footer = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, S(6), 0, 0) };
            _install = Btn("Install");
            _install.Enabled = false;
            footer.Controls.Add(_install);
            AddRow(filePart, footer);

            _filePage.Controls.Add(filePart);

            var row = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true, Margin = new Padding(0, S(8), 0, 0) };
            // The Close button is also the CancelButton, so Esc closes the window. A ShowDialog
            // caller sees Cancel unless InstallClicked has set OK first.
            var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel, Padding = new Padding(S(8), S(2), S(8), S(2)) };
            row.Controls.Add(close);
            AddRow(root, row);

            Controls.Add(root);
            CancelButton = close;

            close.Click += (_, _) => Close();
            pasteButton.Click += (_, _) => PasteFromClipboard();
            openButton.Click += (_, _) => OpenFile();
            clearButton.Click += (_, _) =>
            {
                _input.Clear();
                _input.Focus();
            };
            // Each change restarts the timer, so CheckNow runs once, 250 ms after the last
            // keystroke or paste, and not once per character.
            _input.TextChanged += (_, _) =>
            {
                _checkTimer.Stop();
                _checkTimer.Start();
            };
            _checkTimer.Tick += (_, _) =>
            {
                _checkTimer.Stop();
                CheckNow();
            };
            _install.Click += (_, _) => InstallClicked();

            // The same debounce is used for the account key, with the 300 ms _keyTimer declared
            // further down, which ends in CheckKeyNow.
            _accountKey.TextChanged += (_, _) =>
            {
                _keyTimer.Stop();
                _keyTimer.Start();
            };
            _keyTimer.Tick += (_, _) =>
            {
                _keyTimer.Stop();
                CheckKeyNow();
            };
            _accountKey.KeyDown += (_, e) =>
            {
                // Enter acts only while Activate is enabled, so it does nothing while a request
                // runs or while the key is not valid. SuppressKeyPress stops the keystroke from
                // going on to the box.
                if (e.KeyCode == Keys.Return && _activate.Enabled)
                {
                    // Enter activates the account key.
                    e.SuppressKeyPress = true;
                    ActivateClicked();
                }
            };
            _pasteKey.Click += (_, _) => PasteAccountKey();
            _activate.Click += (_, _) => ActivateClicked();
            _refreshNow.Click += (_, _) => RefreshNowClicked();
            _signUp.Click += (_, _) => SignUpClicked();
            _refreshSeats.Click += (_, _) => RefreshSeatsClicked();
            _release.Click += (_, _) => ReleaseClicked();
            // A change of selection or of the typed code only affects which controls are enabled,
            // so these events go straight to UpdateOnlineState.
            _seats.SelectedIndexChanged += (_, _) => UpdateOnlineState();
            _buy.Click += (_, _) => BuyClicked();
            _portal.Click += (_, _) => PortalClicked();
            _sendCode.Click += (_, _) => SendCodeClicked();
            _confirmCode.Click += (_, _) => ConfirmCodeClicked();
            _code.TextChanged += (_, _) => UpdateOnlineState();
            _copyKey.Click += (_, _) => CopyNewKey();

            // The seats are loaded the first time the part is opened.
            _parts.SelectedIndexChanged += (_, _) =>
            {
                // With no handle, as when SelectPart runs in the constructor, no request is
                // started here; the Shown handler deals with that case.
                if (!IsHandleCreated)
                {
                    return;
                }

                // _seatsLoaded prevents a second load on later visits, because Refresh list
                // reloads on demand. SeatsBlocked keeps the tab from sending a request that
                // RefreshSeatsClicked would refuse anyway.
                if (ReferenceEquals(_parts.SelectedTab, _seatsPage) && !_seatsLoaded && SeatsBlocked() is null)
                {
                    RefreshSeatsClicked();
                }
            };

            FormClosed += (_, _) =>
            {
                // Both timers were created here and not added to a components container, so the
                // form disposes of them itself when it closes.
                _checkTimer.Dispose();
                _keyTimer.Dispose();
            };
            Shown += (_, _) =>
            {
                // This is Form.Activate, which brings this window to the front. It is not
                // ActivateClicked.
                Activate();

                // The chosen part is loaded now that the window is on screen, so the seats appear
                // without a further click.
                if (ReferenceEquals(_parts.SelectedTab, _seatsPage) && !_seatsLoaded && SeatsBlocked() is null)
                {
                    RefreshSeatsClicked();
                }

                // The part in front gets the focus.
                Control focus = ReferenceEquals(_parts.SelectedTab, _accountPage)
                    ? _accountKey
                    : ReferenceEquals(_parts.SelectedTab, _filePage) ? (Control)_input : _seats;
                focus.Focus();
            };

            // ShowCurrent runs first, so the UpdateOnlineState inside both checks sees the licence
            // and account it has just read. The two checks also fill the hint labels while the
            // boxes are still empty.
            ShowCurrent();
            CheckNow();
            CheckKeyNow();
            SelectPart(DefaultPart());
        }

        /// <summary>The pasted or dropped licence text (for tests and the window itself).</summary>
        internal string InputText
        {
            // The setter runs CheckNow at once instead of waiting for the timer, so a test gets
            // the verdict straight after assigning the text.
            get => _input.Text;
            set
            {
                _input.Text = value;
                CheckNow();
            }
        }

        /// <summary>What the window shows as the licence in use (for tests).</summary>
        internal string CurrentText => _current.Text;

        /// <summary>The one-line verdict above the licence in use (for tests).</summary>
        internal string StandingText => _standing.Text;

        /// <summary>What the window reads of the pasted text (for tests).</summary>
        internal string CheckText => _check.Text;

        /// <summary>The outcome of the last install (for tests).</summary>
        internal string ResultText => _result.Text;

        /// <summary>Whether Install is allowed (for tests).</summary>
        internal bool CanInstall => _install.Enabled;

        /// <summary>The account key box; setting it checks the key at once.</summary>
        internal string AccountKeyText
        {
            // PasteAccountKey goes through this setter, so a pasted key is checked and Activate is
            // updated at once.
            get => _accountKey.Text;
            set
            {
                _accountKey.Text = value;
                CheckKeyNow();
            }
        }

        // ---- Account key, renewal and seats

        private readonly Label _onlineNote;
        private readonly TextBox _accountKey;
        private readonly Button _pasteKey;
        private readonly Label _keyCheck;
        private readonly Button _activate;
        private readonly Label _accountResult;
        private readonly Label _refreshState;
        private readonly Button _refreshNow;
        private readonly Button _signUp;
        /// <summary>
        /// Canonical form of the typed key from AccountKey.Normalise, or null when the box is blank
        /// or the key is not valid. The Activate enable rule and ActivateClicked both test it.
        /// </summary>
        private string _normalisedKey;

        private readonly Label _seatsNote;
        private readonly Label _accountText;
        private readonly ListView _seats;
        private readonly Button _refreshSeats;
        private readonly Button _release;
        private readonly ComboBox _interval;
        private readonly NumericUpDown _seatCount;
        private readonly Button _buy;
        private readonly Button _portal;
        private readonly Label _buyNote;
        private readonly Button _sendCode;
        private readonly TextBox _code;
        private readonly Button _confirmCode;
        private readonly TextBox _newKey;
        private readonly Button _copyKey;
        private readonly Label _seatsResult;
        /// <summary>
        /// The last account read, taken from ShowCurrent's stored copy or from a server answer. Its
        /// State drives BuyAllowed, and null counts as an unknown state.
        /// </summary>
        private AccountInfo _account;
        /// <summary>
        /// Set when Send code succeeds and cleared after a confirmed replacement. It gates the code
        /// box and Confirm.
        /// </summary>
        private bool _codeSent;
        /// <summary>
        /// True once a seat list request has started. While it is true, ShowCurrent leaves _account
        /// alone, and the tab-change and Shown handlers do not load again.
        /// </summary>
        private bool _seatsLoaded;
        /// <summary>
        /// True while a RunOnline request is running. RunOnline drops any second request, and
        /// UpdateOnlineState disables every button that would start one.
        /// </summary>
        private bool _busy;

        /// <summary>What the window shows when Buy is not offered for the account's state.</summary>
        internal const string BuyInPortalText = "Change seats, monthly or yearly, or undo a cancel in Manage subscription.";

        // Draws the window at the screen's own pixels instead of letting Windows stretch it.
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        // Finds the licence window another process already shows.
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindow")]
        private static extern IntPtr FindWindow(string className, string windowName);

        // ShowWindow restores that window when it is minimised; SetForegroundWindow raises it.
        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        private static extern bool ShowWindow(IntPtr window, int command);

        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
        private static extern bool SetForegroundWindow(IntPtr window);

        /// <summary>When true, starting a request waits for it instead of running on a background thread
        /// (for the tests, which need the answer before they carry on).</summary>
        internal bool Synchronous { get; set; }

        // The account key is checked once the typing has settled.
        private readonly System.Windows.Forms.Timer _keyTimer = new System.Windows.Forms.Timer { Interval = 300 };

        /// <summary>The note on why online features are refused here (for tests).</summary>
        internal string OnlineNoteText => _onlineNote.Text;

        /// <summary>The newest outcome of an online request (for tests).</summary>
        internal string AccountResultText => _accountResult.Text;

        /// <summary>What the online licence part of the window reads (for tests).</summary>
        internal string RefreshStateText => _refreshState.Text;

        /// <summary>What the window reads of the typed account key (for tests).</summary>
        internal string KeyCheckText => _keyCheck.Text;

        /// <summary>Whether Activate is allowed (for tests).</summary>
        internal bool CanActivate => _activate.Enabled;

        /// <summary>Whether the account key box is open (for tests).</summary>
        internal bool AccountPartEnabled => _accountKey.Enabled;

        /// <summary>The note on why the seats part is closed (for tests).</summary>
        internal string SeatsNoteText => _seatsNote.Text;

        /// <summary>What the seats part reads of the account (for tests).</summary>
        internal string AccountText => _accountText.Text;

        /// <summary>The outcome of a request made from the seats part (for tests).</summary>
        internal string SeatsResultText => _seatsResult.Text;

        /// <summary>Whether the seats part is open (for tests).</summary>
        internal bool SeatsPartEnabled => _seats.Enabled;

        /// <summary>The new account key, shown once (for tests).</summary>
        internal string NewKeyText => _newKey.Text;

        /// <summary>The seats as the list shows them (for tests): one row per seat, fields joined with |.</summary>
        internal IReadOnlyList<string> SeatRows => _seats.Items.Cast<ListViewItem>().Select(i => string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();

        /// <summary>Which screen the window shows (for tests).</summary>
        internal LicenceWindowPart SelectedPart =>
            ReferenceEquals(_parts.SelectedTab, _accountPage) ? LicenceWindowPart.AccountKey
            : ReferenceEquals(_parts.SelectedTab, _seatsPage) ? LicenceWindowPart.Seats
            : LicenceWindowPart.LicenceKey;

        /// <summary>Whether a request is running (for tests).</summary>
        internal bool Busy => _busy;

        /// <summary>Brings the given part of the window to the front.</summary>
        internal void SelectPart(LicenceWindowPart part)
        {
            // Any value other than AccountKey or Seats falls through to the file tab, so a number
            // cast to the enum still selects a page.
            _parts.SelectedTab = part switch
            {
                LicenceWindowPart.AccountKey => _accountPage,
                LicenceWindowPart.Seats => _seatsPage,
                _ => _filePage,
            };
        }

        /// <summary>
        /// Which part the customer meets first: the account key when online licences are available and
        /// no hand-issued licence wins, the licence key or file otherwise.
        /// </summary>
        internal static LicenceWindowPart DefaultPart()
        {
            // A non-null text from HandIssuedWins means a hand-issued licence wins. Only when
            // there is none and online licences are available does the account tab come first.
            try
            {
                return LicenceService.Available && Licence.HandIssuedWins() is null
                    ? LicenceWindowPart.AccountKey
                    : LicenceWindowPart.LicenceKey;
            }
            catch (Exception)
            {
                // Reading the licence failed: the licence key part is the safe default.
                return LicenceWindowPart.LicenceKey;
            }
        }

        /// <summary>
        /// Reads the licence again and redraws every status label, the intro, the refresh state
        /// and, until seats are loaded, the account. RunOnline and InstallNow call it after each
        /// request or install.
        /// </summary>
        internal void ShowCurrent()
        {
            // Clearing the flag makes the next OnlineBlocked compute its reason again, because an
            // install or activation may have changed which licence wins.
            _onlineBlockedKnown = false;
            Licence.Refresh();
            LicenceStatus status = Licence.Current;

            var lines = new List<string>();
            // The payload summary is shown only for a valid licence that has a payload. In every
            // other case the status reason explains the verdict.
            lines.Add((status.Valid ? "Valid: " : "Not valid: ") + ((status.Payload is not null && status.Valid) ? LicenceInstall.Summary(status.Payload) : status.Reason));
            lines.Add("File: " + (status.Read?.File ?? "none"));
            var configured = Licence.ConfiguredFile;
            if (configured is not null)
            {
                lines.Add("OBDEDOR_LICENCE_FILE is set to " + configured + ": servers started with it use only that file; Install below writes " + Licence.UserLicenceFile + ", which they do not read.");
            }
            else
            {
                lines.Add("Install writes " + Licence.UserLicenceFile + " (for this Windows user; used first when it is valid).");
            }

            _current.Text = string.Join(Environment.NewLine, lines);
            _current.ForeColor = status.Valid ? MonitorTheme.Success : MonitorTheme.Error;

            var standing = LicenceStanding.Of(status, DateTime.UtcNow);
            _standing.Text = Headline(status, standing);
            // DaysLeft may be null. The pattern <= 3 is false for null, so a valid licence with no
            // known end keeps the success colour. A valid licence with 2 days left gets the
            // warning colour, and one with 10 days gets success.
            _standing.ForeColor = status.Valid
                ? (standing.DaysLeft is <= 3 ? MonitorTheme.Warning : MonitorTheme.Success)
                : MonitorTheme.Error;

            _intro.Text = OnlineBlocked() is null
                ? "MibeTia works with Tekla Structures under a licence from BelveVio LLC. Enter the account key from your email (tab Account key), or paste a licence key or open a licence file (tab Licence key or file)."
                : "MibeTia works with Tekla Structures under a licence from BelveVio LLC. Paste the licence key from your email, or open the licence file (licence.json), then click Install (tab Licence key or file).";

            ShowRefreshState(status);
            // The stored account is shown only before a seat list has been requested. After that,
            // the request callbacks set _account from the server's answers.
            if (!_seatsLoaded)
            {
                ShowAccount(OnlineLicence.ReadAccount());
            }

            UpdateOnlineState();
        }

        /// <summary>Who the licence is for and until when (for tests).</summary>
        internal static string Headline(LicenceStatus status, LicenceStanding standing)
        {
            // An invalid status, or one without a payload, gives the no-licence line. The standing
            // text is added unless it is empty or exactly "no licence".
            if (!status.Valid || status.Payload is not { } payload)
            {
                return "No valid licence" + (standing.Text.Length > 0 && standing.Text != "no licence" ? ": " + standing.Text : string.Empty);
            }

            // Makes the first letter of the kind upper case in an invariant way, and leaves an
            // empty kind empty. For example, kind "trial" and company "Example" give "Trial,
            // Example".
            string text = (payload.KindText.Length > 0 ? char.ToUpperInvariant(payload.KindText[0]) + payload.KindText.Substring(1) : payload.KindText) + ", " + payload.CompanyName;
            // The standing text is added unless it only repeats the kind, compared without regard
            // to case, so "Trial, Example: trial" is never built.
            if (standing.Text.Length > 0 && !string.Equals(standing.Text, payload.KindText, StringComparison.OrdinalIgnoreCase))
            {
                text += ": " + standing.Text;
            }

            // An online licence names the seat it is for.
            if (payload.IsOnline)
            {
                text += Environment.NewLine + "Online licence of account " + payload.Account + ", for this computer and Windows user (" + SeatIdentity.Current.PcName + ", " + SeatIdentity.Current.WindowsUser + ").";
            }

            return text;
        }

        /// <summary>
        /// With an installation secret it reports the refresh record. Without one it reports when
        /// and why the online licence was removed, or what is missing.
        /// </summary>
        private void ShowRefreshState(LicenceStatus status)
        {
            var lines = new List<string>();

            if (OnlineLicence.HasSecret)
            {
                RefreshState state = OnlineLicence.ReadRefreshState();
                lines.Add(state.LastSuccessUtc is { } success ? "Last refreshed: " + When(success) + "." : "Not refreshed yet.");
                // A problem line is added only when the last attempt differs from the last
                // success, so a failure followed by a successful refresh is not shown. When both
                // are null they compare equal and no line is added.
                if (!string.IsNullOrEmpty(state.LastProblem) && state.LastAttemptUtc != state.LastSuccessUtc)
                {
                    lines.Add("The last try (" + (state.LastAttemptUtc is { } attempt ? When(attempt) : "?") + ") failed: " + state.LastProblem);
                }
            }
            else
            {
                OnlineEnded ended = OnlineLicence.ReadEnded();
                if (ended is not null)
                {
                    lines.Add("The online licence was removed on " + When(ended.Utc) + ": " + ended.Message + " Enter the account key again to take a seat.");
                }
                else
                {
                    // Comparing with == true keeps a null payload on the "no online licence yet"
                    // branch.
                    lines.Add(status.Payload?.IsOnline == true
                        ? "Online licence without its installation secret: enter the account key again."
                        : "No online licence on this computer yet.");
                }
            }

            _refreshState.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>Why online features do not work on this computer, or null when they do.</summary>
        private string OnlineBlocked()
        {
            if (!_onlineBlockedKnown)
            {
                _onlineBlocked = OnlineBlockedNow();
                _onlineBlockedKnown = true;
            }

            return _onlineBlocked;
        }

        /// <summary>
        /// Checks the backend address first and then a winning hand-issued licence, and returns the
        /// first reason it finds, or null when neither applies.
        /// </summary>
        private static string OnlineBlockedNow()
        {
            // A null base means online licences cannot be reached. When detail is given, it
            // explains why and replaces the generic text.
            if (LicenceService.BackendBase(out string detail) is null)
            {
                return detail ?? "Online licences are not available in this build.";
            }

            // A hand-issued licence that wins leaves account, seat and refresh actions nothing to act on.
            string handIssued = Licence.HandIssuedWins();
            if (handIssued is not null)
            {
                return handIssued + " Account keys, seats and buying are for computers that use an online licence.";
            }

            return null;
        }

        /// <summary>Why the seat part cannot be used, or null when it can.</summary>
        private string SeatsBlocked()
        {
            string blocked = OnlineBlocked();
            if (blocked is not null)
            {
                return blocked;
            }

            if (!OnlineLicence.HasSecret)
            {
                return "Enter the account key first (tab Account key): the seats, buying and the account key belong to the account, which this computer reaches once it has activated.";
            }

            return null;
        }

        /// <summary>
        /// Sets every enabled and visible flag of the online parts from the current facts. Call it
        /// after any change to _busy, _normalisedKey, _codeSent, _account, the seat selection or
        /// the code text.
        /// </summary>
        private void UpdateOnlineState()
        {
            string blocked = OnlineBlocked();
            string seatsBlocked = SeatsBlocked();
            bool online = blocked is null;
            bool seatsOpen = seatsBlocked is null;
            // Input boxes follow only the blocked reasons, while buttons that start requests also
            // wait for idle, so typing can go on during a request.
            bool idle = !_busy;

            _onlineNote.Text = blocked ?? string.Empty;
            if (blocked is not null && idle)
            {
                // A result text left over from an earlier request must not stand next to a request that
                // can no longer be made.
                _accountResult.Text = string.Empty;
            }

            _onlineNote.Visible = blocked is not null;

            _accountKey.Enabled = online;
            _pasteKey.Enabled = online && idle;
            _activate.Enabled = online && idle && _normalisedKey is not null;
            _refreshNow.Enabled = online && idle && OnlineLicence.HasSecret;
            _signUp.Enabled = online;

            _seatsNote.Text = seatsBlocked ?? string.Empty;
            _seatsNote.Visible = seatsBlocked is not null;
            _seats.Enabled = seatsOpen;
            _refreshSeats.Enabled = seatsOpen && idle;
            _release.Enabled = seatsOpen && idle && _seats.SelectedItems.Count == 1;
            _interval.Enabled = seatsOpen;
            _seatCount.Enabled = seatsOpen;
            // A null account gives a null state, which BuyAllowed accepts, so Buy is offered until
            // an account state says otherwise.
            bool buyable = BuyAllowed(_account?.State);

            // Where buying is refused, the note points to Manage subscription instead.
            _buy.Enabled = seatsOpen && idle && buyable;
            _buyNote.Visible = seatsOpen && !buyable;
            _portal.Enabled = seatsOpen && idle;
            _sendCode.Enabled = seatsOpen && idle;
            _code.Enabled = seatsOpen && _codeSent;
            // For example, the code "123 456" counts six digits and enables Confirm, while "12345"
            // does not.
            _confirmCode.Enabled = seatsOpen && idle && _codeSent && _code.Text.Count(char.IsDigit) == 6;
        }

        /// <summary>Runs an online request on a background thread, so the window stays usable while the
        /// server thinks; the answer is shown where the request was started.</summary>
        private void RunOnline(string working, Label target, Func<LicenceCallResult> call, Action<LicenceCallResult> done)
        {
            // A request started while another is running is dropped without a message; the buttons
            // are already disabled by then.
            if (_busy)
            {
                return;
            }

            // _busy is set before UpdateOnlineState, so the request buttons go grey before the
            // call begins.
            _busy = true;
            Show(target, working, MonitorTheme.Muted);
            UpdateOnlineState();

            // Runs the same steps inline: the call through Safe, clearing _busy, the callback, and
            // then ShowCurrent even if the callback throws.
            if (Synchronous)
            {
                LicenceCallResult directResult = Safe(call);
                _busy = false;
                if (IsDisposed)
                {
                    return;
                }

                try
                {
                    done(directResult);
                }
                finally
                {
                    ShowCurrent();
                }

                return;
            }

            // The continuation runs on the thread pool through TaskScheduler.Default. Safe has
            // already turned exceptions from the call into a failed result, so t.Result carries an
            // answer.
            Task.Run(() => Safe(call)).ContinueWith(t =>
            {
                // Without a handle, BeginInvoke cannot reach the UI thread, so _busy is cleared
                // here, off that thread, and nothing is shown.
                if (IsDisposed || !IsHandleCreated)
                {
                    _busy = false;
                    return;
                }

                // BeginInvoke, not Invoke: the background thread does not wait for the window.
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        // _busy is cleared before done, so the callback and the UpdateOnlineState
                        // inside ShowCurrent see the window as idle again.
                        _busy = false;
                        if (IsDisposed)
                        {
                            return;
                        }

                        try
                        {
                            done(t.Result);
                        }
                        finally
                        {
                            ShowCurrent();
                        }
                    }));
                }
                catch (Exception)
                {
                    // The window was closed between the two checks: nothing to show any more.
                    _busy = false;
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// Turns any exception from a request into a failed LicenceCallResult with code "failed",
        /// the exception's type name and message, and 0 as its last value, so the callback has an
        /// answer to show.
        /// </summary>
        private static LicenceCallResult Safe(Func<LicenceCallResult> call)
        {
            try
            {
                return call();
            }
            catch (Exception error)
            {
                return new LicenceCallResult(false, "failed", "The request failed: " + error.GetType().Name + ": " + error.Message, 0);
            }
        }

        private static void Show(Label label, string text, Color color)
        {
            label.Text = text;
            label.ForeColor = color;
        }

        /// <summary>
        /// The server's message wins. Without one, success reads "Done." and failure names the
        /// code. Success uses the success colour, an unreachable server the warning colour, and any
        /// other failure the error colour.
        /// </summary>
        private static void ShowAnswer(Label label, LicenceCallResult result)
        {
            Show(
                label,
                result.Message.Length > 0 ? result.Message : (result.Ok ? "Done." : "The licence server answered " + result.Code + "."),
                result.Ok ? MonitorTheme.Success : result.Unreachable ? MonitorTheme.Warning : MonitorTheme.Error);
        }

        /// <summary>
        /// Sets _normalisedKey, the only value that Activate sends, and the hint below the box,
        /// then updates the enabled states.
        /// </summary>
        internal void CheckKeyNow()
        {
            string text = _accountKey.Text;
            if (text.Trim().Length == 0)
            {
                _normalisedKey = null;
                Show(_keyCheck, "An account key looks like OBDEDOR-XXXXX-XXXXX-XXXXX-XXXXX. Copy it from the BelveVio email; spaces and line breaks do not matter.", MonitorTheme.Muted);
            }
            else
            {
                string problem;
                // Normalise returns the canonical key, or null together with a problem text. A
                // null problem falls back to the generic message below.
                string normalised = AccountKey.Normalise(text, out problem);
                if (normalised is not null)
                {
                    _normalisedKey = normalised;
                    SeatIdentity who = SeatIdentity.Current;
                    Show(_keyCheck, "The key has the right form (" + normalised + "). Activate takes a seat for this computer and Windows user (" + who.PcName + ", " + who.WindowsUser + ").", MonitorTheme.Success);
                }
                else
                {
                    _normalisedKey = null;
                    Show(_keyCheck, problem ?? "This is not an account key.", MonitorTheme.Error);
                }
            }

            UpdateOnlineState();
        }

        /// <summary>
        /// Goes through AccountKeyText so the trimmed key is checked at once. Clipboard access can
        /// throw, for example when another program holds the clipboard, hence the catch.
        /// </summary>
        private void PasteAccountKey()
        {
            try
            {
                if (Clipboard.ContainsText())
                {
                    AccountKeyText = Clipboard.GetText().Trim();
                }
                else
                {
                    Show(_keyCheck, "The clipboard holds no text. Copy the account key from the email first.", MonitorTheme.Error);
                }
            }
            catch (Exception error)
            {
                Show(_keyCheck, "The clipboard could not be read: " + error.Message, MonitorTheme.Error);
            }
        }

        /// <summary>
        /// Checks the key again first, so Enter or a test acts on the current text and not on the
        /// value from before the key timer fired.
        /// </summary>
        internal void ActivateClicked()
        {
            CheckKeyNow();
            string key = _normalisedKey;
            if (key is null || OnlineBlocked() is not null)
            {
                return;
            }

            // key is a local copy taken before the call, so clearing the box on success does not
            // change what was sent.
            RunOnline("Activating the account key for this computer...", _accountResult, () => LicenceService.Activate(key), result =>
            {
                ShowAnswer(_accountResult, result);
                if (!result.Ok)
                {
                    return;
                }

                // On success the box is cleared and _seatsLoaded is reset, so the next visit to
                // the seats tab reads the list again with the new seat.
                Installed = true;
                _accountResult.Text += Environment.NewLine + "Running servers use it from their next tool call.";
                _accountKey.Clear();

                // The seats are read again for the new seat.
                _seatsLoaded = false;
                if (result.Account is { } account)
                {
                    ShowAccount(account);
                }
            });
        }

        /// <summary>
        /// A refresh that did not run returns a null Result. It becomes a failed "notRun" answer
        /// that carries outcome.Why, so the label says why nothing happened.
        /// </summary>
        internal void RefreshNowClicked()
        {
            if (OnlineBlocked() is not null)
            {
                return;
            }

            RunOnline("Refreshing the online licence...", _accountResult, () =>
            {
                RefreshOutcome outcome = LicenceRefresher.RunIfDue(true);
                return outcome.Result ?? new LicenceCallResult(false, "notRun", "Not refreshed: " + outcome.Why + ".", 0);
            }, result =>
            {
                ShowAnswer(_accountResult, result);
                if (result.Account is { } account)
                {
                    ShowAccount(account);
                }
            });
        }

        internal void SignUpClicked()
        {
            if (OnlineBlocked() is not null)
            {
                return;
            }

            // The sign-up itself happens in the browser.
            OpenBrowser(_accountResult, "https://licensing.example/#trial", "The trial sign-up is open in your browser. When the email with the account key arrives, paste the key above and click Activate.", false);
        }

        /// <summary>Whether the account key box takes the customer to the sign-up page (for tests).</summary>
        internal bool SignUpEnabled => _signUp.Enabled;

        /// <summary>
        /// Whether Buy may be used for an account of this state: not for an active, past-due or
        /// cancelling subscription, which is changed in Manage subscription instead.
        /// </summary>
        internal static bool BuyAllowed(string accountState)
        {
            // null and any other state, such as "trial" or "ended", allow Buy; only the three
            // named states send the customer to Manage subscription.
            return accountState is not ("active" or "pastDue" or "cancelling");
        }

        /// <summary>Whether Buy is allowed for the account's last known state (for tests).</summary>
        internal bool BuyEnabled => _buy.Enabled;

        /// <summary>Whether the window offers buying at all; when it does not, the customer is pointed
        /// at the portal (for tests).</summary>
        internal bool BuyNoteVisible => SeatsBlocked() is null && !BuyAllowed(_account?.State);

        /// <summary>
        /// _account is stored even when null, so BuyAllowed then treats the state as unknown. The
        /// prompt appears only when an installation secret exists.
        /// </summary>
        private void ShowAccount(AccountInfo account)
        {
            _account = account;
            if (account is null)
            {
                _accountText.Text = OnlineLicence.HasSecret
                    ? "Click Refresh list to read the account and its seats."
                    : string.Empty;
                return;
            }

            _accountText.Text = AccountSummary(account);
        }

        /// <summary>The account as the window shows it: what it is, what it costs, when it renews (for
        /// tests).</summary>
        internal static string AccountSummary(AccountInfo account)
        {
            // Known states get plain words, any other non-empty state is shown as it stands, and a
            // null or empty state reads "state not known".
            string state = account.State switch
            {
                "trial" => "trial",
                "trialEnded" => "trial ended",
                "active" => "subscription active",
                "pastDue" => "payment failed, being retried",
                "cancelling" => "subscription cancelled",
                "ended" => "ended",
                { Length: > 0 } other => other,
                _ => "state not known",
            };

            var parts = new List<string> { state };
            // Only "month" and "year" name the payment interval. Any other value is left out of
            // the summary.
            if (account.Interval is "month" or "year")
            {
                parts.Add(account.Interval == "month" ? "paid monthly" : "paid yearly");
            }

            // One seat in use of one reads "1 of 1 seat in use", and two of five reads "2 of 5
            // seats in use". The plural follows the total, not the number in use.
            parts.Add(account.SeatsInUse.ToString(CultureInfo.InvariantCulture) + " of " + account.SeatsTotal.ToString(CultureInfo.InvariantCulture) + (account.SeatsTotal == 1 ? " seat in use" : " seats in use"));

            // A trial shows its end date. Otherwise a paid-through date reads "ends" for a
            // cancelling subscription and "paid through" for any other state. A trial without
            // TrialEndsUtc falls through to the paid-through branch.
            if (account.State == "trial" && account.TrialEndsUtc is { } trialEnds)
            {
                parts.Add("trial ends " + LicenceStanding.DateText(trialEnds));
            }
            else if (account.PaidThroughUtc is { } paidThrough)
            {
                parts.Add((account.State == "cancelling" ? "ends " : "paid through ") + LicenceStanding.DateText(paidThrough));
            }

            // Shows the company name with the account id in brackets when a name exists, and the
            // id alone otherwise.
            return "Account: " + (account.CompanyName.Length > 0 ? account.CompanyName + " (" + account.AccountId + ")" : account.AccountId) + ": " + string.Join(", ", parts) + ".";
        }

        private void ShowSeats(IReadOnlyList<SeatInfo> seats)
        {
            // BeginUpdate and EndUpdate group the redraw. The finally block makes sure the list is
            // drawn again even if building an item throws.
            _seats.BeginUpdate();
            try
            {
                _seats.Items.Clear();
                // This computer's seat comes first, then the others by last seen, newest first. A
                // seat with no last-seen time sorts as MinValue and ends up last.
                foreach (SeatInfo seat in seats.OrderByDescending(s => s.ThisSeat).ThenByDescending(s => s.LastSeenUtc ?? DateTimeOffset.MinValue))
                {
                    // Tag carries the SeatInfo for ReleaseClicked. An empty computer name is shown
                    // as "?".
                    var item = new ListViewItem(seat.PcName.Length > 0 ? seat.PcName : "?") { Tag = seat };
                    item.SubItems.Add(seat.WindowsUser);
                    item.SubItems.Add(seat.FirstSeenUtc is { } first ? Short(first) : string.Empty);
                    item.SubItems.Add(seat.LastSeenUtc is { } last ? Short(last) : string.Empty);
                    item.SubItems.Add(seat.ThisSeat ? "this computer" : string.Empty);
                    if (seat.ThisSeat)
                    {
                        item.Font = new Font(_seats.Font, FontStyle.Bold);
                    }

                    _seats.Items.Add(item);
                }
            }
            finally
            {
                _seats.EndUpdate();
            }
        }

        internal void RefreshSeatsClicked()
        {
            if (SeatsBlocked() is not null)
            {
                return;
            }

            // Set before the request, so a read that fails still counts as loaded; after that the
            // list is read again only through Refresh list or after an activation.
            _seatsLoaded = true;
            RunOnline("Reading the seats of the account...", _seatsResult, LicenceService.Seats, result =>
            {
                ShowAnswer(_seatsResult, result);
                if (result.Ok)
                {
                    ShowSeats(result.Seats);
                    ShowAccount(result.Account);
                    // On success the answer text is replaced, since the list itself shows the
                    // result: it is left blank when seats exist, and a note is shown when the list
                    // is empty.
                    _seatsResult.Text = result.Seats.Count == 0 ? "The account has no seat in use." : string.Empty;
                }
            });
        }

        private void ReleaseClicked()
        {
            // The Tag pattern skips a selected item that has no SeatInfo. The question below
            // defaults to No (Button2), so pressing Enter does not release a seat.
            if (_seats.SelectedItems.Count != 1 || _seats.SelectedItems[0].Tag is not SeatInfo seat)
            {
                return;
            }

            string warning = seat.ThisSeat
                ? "Release this computer's own seat?\r\n\r\nIts online licence is removed at once, and MibeTia stops working with Tekla Structures here until the account key is entered again."
                : "Release the seat of " + seat.PcName + " (" + seat.WindowsUser + ")?\r\n\r\nOBDEDOR Detailer on that computer stops working at its next licence refresh (or when its licence runs out, at most 30 days), until the account key is entered there again. The seat is free for another computer at once.";
            DialogResult answer = MessageBox.Show(this, warning, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            ReleaseNow(seat);
        }

        /// <summary>
        /// Releases without asking, so tests can call it directly. The SeatsBlocked check is
        /// repeated because it does not depend on the button's state.
        /// </summary>
        internal void ReleaseNow(SeatInfo seat)
        {
            if (SeatsBlocked() is not null)
            {
                return;
            }

            // seat.ThisSeat goes with the seat id, so the service is told when the seat being
            // released is this computer's own.
            RunOnline("Releasing the seat...", _seatsResult, () => LicenceService.ReleaseSeat(seat.SeatId, seat.ThisSeat), result =>
            {
                ShowAnswer(_seatsResult, result);
                if (!result.Ok)
                {
                    return;
                }

                // A released own seat removed the online licence here: nothing is left to show.
                if (seat.ThisSeat)
                {
                    _seats.Items.Clear();
                    _accountText.Text = string.Empty;
                    // Resetting _seatsLoaded makes a later activation load the list afresh, and
                    // ShowCurrent may then show the stored account again.
                    _seatsLoaded = false;
                    return;
                }

                ShowSeats(result.Seats);
                ShowAccount(result.Account);
            });
        }

        private void BuyClicked()
        {
            // BuyAllowed is tested again against the current _account, the same rule that enables
            // the button.
            if (SeatsBlocked() is not null || !BuyAllowed(_account?.State))
            {
                return;
            }

            // "yearly" at index 1 sends "year" and "monthly" sends "month". The count is the
            // spinner value, from 1 to 100.
            string interval = _interval.SelectedIndex == 1 ? "year" : "month";
            int count = (int)_seatCount.Value;
            RunOnline("Opening the payment page...", _seatsResult, () => LicenceService.Checkout(interval, count), result =>
            {
                ShowAnswer(_seatsResult, result);
                // The browser opens only for a successful answer that carries an address, and
                // OpenBrowser adds its hint after the answer already shown.
                if (result.Ok && result.Url is not null)
                {
                    OpenBrowser(result.Url, "After paying, click Refresh now on the Account key tab to get the paid licence.");
                }
            });
        }

        private void PortalClicked()
        {
            if (SeatsBlocked() is not null)
            {
                return;
            }

            RunOnline("Opening the subscription page...", _seatsResult, LicenceService.Portal, result =>
            {
                ShowAnswer(_seatsResult, result);
                if (result.Ok && result.Url is not null)
                {
                    OpenBrowser(result.Url, "After a change, click Refresh now on the Account key tab.");
                }
            });
        }

        /// <summary>Opens the address in the browser; the seats part's answer area says what happened.</summary>
        private void OpenBrowser(string url, string after)
        {
            OpenBrowser(_seatsResult, url, after, true);
        }

        /// <summary>
        /// With append, the hint follows the existing text and keeps its colour. Otherwise it
        /// replaces the text in the success colour. When the browser cannot start, the address is
        /// shown so it can be opened by hand.
        /// </summary>
        private static void OpenBrowser(Label target, string url, string after, bool append = false)
        {
            try
            {
                OpenUrl(url);
                if (append)
                {
                    target.Text += " " + after;
                }
                else
                {
                    Show(target, after, MonitorTheme.Success);
                }
            }
            catch (Exception error)
            {
                Show(target, "The browser could not be opened (" + error.Message + "). Open this address yourself: " + url, MonitorTheme.Error);
            }
        }

        internal void SendCodeClicked()
        {
            if (SeatsBlocked() is not null)
            {
                return;
            }

            RunOnline("Asking for a code...", _seatsResult, LicenceService.ReplaceKeyStart, result =>
            {
                ShowAnswer(_seatsResult, result);
                if (result.Ok)
                {
                    // _codeSent opens the code box through UpdateOnlineState. Setting Enabled here
                    // as well lets Focus work at once, before ShowCurrent runs after the callback.
                    _codeSent = true;
                    _code.Clear();
                    _code.Enabled = true;
                    _code.Focus();
                }
            });
        }

        /// <summary>The confirmation code box (for tests).</summary>
        internal string CodeText
        {
            get => _code.Text;
            set => _code.Text = value;
        }

        internal void ConfirmCodeClicked()
        {
            if (SeatsBlocked() is not null || !_codeSent)
            {
                return;
            }

            // The code is copied before the request and sent as typed, spaces included; only the
            // enable rule counts the digits.
            string code = _code.Text;
            RunOnline("Confirming the code...", _seatsResult, () => LicenceService.ReplaceKeyConfirm(code), result =>
            {
                ShowAnswer(_seatsResult, result);
                if (result.Ok && result.AccountKey is { } fresh)
                {
                    _codeSent = false;
                    _code.Clear();

                    // Shown once: the customer stores it now.
                    string problem;
                    // A key that Normalise rejects is shown as it was received, so the customer
                    // still gets it.
                    _newKey.Text = AccountKey.Normalise(fresh, out problem) ?? fresh;
                    _newKey.Visible = true;
                    _copyKey.Visible = true;
                    _seatsResult.Text += Environment.NewLine + "Copy the new key now and keep it safe: it is shown here once (and sent by email).";
                }
            });
        }

        private void CopyNewKey()
        {
            try
            {
                // Clipboard.SetText can throw, for example when another program holds the
                // clipboard, or when the text is empty.
                Clipboard.SetText(_newKey.Text);
                Show(_seatsResult, "The new account key is on the clipboard.", MonitorTheme.Success);
            }
            catch (Exception error)
            {
                Show(_seatsResult, "The clipboard could not be written: " + error.Message, MonitorTheme.Error);
            }
        }

        /// <summary>Tells what the pasted or dropped text is and whether Install may be used.</summary>
        internal void CheckNow()
        {
            string text = _input.Text;
            // A blank box clears the inspection and disables Install, and shows a hint in the
            // muted colour instead of an error.
            if (text.Trim().Length == 0)
            {
                _inspection = null;
                _install.Enabled = false;
                _check.ForeColor = MonitorTheme.Muted;
                _check.Text = "A licence key starts with \"obdedor1.\". Line breaks the email put inside it do not matter; a whole pasted email works too.";
                return;
            }

            LicenceInspection inspection = LicenceInstall.Inspect(text);
            _inspection = inspection;
            // Install follows Genuine alone. A genuine licence that does not work here can still
            // be installed, after the warning in InstallClicked.
            _install.Enabled = inspection.Genuine;
            // Source "file" is called a licence file, and any other source a licence key.
            string form = inspection.Source == "file" ? "licence file" : "licence key";
            if (!inspection.Genuine)
            {
                _check.ForeColor = MonitorTheme.Error;
                _check.Text = inspection.Problem ?? "This is not a licence.";

                // An account key pasted here is pointed at the Account key tab.
                string key;
                // Only whether the text parses as an account key matters here; the normalised
                // value in key is not used.
                if (AccountKey.Normalise(text, out key) is not null)
                {
                    _check.Text += Environment.NewLine + "This looks like an account key: enter it on the Account key tab.";
                }
            }
            else if (inspection.ValidHere)
            {
                _check.ForeColor = MonitorTheme.Success;
                _check.Text = "Genuine " + form + ": " + LicenceInstall.Summary(inspection.Payload) + ". It works on this computer.";
            }
            else
            {
                _check.ForeColor = MonitorTheme.Warning;
                _check.Text = "Genuine " + form + ": " + LicenceInstall.Summary(inspection.Payload) + ". It does NOT work on this computer: " + LicenceInstall.PlainReason(inspection.Here);
            }

            // An override note is added after any of the three verdicts.
            if (inspection.Override is not null)
            {
                _check.Text += Environment.NewLine + inspection.Override;
            }
        }

        private void PasteFromClipboard()
        {
            try
            {
                // Unlike PasteAccountKey, the text is kept untrimmed. CheckNow runs at once, and
                // the TextChanged timer may run it again after 250 ms.
                if (Clipboard.ContainsText())
                {
                    _input.Text = Clipboard.GetText();
                    CheckNow();
                }
                else
                {
                    _check.ForeColor = MonitorTheme.Error;
                    _check.Text = "The clipboard holds no text. Copy the licence key from the email first.";
                }
            }
            catch (Exception error)
            {
                _check.ForeColor = MonitorTheme.Error;
                _check.Text = "The clipboard could not be read: " + error.Message;
            }
        }

        private void OpenFile()
        {
            using OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Open the licence file",
                Filter = "Licence file or key (*.json;*.txt)|*.json;*.txt|All files (*.*)|*.*",
            };

            // The dialog opens in Downloads when there is one.
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            dialog.InitialDirectory = !string.IsNullOrEmpty(profile) && Directory.Exists(Path.Combine(profile, "Downloads"))
                ? Path.Combine(profile, "Downloads")
                : string.Empty;

            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            try
            {
                FileInfo info = new FileInfo(dialog.FileName);
                // Files over 1048576 bytes are refused before reading, the same figure as _input's
                // character limit.
                if (info.Length > 1048576L)
                {
                    _check.ForeColor = MonitorTheme.Error;
                    _check.Text = dialog.FileName + " is too large to be a licence.";
                    return;
                }

                // File.ReadAllText detects a byte order mark and otherwise reads the file as
                // UTF-8.
                _input.Text = File.ReadAllText(dialog.FileName);
                CheckNow();
            }
            catch (Exception error)
            {
                _check.ForeColor = MonitorTheme.Error;
                _check.Text = dialog.FileName + " could not be read: " + error.Message;
            }
        }

        private void InstallClicked()
        {
            // CheckNow runs again so the decision uses the current text even when the debounce
            // timer has not fired yet.
            CheckNow();
            if (_inspection is not { Genuine: true })
            {
                return;
            }

            // Installing a licence that does not work here is allowed, with a warning first.
            if (!_inspection.ValidHere)
            {
                DialogResult answer = MessageBox.Show(
                    this,
                    "This licence is genuine, but it does not work on this computer: " + LicenceInstall.PlainReason(_inspection.Here) + "\r\n\r\n"
                        + "Install it anyway? MibeTia keeps refusing to work with Tekla until a licence that works here is installed.",
                    Text,
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (answer != DialogResult.Yes)
                {
                    return;
                }
            }

            // allowNotValidHere is true because the licence either works here or the warning was
            // answered Yes.
            LicenceInstallResult result = InstallNow(allowNotValidHere: true);

            // The window stays open after a failed install, or after installing a licence that
            // does not work here, and _result shows the answer.
            if (!ClosesAfterInstall(result, _inspection.ValidHere))
            {
                return;
            }

            MessageBox.Show(
                this,
                result.Message + Environment.NewLine + Environment.NewLine + "Running servers use it from their next tool call.",
                Text,
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);

            // DialogResult OK tells a ShowDialog caller that a licence was installed and the
            // window closed itself.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Whether a successful install should close the window. A licence that does not work here was
        /// put in against a warning, so the window stays open and its answer can be read.
        /// </summary>
        internal static bool ClosesAfterInstall(LicenceInstallResult result, bool validHere)
        {
            return result.Installed && validHere;
        }

        /// <summary>What Install does, without showing anything (for tests).</summary>
        internal LicenceInstallResult InstallNow(bool allowNotValidHere)
        {
            // Installs from the raw text, not from the stored inspection. _result and the status
            // labels are updated whether or not it succeeds.
            LicenceInstallResult result = LicenceInstall.Install(_input.Text, allowNotValidHere);
            Installed |= result.Installed;

            _result.ForeColor = result.Installed ? MonitorTheme.Success : MonitorTheme.Error;
            _result.Text = result.Message + (result.Installed ? Environment.NewLine + "Running servers use it from their next tool call." : string.Empty);

            ShowCurrent();
            return result;
        }

        /// <summary>
        /// Shows the window and returns 0 when a valid licence is in place afterwards, 2 otherwise.
        /// </summary>
        public static int RunProcess()
        {
            // One licence window at a time: a window already open is brought to the front instead.
            using var hold = LicenceWindowOpener.TryHoldWindow();
            // A null hold means another copy holds the window. That window is raised, and this
            // process exits with the licence state as it is now.
            if (hold is null)
            {
                IntPtr open = FindWindow(null, "MibeTia licence");
                if (open != IntPtr.Zero)
                {
                    // 'Restore' also brings a minimised window back up.
                    ShowWindow(open, 9);
                    SetForegroundWindow(open);
                }

                // Exit code 0 when the current licence is valid and 2 otherwise, the same rule
                // used after the window closes.
                return Licence.Current.Valid ? 0 : 2;
            }

            // Stays 2 when the window thread throws, so a crash counts as having no valid licence.
            int exitCode = 2;

            // The window runs on its own STA thread, which Windows Forms and the clipboard need.
            // exitCode is captured by the lambda and read after Join.
            Thread thread = new Thread(() =>
            {
                try
                {
                    // DPI awareness and the crash guard are set up before any window is created on
                    // this thread.
                    MonitorUi.WindowsOnly(SetProcessDPIAware);
                    UiCrashGuard.Install("MibeTia licence");

                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    // TopMost keeps the standalone window above other windows, because it has no
                    // owner.
                    using var window = new LicenceWindow { TopMost = true };
                    Application.Run(window);
                    exitCode = Licence.Current.Valid ? 0 : 2;
                }
                catch (Exception error)
                {
                    MessageBox.Show("The licence window stopped: " + error.Message, "MibeTia licence", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();

            // Kept until here, so another copy started meanwhile still sees this window as open.
            GC.KeepAlive(hold);

            return exitCode;
        }

        /// <summary>
        /// Opens the window before the monitor window appears. Does nothing when a valid licence is in
        /// place or a licence file is configured.
        /// </summary>
        public static void ShowBeforeMonitor()
        {
            try
            {
                // Returns at once when a valid licence is in place or a licence file is
                // configured; in the second case Install would write a file the servers do not
                // read.
                if (Licence.Current.Valid || Licence.ConfiguredFile is not null)
                {
                    return;
                }

                // When another copy holds the window, nothing is shown here and startup goes on.
                using var window = LicenceWindowOpener.TryHoldWindow();
                if (window is null)
                {
                    return;
                }

                using var dialog = new LicenceWindow { TopMost = true };
                dialog.ShowDialog();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>Shows the window as a dialog of the owner.</summary>
        public static void ShowFrom(IWin32Window owner)
        {
            ShowFrom(owner, null);
        }

        /// <summary>
        /// Shows the window as a dialog of the owner, with the given part in front.
        /// </summary>
        public static void ShowFrom(IWin32Window owner, LicenceWindowPart? part)
        {
            try
            {
                // The window is shown even when another copy already holds it.
                using var window = LicenceWindowOpener.TryHoldWindow();
                // Centred on the owner and kept off the taskbar, unlike the standalone window.
                using var dialog = new LicenceWindow { StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false };
                // SelectPart runs before ShowDialog, so the Shown handler sees the requested tab
                // and loads the seats when the seats tab is in front.
                if (part is { } requested)
                {
                    dialog.SelectPart(requested);
                }

                dialog.ShowDialog(owner);
            }
            catch (Exception error)
            {
                MessageBox.Show(owner, "The licence window could not be shown: " + error.Message, "MibeTia licence", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>Opens an address in the browser; tests replace it so no browser tab is left open.</summary>
        internal static Action<string> OpenUrl { get; set; } = url => { using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true })) { } };

        private static string When(DateTimeOffset instant)
        {
            // Invariant culture keeps English month names whatever the user's culture. The instant
            // is shown in local time, and Short below uses the abbreviated month.
            return instant.ToLocalTime().ToString("d MMMM yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        private static string Short(DateTimeOffset instant)
        {
            return instant.ToLocalTime().ToString("d MMM yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        private static TableLayoutPanel Column(bool padding = true)
        {
            // With padding, the column fills its parent and scrolls, as a tab page needs. Without
            // padding, it sizes to its content, for use inside a group box.
            return new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 0, AutoScroll = padding, AutoSize = !padding, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = padding ? new Padding(S(10)) : new Padding(0) };
        }

        private static FlowLayoutPanel Row()
        {
            // Rows wrap their controls, so a button row breaks onto a new line when the window is
            // narrow.
            return new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0, S(4), 0, 0) };
        }

        private static GroupBox Group(string title)
        {
            return new GroupBox { Text = title, Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(S(8)), Margin = new Padding(0, S(10), 0, 0) };
        }

        private static Button Btn(string text)
        {
            return new Button { Text = text, AutoSize = true, Padding = new Padding(S(6), S(1), S(6), S(1)), Margin = new Padding(0, S(4), S(6), 0) };
        }

        private static void AddRow(TableLayoutPanel panel, Control control, SizeType size = SizeType.AutoSize)
        {
            // Adds one row style and places the control in the new last row. A Percent row gets
            // 100%, so the single Percent row of a panel takes all the spare height.
            panel.RowStyles.Add(size == SizeType.Percent ? new RowStyle(SizeType.Percent, 100f) : new RowStyle(SizeType.AutoSize));
            panel.RowCount = panel.RowStyles.Count;
            panel.Controls.Add(control, 0, panel.RowCount - 1);
        }

        private static int S(int pixels)
        {
            return MonitorUi.S(pixels);
        }
    }
}
