using System.Net.Sockets;
using System.Text;

namespace AccessibleTelnet;

/// <summary>
/// One telnet connection: answers the server's negotiation, decodes what it sends and encodes
/// what is typed. Reads off the UI thread and raises its events on it.
/// </summary>
public sealed class TelnetConnection : IDisposable
{
    private const byte Se = 240, Sb = 250, Will = 251, Wont = 252, Do = 253, Dont = 254, Iac = 255;
    private const byte Echo = 1, Sga = 3, Ttype = 24, Naws = 31;
    private const byte TtypeIs = 0, TtypeSend = 1;
    private const int ScreenHeight = 24;

    private enum State { Data, Iac, Option, Sub, SubIac }

    /// <summary>A copy taken at the start, so changed settings apply from the next connection.</summary>
    private readonly AppSettings settings;
    private readonly Control ui;
    private readonly TcpClient client = new();
    private readonly Encoding encoding;
    private readonly Decoder decoder;
    private readonly List<byte> sub = new();
    private NetworkStream? stream;
    private State state = State.Data;
    private byte verb;
    private bool sawText;
    private int terminalTypesSent;
    private bool disposed;

    public event Action? Connected;
    public event Action<string>? Received;
    public event Action<string>? Failed;
    public event Action? Closed;

    /// <summary>True when each key is sent as it is typed, false when a line is sent on Enter.</summary>
    public bool KeyMode { get; private set; }

    public TelnetConnection(AppSettings settings, Control ui)
    {
        this.settings = settings.Clone();
        this.ui = ui;
        encoding = this.settings.GetEncoding();
        decoder = encoding.GetDecoder();
        KeyMode = this.settings.TypingMode == "Key";
    }

    public void Open(string host, int port) => new Thread(() => Run(host, port)) { IsBackground = true }.Start();

    private void Run(string host, int port)
    {
        try
        {
            client.Connect(host, port);
            stream = client.GetStream();
        }
        catch (Exception e)
        {
            Post(() => Failed?.Invoke(e.Message));
            return;
        }
        Post(() => Connected?.Invoke());
        try
        {
            var buffer = new byte[4096];
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                var data = buffer.Take(count).ToArray();
                Post(() => Receive(data));
            }
        }
        catch (Exception) { }
        Post(() => Closed?.Invoke());
    }

    /// <summary>Runs on the UI thread, unless this connection has been dropped or the window is gone.</summary>
    private void Post(Action action)
    {
        try { ui.BeginInvoke(new Action(() => { if (!disposed) action(); })); }
        catch (InvalidOperationException) { }
    }

    private void Receive(byte[] data)
    {
        var text = new List<byte>(data.Length);
        foreach (var b in data)
        {
            switch (state)
            {
                case State.Data:
                    if (b == Iac) state = State.Iac;
                    else text.Add(b);
                    break;
                case State.Iac:
                    state = State.Data;
                    if (b == Iac) text.Add(b);
                    else if (b is Will or Wont or Do or Dont) { verb = b; state = State.Option; }
                    else if (b == Sb) { sub.Clear(); state = State.Sub; }
                    break;
                case State.Option:
                    state = State.Data;
                    sawText |= text.Count > 0;
                    Negotiate(b);
                    break;
                case State.Sub:
                    if (b == Iac) state = State.SubIac;
                    else sub.Add(b);
                    break;
                case State.SubIac:
                    if (b == Se) { state = State.Data; Subnegotiate(); }
                    else { if (b == Iac) sub.Add(b); state = State.Sub; }
                    break;
            }
        }
        sawText |= text.Count > 0;
        var bytes = text.ToArray();
        var chars = new char[decoder.GetCharCount(bytes, 0, bytes.Length)];
        decoder.GetChars(bytes, 0, bytes.Length, chars, 0);
        if (chars.Length > 0) Received?.Invoke(new string(chars));
    }

    private void Negotiate(byte option)
    {
        if (verb == Will)
        {
            // A server that echoes before it sends any text wants each key as it is typed.
            if (option == Echo && !sawText && settings.TypingMode == "Automatic") KeyMode = true;
            Write(Iac, option is Echo or Sga ? Do : Dont, option);
        }
        else if (verb == Do)
        {
            if (option == Naws)
            {
                var width = settings.ScreenWidth;
                Write(Iac, Will, Naws, Iac, Sb, Naws, (byte)(width >> 8), (byte)width, 0, ScreenHeight, Iac, Se);
            }
            else Write(Iac, option == Ttype ? Will : Wont, option);
        }
    }

    private void Subnegotiate()
    {
        if (sub.Count < 2 || sub[0] != Ttype || sub[1] != TtypeSend) return;
        // The MUD Terminal Type Standard: the client's name, then the terminal, then "MTTS n"
        // with n made of 1 (ANSI), 4 (UTF-8) and 64 (screen reader); the last one repeats.
        var mtts = 1 + (encoding.CodePage == 65001 ? 4 : 0) + (settings.TellServerScreenReader ? 64 : 0);
        var names = new[] { "AccessibleTelnet", "ANSI", $"MTTS {mtts}" };
        var name = names[Math.Min(terminalTypesSent++, names.Length - 1)];
        Write(new byte[] { Iac, Sb, Ttype, TtypeIs }.Concat(Encoding.ASCII.GetBytes(name)).Concat(new[] { Iac, Se }).ToArray());
    }

    /// <summary>Sends typed text in the connection's character set, with 255 doubled.</summary>
    public void Send(string text) =>
        Write(encoding.GetBytes(text).SelectMany(b => b == Iac ? new[] { Iac, Iac } : new[] { b }).ToArray());

    private void Write(params byte[] bytes)
    {
        // A failed write is left to the reader, which reports the closed connection.
        try { stream?.Write(bytes, 0, bytes.Length); }
        catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        disposed = true;
        client.Close();
    }
}
