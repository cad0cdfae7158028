/*
 * Checks how character sets decode bytes, and how command-line flags become start options.
 */
using System.Text;
using Xunit;

namespace AccessibleTelnet.Tests;

public class SettingsTests
{
    static SettingsTests() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    [Fact]
    public void Utf8FallsBackToCp437AndLatin1ReadsBytesAsThemselves()
    {
        var bytes = new byte[] { 0x48, 0xC3, 0xA9, 0xB0 };
        // Here the first three bytes read as UTF-8, and the stray 0xB0 gives the CP437 character,
        // while Latin-1 maps each byte to itself.
        Assert.Equal("H\u00e9\u2591", new AppSettings().GetEncoding().GetString(bytes));
        Assert.Equal("H\u00c3\u00a9\u00b0", new AppSettings { CharacterSet = "Latin-1" }.GetEncoding().GetString(bytes));
    }

    /// <summary>
    /// The port defaults to 23 when it is left out, and a flag with no value after it leaves its
    /// option null.
    /// </summary>
    [Theory]
    [InlineData("--connect mud.example 4000 --silent", "mud.example", 4000, true, null)]
    [InlineData("--connect mud.example --speech-log s.txt", "mud.example", 23, false, "s.txt")]
    [InlineData("--silent --connect", null, 23, true, null)]
    [InlineData("--connect bbs.example 2323 --speech-log", "bbs.example", 2323, false, null)]
    public void ParsesTheCommandLine(string args, string? host, int port, bool silent, string? speechLog)
    {
        var options = StartOptions.Parse(args.Split(' '));
        Assert.Equal((host, port, silent, speechLog), (options.Host, options.Port, options.Silent, options.SpeechLog));
    }
}
