/*
 * Checks what the speaker writes to its log when it is silent, and how it falls back when a screen
 * reader is missing.
 */
using Xunit;

namespace AccessibleTelnet.Tests;

public class SpeakerTests
{
    [Fact]
    public void SilentLogsEachLineAndSpeaksNothing()
    {
        var log = new StringWriter();
        using var host = new Form();
        using var speaker = new Speaker(new AppSettings(), host) { Log = log, Silent = true };
        speaker.Say("one\ntwo", interrupt: true);
        speaker.Say("  ", interrupt: false);
        // Lines are joined with " | ", and text that is only blanks adds no entry, so the first
        // entry is still the last line of the log.
        Assert.EndsWith("[silent, interrupt] one | two" + Environment.NewLine, log.ToString());
    }

    [Fact]
    public void AnOutputThatFailsHandsOverToTheWindowsVoice()
    {
        var log = new StringWriter();
        using var host = new Form();
        using var speaker = new Speaker(new AppSettings { SpeakWith = "NVDA" }, host) { Log = log };
        // NVDA is not running here, so the notification is picked; it cannot be raised.
        speaker.Say("hello", interrupt: false);
        Assert.Contains("[screen reader notification] hello", log.ToString());
        // After the failure, the speaker reports the Windows voice as its current output.
        Assert.Equal("Windows voice", speaker.CurrentName);
    }
}
