/*
 * Builds the settings dialog as four tab pages of check boxes and drop-down lists that edit a
 * working copy of the settings. Each control's handler writes that copy and enables Apply through
 * the page's callback. OK and Apply copy the working copy into the live settings and call the
 * applied callback. Any other close restores the live settings from the last committed snapshot.
 * The speech choice and voice speed handlers also write the live settings and tell the Speaker at
 * once, so the change is heard before it is confirmed.
 */
namespace AccessibleTelnet;

/// <summary>
/// The settings dialog: one tab per subject, choices in a list, OK applies,
/// Cancel reverts. Changing speech choice or speed applies at once so the
/// change is heard immediately.
/// </summary>
public sealed class SettingsForm : Form
{
    /// <summary>
    /// The live settings object; this form writes it only in Apply, the two speech preview handlers
    /// and the close handler.
    /// </summary>
    private readonly AppSettings settings;
    /// <summary>
    /// Every control edits this copy; it reaches the live settings only through Apply.
    /// </summary>
    private readonly AppSettings draft;
    /// <summary>
    /// What the live settings held when the dialog opened or at the last Apply, so a Cancel after
    /// Apply keeps the applied values rather than the ones from opening.
    /// </summary>
    private readonly AppSettings committed;
    private readonly Action applied;
    private readonly Speaker speaker;
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// Starts disabled, is enabled by Changed on any edit, and is disabled again after each Apply.
    /// </summary>
    private readonly Button applyButton = new() { Text = "&Apply", Width = 90, Height = 28, Enabled = false };

    /// <summary>
    /// Display text paired with the stored value; BuildSpeech matches the stored setting against
    /// Value, and an unknown value shows as the first entry, Automatic.
    /// </summary>
    private static readonly (string Text, string Value)[] SpeakWithChoices =
    {
        ("Automatic: JAWS, then NVDA, then the Windows voice", "Automatic"),
        ("JAWS", "JAWS"),
        ("NVDA", "NVDA"),
        ("Windows voice", "WindowsVoice"),
    };

    /// <summary>
    /// A stored rate that is not listed shows as the nearest entry: 2 is 5 from Slow, 2 from Normal
    /// and 1 from Fast, so it shows as Fast.
    /// </summary>
    private static readonly (string Text, int Value)[] RateChoices =
    {
        ("Slow", -3), ("Normal", 0), ("Fast", 3), ("Faster", 6), ("Fastest", 9),
    };

    /// <summary>
    /// A stored width of 100 is 20 from both 80 and 120; IndexOfNearest keeps the earlier entry on
    /// a tie, so it shows as 80.
    /// </summary>
    private static readonly int[] WidthChoices = { 80, 120, 200, 250 };

    private static readonly (string Text, string Value)[] TypingChoices =
    {
        ("Automatic", "Automatic"),
        ("A line at a time (MUDs)", "Line"),
        ("Each key as you press it (BBSes)", "Key"),
    };

    private static readonly int[] HistoryChoices = { 1000, 5000, 20000, 100000 };

    public SettingsForm(AppSettings settings, Action applied, Speaker speaker)
    {
        this.settings = settings;
        this.applied = applied;
        this.speaker = speaker;
        // Both copies must exist before the pages are built, because the builders read their
        // starting values from draft.
        draft = settings.Clone();
        committed = settings.Clone();

        Text = "Settings";
        StartPosition = FormStartPosition.CenterParent;
        Width = 620;
        Height = 560;
        MinimizeBox = MaximizeBox = false;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;

        AddPage("Speech", BuildSpeech);
        AddPage("Connection", BuildConnection);
        AddPage("History", BuildHistory);
        AddPage("General", BuildGeneral);

        var ok = new Button { Text = "OK", Width = 90, Height = 28 };
        var cancel = new Button { Text = "Cancel", Width = 90, Height = 28, DialogResult = DialogResult.Cancel };
        // Apply runs before DialogResult is set, and setting it closes the dialog, so the
        // FormClosed handler sees OK and leaves the applied values alone.
        ok.Click += (_, _) => { Apply(); DialogResult = DialogResult.OK; };
        applyButton.Click += (_, _) => Apply();

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(6),
        };
        // In a right-to-left flow the first control added sits rightmost, so from left to right
        // the buttons read OK, Cancel, Apply.
        buttons.Controls.AddRange(new Control[] { applyButton, cancel, ok });
        AcceptButton = ok;
        CancelButton = cancel;
        Controls.Add(tabs);
        Controls.Add(buttons);

        // TabIndex order must be tabs first, then buttons, for Ctrl+Tab and Tab
        // to behave.
        tabs.TabIndex = 0; buttons.TabIndex = 1;
        ok.TabIndex = 0; cancel.TabIndex = 1; applyButton.TabIndex = 2;
        // On showing, focus goes to the first tab stop on the first page rather than staying on
        // the tab strip.
        Shown += (_, _) => tabs.TabPages[0].SelectNextControl(null, true, true, true, false);

        // Cancel also reverts a speaker change already applied for the preview.
        FormClosed += (_, _) =>
        {
            // Apply has already copied the draft into settings and committed, so OK needs nothing
            // more here.
            if (DialogResult == DialogResult.OK) return;
            // Every other close, including Escape and the title bar, undoes the speech previews
            // that wrote settings directly.
            settings.CopyFrom(committed);
            // Lets the Speaker pick up the restored voice and rate.
            speaker.SettingsChanged();
        };
    }

    private void Apply()
    {
        // The live settings are updated before the callback runs, so the callback sees the new
        // values.
        settings.CopyFrom(draft);
        committed.CopyFrom(draft);
        applied();
        applyButton.Enabled = false;
    }

    private void Changed()
    {
        applyButton.Enabled = true;
    }

    private void AddPage(string name, Action<SettingsPage> build)
    {
        var tab = new TabPage(name) { UseVisualStyleBackColor = true };
        // Every page reports its edits to Changed, which is what enables Apply.
        var page = new SettingsPage(Changed);
        build(page);
        tab.Controls.Add(page);
        tabs.TabPages.Add(tab);
    }

    private void BuildSpeech(SettingsPage page)
    {
        // Math.Max turns the -1 that FindIndex returns for an unknown stored value into the first
        // entry.
        page.AddChoice(
            "Spea&k with",
            "Where new text is spoken. Automatic uses JAWS if it is running, otherwise NVDA if it is running, "
            + "otherwise the Windows voice. If the one chosen is not running, the Windows voice is used. "
            + "You hear the choice at once; Cancel goes back to the old one.",
            SpeakWithChoices.Select(c => c.Text).ToArray(),
            Math.Max(0, Array.FindIndex(SpeakWithChoices, c => c.Value == draft.SpeakWith)),
            i =>
            {
                // This also writes the live settings, because SettingsChanged and Say read the
                // choice from there; the close handler undoes it on Cancel.
                draft.SpeakWith = settings.SpeakWith = SpeakWithChoices[i].Value;
                speaker.SettingsChanged();
                // Interrupts so the sample replaces anything still playing.
                speaker.Say("This is how I will sound.", interrupt: true);
            });
        page.AddCheck(
            "New text &interrupts speech",
            "When on, new text from the server cuts off whatever is being spoken. When off, new text waits its turn, so nothing is missed.",
            draft.InterruptOnNewText,
            v => draft.InterruptOnNewText = v);
        page.AddCheck(
            "&Stop speech when you send a command",
            "When on, pressing Enter on a command silences what is still being read, so you hear the answer to your command right away.",
            draft.StopSpeechOnSend,
            v => draft.StopSpeechOnSend = v);
        page.AddCheck(
            "Skip &divider lines",
            "When on, lines of 4 or more symbols with no letters or numbers, such as rows of dashes or equal signs, are not spoken. Short ones, like a > prompt, are still spoken. Divider lines are always kept in the output history.",
            draft.SkipLinesWithoutWords,
            v => draft.SkipLinesWithoutWords = v);
        page.AddChoice(
            "Windows &voice speed",
            "How fast the Windows voice speaks. Only used when no screen reader is speaking. "
            + "JAWS and NVDA use their own speed. You hear the speed at once; Cancel goes back to the old one.",
            RateChoices.Select(c => c.Text).ToArray(),
            IndexOfNearest(RateChoices.Select(c => c.Value).ToArray(), draft.WindowsVoiceRate),
            i =>
            {
                draft.WindowsVoiceRate = settings.WindowsVoiceRate = RateChoices[i].Value;
                speaker.SettingsChanged();
                // Plays the sample only when the Windows voice is the one in use, since screen
                // readers ignore this rate; CurrentName makes a fresh choice after
                // SettingsChanged.
                if (speaker.CurrentName == "Windows voice") speaker.Say("This is how fast I will speak.", interrupt: true);
            });
    }

    private void BuildConnection(SettingsPage page)
    {
        page.AddChoice(
            "&Typing mode",
            "Automatic sends each key as you press it when the server asks for that "
            + "as you connect, as BBSes do, and otherwise sends a whole line when you press Enter, as MUDs expect. "
            + "Choose one yourself if a server gets your typing wrong. Takes effect on the next connection.",
            TypingChoices.Select(c => c.Text).ToArray(),
            Math.Max(0, Array.FindIndex(TypingChoices, c => c.Value == draft.TypingMode)),
            i => draft.TypingMode = TypingChoices[i].Value);
        page.AddChoice(
            "Line &width told to the server",
            "Many MUDs break their lines at this width. Wider means fewer sentences split over two lines. "
            + "Takes effect on the next connection.",
            WidthChoices.Select(w => $"{w} characters").ToArray(),
            IndexOfNearest(WidthChoices, draft.ScreenWidth),
            i => draft.ScreenWidth = WidthChoices[i]);
        // Runs parallel to the display names; any stored value other than Latin-1 shows as UTF-8.
        var sets = new[] { "UTF-8", "Latin-1" };
        page.AddChoice(
            "C&haracter set",
            "How letters from the server are read. UTF-8 suits most servers, and also reads the old DOS symbols BBSes use. Choose Latin-1 if accented letters come out wrong on an older server. Takes effect on the next connection.",
            new[] { "UTF-8", "Latin-1 (older servers)" },
            draft.CharacterSet == "Latin-1" ? 1 : 0,
            i => draft.CharacterSet = sets[i]);
        page.AddCheck(
            "Tell the server a screen &reader is in use",
            "MUDs that follow the MUD Terminal Type Standard can then turn on their screen reader mode by themselves, with fewer maps and less ASCII art. Takes effect on the next connection.",
            draft.TellServerScreenReader,
            v => draft.TellServerScreenReader = v);
    }

    private void BuildHistory(SettingsPage page)
    {
        page.AddChoice(
            "&Lines kept in the output history",
            "Older lines are removed once there are more than this. Lines are never removed while you are reading the history.",
            HistoryChoices.Select(n => $"{n:N0} lines").ToArray(),
            IndexOfNearest(HistoryChoices, draft.HistoryLines),
            i => draft.HistoryLines = HistoryChoices[i]);
    }

    private void BuildGeneral(SettingsPage page)
    {
        page.AddCheck(
            "Ask before &closing while connected",
            "When on, closing the window while connected asks first, so a stray Alt+F4 does not drop you from a game.",
            draft.ConfirmClose,
            v => draft.ConfirmClose = v);
    }

    /// <summary>
    /// A linear scan that replaces the best entry only on a strictly smaller distance, so ties go
    /// to the earlier entry: 3000 lines is 2000 from both 1000 and 5000, so it shows as 1000 lines.
    /// </summary>
    private static int IndexOfNearest(int[] values, int value)
    {
        var best = 0;
        for (var i = 1; i < values.Length; i++)
            if (Math.Abs(values[i] - value) < Math.Abs(values[best] - value)) best = i;
        return best;
    }
}

/// <summary>One page of the settings dialog: a list of labelled controls.</summary>
public sealed class SettingsPage : FlowLayoutPanel
{
    private readonly Action changed;
    /// <summary>
    /// A running TabIndex counter, so controls take their tab order from the order they were added.
    /// </summary>
    private int tab;

    public SettingsPage(Action changed)
    {
        this.changed = changed;
        Dock = DockStyle.Fill;
        FlowDirection = FlowDirection.TopDown;
        WrapContents = false;
        AutoScroll = true;
        Padding = new Padding(10);
    }

    /// <summary>
    /// UseMnemonic is off so an ampersand in help text shows as it is, and MaximumSize wraps long
    /// text at 540 pixels.
    /// </summary>
    private Label Help(string text) => new()
    {
        Text = text,
        UseMnemonic = false,
        AutoSize = true,
        MaximumSize = new Size(540, 0),
        Margin = new Padding(22, 0, 3, 14),
        ForeColor = SystemColors.GrayText,
        TabIndex = tab++,
    };

    public void AddCheck(string text, string help, bool value, Action<bool> set)
    {
        var box = new CheckBox
        {
            Text = text,
            Checked = value,
            AutoSize = true,
            AccessibleDescription = help,
            TabIndex = tab++,
        };
        // Stores the new value before reporting the change, so Apply never copies a stale draft.
        box.CheckedChanged += (_, _) => { set(box.Checked); changed(); };
        Controls.Add(box);
        Controls.Add(Help(help));
    }

    public void AddChoice(string text, string help, string[] choices, int index, Action<int> set)
    {
        // The label takes the TabIndex just before its combo, so the label's access key moves
        // focus to the combo.
        var label = new Label { Text = text + ":", AutoSize = true, Margin = new Padding(3, 3, 3, 0), TabIndex = tab++ };
        var combo = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 420,
            // Screen readers announce the control through AccessibleName and the
            // paired label; the accelerator marker must not be part of it.
            AccessibleName = text.Replace("&", ""),
            AccessibleDescription = help,
            TabIndex = tab++,
        };
        combo.Items.AddRange(choices);
        // Clamps an out-of-range index into the list; for example, 7 with four choices selects 3.
        combo.SelectedIndex = Math.Max(0, Math.Min(index, choices.Length - 1));
        // Remembers the current index so the handler ignores no selection (-1) and reselection of
        // the same item, and runs set and changed only on a real change.
        var last = combo.SelectedIndex;
        combo.SelectedIndexChanged += (_, _) =>
        {
            if (combo.SelectedIndex < 0 || combo.SelectedIndex == last) return;
            last = combo.SelectedIndex;
            set(combo.SelectedIndex);
            changed();
        };
        Controls.Add(label);
        Controls.Add(combo);
        Controls.Add(Help(help));
    }
}
