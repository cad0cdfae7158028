/*
 * Runs the real main window against a loopback listener that plays the server. A background thread
 * collects every byte the client sends. Pump turns the message loop until a condition holds, and
 * fails on a timeout or on any exception raised on the UI thread. Speech is checked through the
 * speech log of a silent speaker. Parallel runs are disabled because Errors is static and the
 * tests change a process-wide environment variable.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AccessibleTelnet.Tests;

/// <summary>The main window as Program.Main opens it, against a listener that plays the server.</summary>
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// Code page 28591 maps each byte to the character with the same value, so strings carry raw
    /// bytes in both directions: "\xff" is byte 255.
    /// </summary>
    private static readonly Encoding Bytes = Encoding.GetEncoding(28591);
    /// <summary>
    /// Filled by Application.ThreadException and cleared by each test's constructor; Pump fails if
    /// it holds anything.
    /// </summary>
    private static readonly List<Exception> Errors = new();
    private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    /// <summary>
    /// Port 0 lets the system choose a free port, which Port reads back after Start.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private readonly List<byte> received = new();
    private Socket? server;
    private AppSettings? settings;
    private MainForm? window;

    static MainFormTests()
    {
        // Makes code pages such as CP437 available to the character-set fallback.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        Application.ThreadException += (_, e) => Errors.Add(e.Exception);
    }

    public MainFormTests()
    {
        Errors.Clear();
        Directory.CreateDirectory(folder);
        // Connecting saves the settings: into this folder, not the user's own.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
        listener.Start();
    }

    private int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    private string SpeechLog => Path.Combine(folder, "speech.txt");
    /// <summary>
    /// The lock is needed because the receiving thread appends to the list while the test reads it.
    /// </summary>
    private string Received { get { lock (received) return Bytes.GetString(received.ToArray()); } }

    private MainForm Open(AppSettings settings, bool accept, params string[] args)
    {
        this.settings = settings;
        var common = new[] { "--connect", "127.0.0.1", Port.ToString(), "--speech-log", SpeechLog, "--silent" };
        window = new MainForm(settings, StartOptions.Parse(common.Concat(args).ToArray()));
        window.Show();
        // With accept false, no server side is set up, as when the listener has been stopped.
        if (!accept) return window;
        var accepted = listener.AcceptSocketAsync();
        // The client connects from its own thread after the window is shown, so the message loop
        // must keep running until the accept completes.
        Pump(() => accepted.IsCompleted);
        server = accepted.Result;
        new Thread(() =>
        {
            var buffer = new byte[1024];
            int count;
            // The loop ends when the client closes the socket or the receive fails.
            try { while ((count = server.Receive(buffer)) > 0) lock (received) received.AddRange(buffer.Take(count)); }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
        return window;
    }

    private void Send(string text) => server!.Send(Bytes.GetBytes(text));

    private static string Read(string path)
    {
        // FileShare.ReadWrite lets the log be read while the speaker still holds it open for
        // writing.
        using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        return reader.ReadToEnd();
    }

    private string Spoken() => Read(SpeechLog);

    private static void Pump(Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (!done() && DateTime.UtcNow < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        // Errors is checked before the timeout, so an exception on the UI thread is reported
        // rather than a bare "timed out".
        Assert.Empty(Errors);
        Assert.True(done(), "timed out");
    }

    /// <summary>Raises the command box's KeyPress as a key typed there does.</summary>
    private static void Type(TextBox box, char key) =>
        typeof(Control).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(box, new object[] { new KeyPressEventArgs(key) });

    /// <summary>
    /// Builds the same frame Subnegotiate writes around one terminal name.
    /// </summary>
    private static string TerminalType(string name) => "\xff\xfa\x18\0" + name + "\xff\xf0";

    [Fact]
    public void SpeaksAndLogsWhatTheServerSendsAndSendsTheTestCommands()
    {
        var rawLog = Path.Combine(folder, "raw.txt");
        // "look;quit" becomes two commands, sent a second apart once the connection is open.
        Open(new AppSettings { ConfirmClose = false }, true, "--raw-log", rawLog, "--test-commands", "look;quit");
        Send("\x1b[1;32mWelcome to the Caf\xc3\xa9\x1b[0m\r\n==========\r\n> ");
        // Waiting for the first command keeps the second server text after it, as a reply would
        // arrive.
        Pump(() => Received.Contains("look\r\n"));
        Send("You see a door.\r\n> ");
        Pump(() => Received.Contains("quit\r\n"));
        // Closing the server side makes the client's read return 0, which raises Closed and the
        // spoken "Connection closed.".
        server!.Close();
        Pump(() => Spoken().Contains("Connection closed."));
        var spoken = Spoken();
        Assert.Contains($"Connected to 127.0.0.1 port {Port}.", spoken);
        Assert.Contains("] Welcome to the Caf\u00e9 | > ", spoken);
        Assert.Contains("] You see a door. | > ", spoken);
        Assert.DoesNotContain("===", spoken);
        Assert.DoesNotContain("\x1b", spoken);
        Assert.Equal("look\r\nquit\r\n", Received);
        // The raw log keeps the escape sequences and the divider that speech leaves out.
        Assert.StartsWith("\x1b[1;32mWelcome to the Caf\u00e9\x1b[0m\r\n==========\r\n> You see a door.", Read(rawLog));
        // Connect saved the host and port into the test folder's settings.
        Assert.Equal(("127.0.0.1", Port), (AppSettings.Load().LastHost, AppSettings.Load().LastPort));
    }

    [Fact]
    public void ReportsAConnectionThatCannotBeMade()
    {
        // With the listener stopped, the connection is refused and Failed is reported.
        listener.Stop();
        Open(new AppSettings { ConfirmClose = false }, false);
        Pump(() => Spoken().Contains($"Could not connect to 127.0.0.1 port {Port}: "));
    }

    [Theory]
    [InlineData(true, 120, "MTTS 69")]
    [InlineData(false, 80, "MTTS 5")]
    public void TellsTheServerTheWidthAndTerminalTypes(bool screenReader, int width, string mtts)
    {
        // The MTTS value is 1 + 4 + 64 = 69 with the screen reader flag and 1 + 4 = 5 without it,
        // since the default character set counts as UTF-8. Four requests get the three names and
        // then the last name again.
        Open(new AppSettings { ConfirmClose = false, TellServerScreenReader = screenReader, ScreenWidth = width }, true);
        // DO NAWS, DO TTYPE, DO something else, four times SEND the terminal type, then the
        // data byte 255, which is no UTF-8 and so reads as CP437.
        Send("\xff\xfd\x1f\xff\xfd\x18\xff\xfd\x05" + string.Concat(Enumerable.Repeat("\xff\xfa\x18\x01\xff\xf0", 4)) + "\xff\xffok");
        Pump(() => Spoken().Contains("] \u00a0ok"));
        // The width fits one byte here, so its high byte is 0 and (char)width is its low byte
        // under code page 28591.
        Assert.Equal("\xff\xfb\x1f\xff\xfa\x1f\0" + (char)width + "\0\x18\xff\xf0\xff\xfb\x18\xff\xfc\x05"
            + TerminalType("AccessibleTelnet") + TerminalType("ANSI") + TerminalType(mtts) + TerminalType(mtts), Received);
    }

    [Theory]
    [InlineData("Automatic", "Login: \xff\xfb\x01", "UTF-8", "\xff\xfd\u0001caf\xc3\xa9\r\n")]
    [InlineData("Automatic", "\xff\xfb\x01Login: ", "UTF-8", "\xff\xfd\u0001x\r\n")]
    [InlineData("Line", "\xff\xfb\x01Login: ", "Latin-1", "\xff\xfd\u0001caf\xe9\r\n")]
    [InlineData("Key", "Login: ", "Latin-1", "x\xff\xff\r\n")]
    public void SendsALineOnEnterOrEachKeyAsItIsTyped(string mode, string greeting, string characterSet, string expected)
    {
        // Automatic with echo after text stays in line mode and sends the box. Automatic with echo
        // first switches to key mode, so only "x" and CRLF go out. Line mode ignores the echo. Key
        // mode sends 255 doubled.
        var opened = Open(new AppSettings { ConfirmClose = false, TypingMode = mode, CharacterSet = characterSet }, true);
        // The server's WILL ECHO before its first text asks for each key as it is typed.
        Send(greeting);
        Pump(() => Spoken().Contains("Login:"));
        var command = SettingsFormTests.Find<TextBox>(opened, "Command")!;
        command.Text = "caf\u00e9";
        // Raised, not typed: in Line mode the box is left as it is.
        Type(command, 'x');
        if (mode == "Key") Type(command, '\u00ff');
        Type(command, '\r');
        Pump(() => Received.EndsWith("\r\n"));
        Assert.Equal(expected, Received);
        Assert.Equal("", command.Text);
        opened.Close();
        Assert.Contains("[stop]", Spoken());
    }

    [Fact]
    public void HistoryKeepsTheNewestLinesButNotWhileItIsRead()
    {
        var opened = Open(new AppSettings { ConfirmClose = false, HistoryLines = 3 }, true);
        var history = SettingsFormTests.Find<TextBox>(opened, "Output history")!;
        Send("one\r\ntwo\r\nthree\r\nfour\r\n");
        Pump(() => history.Text.Contains("four"));
        Assert.Equal("two\r\nthree\r\nfour\r\n", history.Text);
        history.Focus();
        Send("five\r\n");
        Pump(() => history.Text.Contains("five"));
        Assert.Equal("two\r\nthree\r\nfour\r\nfive\r\n", history.Text);
        SettingsFormTests.Find<TextBox>(opened, "Command")!.Focus();
        // Trimming waits for the history to lose focus, so Pump keeps the loop running until it
        // does.
        Pump(() => history.Text == "three\r\nfour\r\nfive\r\n");
    }

    [Fact]
    public void ClosingWhileConnectedAsksFirstButNotWhenItExitsByItself()
    {
        // Default settings have ConfirmClose on, and --exit-after 2 closes the window after two
        // seconds without asking.
        var opened = Open(new AppSettings(), true, "--exit-after", "2");
        var questions = 0;
        using var answer = new System.Windows.Forms.Timer { Interval = 100 };
        answer.Tick += (_, _) =>
        {
            // Any visible form other than the main window counts as the question and is answered
            // No.
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f != opened && f.Visible).ToList())
            {
                questions++;
                box.DialogResult = DialogResult.No;
            }
        };
        answer.Start();
        Pump(() => Spoken().Contains("Connected"));
        opened.Close();
        // The first close is refused, so the window is still open after exactly one question.
        Assert.Equal((1, false), (questions, opened.IsDisposed));
        Pump(() => opened.IsDisposed);
        // The close by itself asks nothing more.
        Assert.Equal(1, questions);
    }

    public void Dispose()
    {
        // No question is left open when a test fails.
        settings!.ConfirmClose = false;
        // ConfirmClose is switched off first, so this close cannot stop at a question.
        if (window is { IsDisposed: false }) window.Close();
        server?.Close();
        listener.Stop();
        Directory.Delete(folder, true);
    }
}
