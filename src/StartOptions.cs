/*
 * Turns command-line arguments into start options in one left-to-right pass. Option names match
 * case-insensitively, each option that takes a value consumes the next argument, and unknown
 * arguments are skipped. A missing or unparsable value leaves the default in place.
 */
namespace AccessibleTelnet;

/// <summary>Command line options.</summary>
public sealed class StartOptions
{
    public string? Host;
    /// <summary>
    /// The usual telnet port, unless a number follows the host after --connect.
    /// </summary>
    public int Port = 23;
    public string? SpeechLog;
    public string? RawLog;
    public bool Silent;
    public int ExitAfterSeconds;
    public string[] TestCommands = Array.Empty<string>();

    public static StartOptions Parse(string[] args)
    {
        var options = new StartOptions();
        for (var i = 0; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "--connect":
                    // --connect with nothing after it is ignored. A number after the host is taken
                    // as the port; otherwise the next argument is read as an option, so "--connect
                    // host --silent" keeps port 23.
                    if (i + 1 >= args.Length) continue;
                    options.Host = args[++i];
                    if (i + 1 < args.Length && int.TryParse(args[i + 1], out var port))
                    {
                        options.Port = port;
                        i++;
                    }
                    break;
                case "--speech-log":
                    if (i + 1 < args.Length) options.SpeechLog = args[++i];
                    break;
                case "--raw-log":
                    if (i + 1 < args.Length) options.RawLog = args[++i];
                    break;
                case "--silent":
                    options.Silent = true;
                    break;
                case "--test-commands":
                    // Splits on semicolons, so "look;north" gives two commands.
                    if (i + 1 < args.Length) options.TestCommands = args[++i].Split(';');
                    break;
                case "--exit-after":
                    // TryParse writes 0 when the value does not parse, so a bad value leaves the
                    // option at 0.
                    if (i + 1 < args.Length) int.TryParse(args[++i], out options.ExitAfterSeconds);
                    break;
            }
        }
        return options;
    }
}
