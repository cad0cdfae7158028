/*
 * Finds controls by their text or accessible name, and drives the settings dialog without showing
 * it to a user. The test makes one change, applies it, then changes two more settings and closes.
 * Only the applied change should remain, and the callback should have run once. Choosing a voice
 * should play the preview sentence into the speaker's log.
 */
using Xunit;

namespace AccessibleTelnet.Tests;

public class SettingsFormTests
{
    /// <summary>
    /// The direct children are searched first, then each child in turn, depth first; the result is
    /// null when nothing matches.
    /// </summary>
    internal static T? Find<T>(Control parent, string name) where T : Control =>
        parent.Controls.OfType<T>().FirstOrDefault(c => c.Text == name || c.AccessibleName == name)
        ?? parent.Controls.Cast<Control>().Select(c => Find<T>(c, name)).FirstOrDefault(c => c != null);

    [Fact]
    public void ApplyKeepsTheDraftAndClosingRevertsTheRestWithTheSpeakerPreview()
    {
        var settings = new AppSettings();
        var applied = 0;
        var log = new StringWriter();
        using var host = new Form();
        using var speaker = new Speaker(settings, host) { Silent = true, Log = log };
        using var dialog = new SettingsForm(settings, () => applied++, speaker);
        dialog.Show();
        Find<CheckBox>(dialog, "Skip &divider lines")!.Checked = false;
        Find<Button>(dialog, "&Apply")!.PerformClick();
        Find<ComboBox>(dialog, "Speak with")!.SelectedIndex = 3;
        Find<ComboBox>(dialog, "Line width told to the server")!.SelectedIndex = 0;
        // Changes show in the settings at once, before Apply, which is why closing must undo them.
        Assert.Equal(("WindowsVoice", 120), (settings.SpeakWith, settings.ScreenWidth));
        Assert.Contains("This is how I will sound.", log.ToString());
        dialog.Close();
        Assert.Equal((1, false, "Automatic", 120), (applied, settings.SkipLinesWithoutWords, settings.SpeakWith, settings.ScreenWidth));
    }
}
