/*
 * Joins a telnet connection to the screen and to speech. Text from the server reaches the UI
 * thread through TelnetConnection's events. It is written raw to the log, passed through the
 * AnsiStripper, added to the history box and spoken, with divider lines left out of speech when
 * that setting is on. Keys in the command box go through Typed, which sends a whole line on Enter
 * or each key at once, as the connection's KeyMode decides. Start options can connect at once,
 * send queued test commands one per second, and close the window after a set time without asking.
 */
namespace AccessibleTelnet;

/// <summary>
/// The main window: the output history, the command box, and the connection that joins them
/// to the speaker.
/// </summary>
public sealed class MainForm : Form
{
    private readonly AppSettings settings;
    private readonly Speaker speaker;
    private readonly TextWriter? rawLog;
    private readonly TextBox history = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill,
        AccessibleName = "Output history", TabIndex = 1,
    };
    private readonly TextBox command = new() { Dock = DockStyle.Bottom, AccessibleName = "Command", TabIndex = 0 };
    /// <summary>
    /// Filled once from the start options; the test timer takes one entry per tick, and only the
    /// Connected handler starts that timer.
    /// </summary>
    private readonly Queue<string> testCommands;
    private readonly System.Windows.Forms.Timer testTimer = new() { Interval = 1000 };
    private TelnetConnection? connection;
    /// <summary>
    /// Replaced on every Connect so that a half-read escape sequence from an earlier connection is
    /// not carried into the next one.
    /// </summary>
    private AnsiStripper stripper = new();
    /// <summary>
    /// Set only by the exit timer, so that closing after ExitAfterSeconds skips the question in
    /// FormClosing.
    /// </summary>
    private bool closingByItself;

    public MainForm(AppSettings settings, StartOptions options)
    {
        this.settings = settings;
        Text = "AccessibleTelnet";
        Width = 900;
        Height = 600;
        speaker = new Speaker(settings, this) { Silent = options.Silent };
        if (options.SpeechLog != null) speaker.Log = new StreamWriter(options.SpeechLog);
        if (options.RawLog != null) rawLog = new StreamWriter(options.RawLog) { AutoFlush = true };
        testCommands = new Queue<string>(options.TestCommands);

        var menu = new ToolStripMenuItem("&Menu");
        menu.DropDownItems.Add("&Connect…", null, (_, _) => ShowConnect());
        menu.DropDownItems.Add("&Settings…", null, (_, _) => ShowSettings());
        menu.DropDownItems.Add("E&xit", null, (_, _) => Close());
        MainMenuStrip = new MenuStrip();
        MainMenuStrip.Items.Add(menu);
        Controls.Add(history);
        Controls.Add(command);
        Controls.Add(MainMenuStrip);
        ActiveControl = command;

        // Handled is true only when Typed sent the key itself, so the box does not also insert the
        // character.
        command.KeyPress += (_, e) => e.Handled = Typed(e.KeyChar);
        // Lines are never removed while the history is being read; leaving it catches up. Not
        // Leave: when Tab moves on, that comes while the history still has the focus.
        history.LostFocus += (_, _) => Trim();
        // Each tick types one command and then '\r' through Typed. In line mode, Typed refuses
        // ordinary characters, so they are appended to the box and the final '\r' sends the box.
        // In key mode, each character goes out at once. For example, "look" becomes "look\r\n" on
        // the wire.
        testTimer.Tick += (_, _) =>
        {
            if (testCommands.Count == 0 || connection == null) { testTimer.Stop(); return; }
            foreach (var c in testCommands.Dequeue() + "\r")
                if (!Typed(c)) command.AppendText(c.ToString());
        };
        Shown += (_, _) =>
        {
            if (options.Host != null) Connect(options.Host, options.Port);
            if (options.ExitAfterSeconds <= 0) return;
            // The option is in seconds and the timer interval is in milliseconds, so 2 becomes
            // 2000.
            var exitTimer = new System.Windows.Forms.Timer { Interval = options.ExitAfterSeconds * 1000 };
            exitTimer.Tick += (_, _) => { exitTimer.Stop(); closingByItself = true; Close(); };
            exitTimer.Start();
        };
        // The question appears only when the window did not close itself, a connection is open and
        // ConfirmClose is on; answering No cancels the close.
        FormClosing += (_, e) => e.Cancel = !closingByItself && connection != null && settings.ConfirmClose
            && MessageBox.Show(this, "You are connected. Close anyway?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No;
        FormClosed += (_, _) =>
        {
            testTimer.Stop();
            // Disposing sets the connection's disposed flag, so reads already posted to the UI
            // thread do nothing after the window is gone.
            connection?.Dispose();
            speaker.Dispose();
            rawLog?.Dispose();
        };
    }

    /// <summary>What a key typed into the command box does; false leaves the character to the box.</summary>
    private bool Typed(char c)
    {
        // In key mode, the typed characters have already gone out, so Enter sends only CRLF; in
        // line mode, it sends the box's text followed by CRLF. The box is cleared in both modes,
        // and also when there is no connection.
        if (c == '\r')
        {
            if (settings.StopSpeechOnSend) speaker.Stop();
            connection?.Send(connection.KeyMode ? "\r\n" : command.Text + "\r\n");
            command.Clear();
            return true;
        }
        // Comparing with true also covers a null connection, so without a connection every key
        // except Enter stays in the box.
        if (connection?.KeyMode != true) return false;
        connection.Send(c.ToString());
        return true;
    }

    private void Connect(string host, int port)
    {
        connection?.Dispose();
        settings.LastHost = host;
        settings.LastPort = port;
        settings.Save();
        stripper = new AnsiStripper();
        // The handlers capture this connection in opened, not the field. A late Failed or Closed
        // from an old connection then disposes only that connection, and Drop leaves a newer one
        // in place.
        var opened = connection = new TelnetConnection(settings, this);
        opened.Connected += () =>
        {
            Report($"Connected to {host} port {port}.");
            if (testCommands.Count > 0) testTimer.Start();
        };
        opened.Received += Received;
        opened.Failed += reason => { Drop(opened); Report($"Could not connect to {host} port {port}: {reason}"); };
        opened.Closed += () => { Drop(opened); Report("Connection closed."); };
        opened.Open(host, port);
    }

    private void Drop(TelnetConnection closed)
    {
        closed.Dispose();
        // A replaced connection has already been disposed by Connect, so clearing the field here
        // would drop the current one.
        if (connection == closed) connection = null;
    }

    private void Received(string text)
    {
        // The raw log gets the decoded text before stripping, escape sequences included.
        rawLog?.Write(text);
        var clean = stripper.Process(text);
        AddToHistory(clean);
        var lines = clean.Split('\n');
        // The history keeps every line; only speech leaves dividers out. For example,
        // "Hello\n-----\n> " is spoken as "Hello\n> ".
        if (settings.SkipLinesWithoutWords) lines = lines.Where(line => !IsDivider(line)).ToArray();
        speaker.Say(string.Join("\n", lines), settings.InterruptOnNewText);
    }

    /// <summary>A line of 4 or more symbols with no letter or digit, such as a row of dashes.</summary>
    private static bool IsDivider(string line)
    {
        var symbols = line.Trim();
        // For example, "====" is a divider, "***" is too short to count, and "-- a --" is kept
        // because it has a letter.
        return symbols.Length >= 4 && !symbols.Any(char.IsLetterOrDigit);
    }

    /// <summary>Puts a message of the program's own on a line of its own, and speaks it.</summary>
    private void Report(string message)
    {
        var text = history.Text;
        // A newline is added first when the history does not end with one, for example after a ">
        // " prompt, so the message starts a new line.
        AddToHistory((text.Length == 0 || text.EndsWith("\n") ? "" : "\n") + message + "\n");
        speaker.Say(message, settings.InterruptOnNewText);
    }

    private void AddToHistory(string text)
    {
        // The stripper's output uses "\n", but the TextBox needs "\r\n" to break lines.
        history.AppendText(text.Replace("\n", "\r\n"));
        Trim();
    }

    /// <summary>Removes the oldest lines beyond HistoryLines, unless the history is being read.</summary>
    private void Trim()
    {
        if (history.Focused) return;
        var text = history.Text;
        // A line break at the very end starts no line of its own.
        var cut = text.Length - 1;
        // Each step moves cut to the previous '\n'. With HistoryLines 3 and
        // "one\r\ntwo\r\nthree\r\nfour\r\n", cut goes 22, 16, 9, 4, so everything after index 4 is
        // kept: "two\r\nthree\r\nfour\r\n". With fewer lines than that, LastIndexOf returns -1 and
        // nothing is cut.
        for (var kept = 0; kept < settings.HistoryLines && cut > 0; kept++) cut = text.LastIndexOf('\n', cut - 1);
        if (cut <= 0) return;
        history.Text = text.Substring(cut + 1);
        // Setting Text moves the view to the top, so the caret is put at the end and scrolled into
        // view to show the newest line.
        history.Select(history.TextLength, 0);
        history.ScrollToCaret();
    }

    private void ShowSettings()
    {
        // The callback runs on Apply: it updates the speaker, saves the settings and trims to a
        // changed HistoryLines.
        using var dialog = new SettingsForm(settings, () =>
        {
            speaker.SettingsChanged();
            settings.Save();
            Trim();
        }, speaker);
        dialog.ShowDialog(this);
    }

    private void ShowConnect()
    {
        using var dialog = new Form
        {
            Text = "Connect", Width = 360, Height = 210, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
        };
        var host = new TextBox { Text = settings.LastHost, AccessibleName = "Host", Width = 320 };
        var port = new TextBox { Text = settings.LastPort.ToString(), AccessibleName = "Port", Width = 100 };
        var ok = new Button { Text = "OK", Width = 90, Height = 28 };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        var panel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(10) };
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        panel.Controls.AddRange(new Control[]
        {
            new Label { Text = "&Host:", AutoSize = true }, host,
            new Label { Text = "&Port:", AutoSize = true }, port, buttons,
        });
        dialog.Controls.Add(panel);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // Set by the OK handler's TryParse, so the parsed port can be used after the dialog
        // closes.
        var number = 0;
        ok.Click += (_, _) =>
        {
            var problem = host.Text.Trim().Length == 0 ? "Enter the host to connect to."
                : !int.TryParse(port.Text.Trim(), out number) ? "The port must be a number."
                : null;
            // Setting DialogResult closes the dialog; when there is a problem, the dialog stays
            // open behind the warning.
            if (problem == null) dialog.DialogResult = DialogResult.OK;
            else MessageBox.Show(dialog, problem, "Connect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) Connect(host.Text.Trim(), number);
    }
}
