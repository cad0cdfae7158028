using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace AccessibleTelnet;

/// <summary>
/// One way of saying a line: JAWS, NVDA, a screen reader notification, or the
/// Windows voice.
/// </summary>
internal interface ISpeechOutput
{
    string Name { get; }

    /// <returns>False if speech was not actually sent, so the next one is tried.</returns>
    bool Speak(string text, bool interrupt);

    void Stop();
}

internal sealed class JawsOutput : ISpeechOutput
{
    private Type? type;
    private object? api;
    public string Name => "JAWS";

    /// <summary>
    /// Looks for the process only; the JAWS API object may still be unavailable.
    /// </summary>
    public static bool IsRunning() => ProcessRunning("jfw");

    private bool Ensure()
    {
        // The COM object is created on first use and made again after a failed call clears it.
        if (api != null) return true;
        type ??= Type.GetTypeFromProgID("FreedomSci.JawsApi");
        if (type == null) return false;
        api = Activator.CreateInstance(type);
        return api != null;
    }

    public bool Speak(string text, bool interrupt)
    {
        try
        {
            if (!Ensure()) return false;
            var result = type!.InvokeMember("SayString", BindingFlags.InvokeMethod, null, api, new object[] { text, interrupt });
            // A non-boolean result counts as success; only an explicit false makes the caller fall
            // back.
            return result is not bool ok || ok;
        }
        catch
        {
            // Dropping the object makes the next call create it again, for example after JAWS
            // restarts.
            api = null;
            return false;
        }
    }

    public void Stop()
    {
        try { if (Ensure()) type!.InvokeMember("StopSpeech", BindingFlags.InvokeMethod, null, api, null); }
        catch { api = null; }
    }

    internal static bool ProcessRunning(string name)
    {
        var found = Process.GetProcessesByName(name);
        foreach (var p in found) p.Dispose();
        return found.Length > 0;
    }
}

/// <summary>Loads a DLL and finds its exports, over kernel32, for .NET Framework.</summary>
internal static class NativeLibrary
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibrary(string path);

    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    /// <summary>False when the DLL does not load, also where there is no kernel32 (Mono on Linux).</summary>
    public static bool TryLoad(string path, out IntPtr handle)
    {
        try { handle = LoadLibrary(path); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { handle = IntPtr.Zero; }
        return handle != IntPtr.Zero;
    }

    public static IntPtr GetExport(IntPtr handle, string name)
    {
        var address = GetProcAddress(handle, name);
        return address != IntPtr.Zero ? address : throw new EntryPointNotFoundException(name);
    }
}

internal sealed class NvdaOutput : ISpeechOutput
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int NoArgs();

    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private delegate int SpeakText([MarshalAs(UnmanagedType.LPWStr)] string text);

    private NoArgs? testIfRunning, cancelSpeech;
    private SpeakText? speakText;
    private bool triedLoad;

    public string Name => "NVDA";

    public static bool IsRunning() => JawsOutput.ProcessRunning("nvda");

    private bool Load()
    {
        // The load is tried only once; a failure is not retried for the life of the object.
        if (triedLoad) return speakText != null;
        triedLoad = true;
        // Both names are tried in turn; the first that loads and exports all three functions is
        // used.
        foreach (var dll in new[] { "nvdaControllerClient.dll", "nvdaControllerClient64.dll" })
        {
            if (!NativeLibrary.TryLoad(Path.Combine(AppContext.BaseDirectory, dll), out var handle)) continue;
            try
            {
                testIfRunning = Marshal.GetDelegateForFunctionPointer<NoArgs>(NativeLibrary.GetExport(handle, "nvdaController_testIfRunning"));
                cancelSpeech = Marshal.GetDelegateForFunctionPointer<NoArgs>(NativeLibrary.GetExport(handle, "nvdaController_cancelSpeech"));
                speakText = Marshal.GetDelegateForFunctionPointer<SpeakText>(NativeLibrary.GetExport(handle, "nvdaController_speakText"));
                return true;
            }
            catch
            {
                // A DLL missing an export is treated as not loaded, so the next name is tried.
                speakText = null;
            }
        }
        return false;
    }

    /// <summary>True if the controller DLL loads and NVDA answers it.</summary>
    public bool Available() => Load() && testIfRunning!() == 0;

    public bool Speak(string text, bool interrupt)
    {
        if (!Load()) return false;
        if (interrupt) cancelSpeech!();
        return speakText!(text) == 0;
    }

    public void Stop()
    {
        if (Load()) cancelSpeech!();
    }
}

/// <summary>
/// Announces through the window's UI Automation peer. No screen reader API needed;
/// NVDA and Windows Narrator announce these.
/// </summary>
internal sealed class UiaOutput : ISpeechOutput
{
    private readonly Control host;
    public UiaOutput(Control host) => this.host = host;
    public string Name => "screen reader notification";

    public bool Speak(string text, bool interrupt)
    {
        try
        {
            // Reports whether the notification was raised; false makes the Speaker fall back.
            // A local function, so a runtime without the Automation types fails inside this try.
            return Raise();
            bool Raise() => host.AccessibilityObject.RaiseAutomationNotification(
                System.Windows.Forms.Automation.AutomationNotificationKind.Other,
                interrupt
                    ? System.Windows.Forms.Automation.AutomationNotificationProcessing.ImportantMostRecent
                    : System.Windows.Forms.Automation.AutomationNotificationProcessing.All,
                text);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// There is nothing to cancel a raised notification with.
    /// </summary>
    public void Stop() { }
}

internal sealed class SapiOutput : ISpeechOutput
{
    private const int Async = 1;
    private const int PurgeBeforeSpeak = 2;
    private const int IsNotXml = 16;

    private Type? type;
    private object? voice;
    private int rate;

    public string Name => "Windows voice";

    public void SetRate(int newRate)
    {
        // Kept within -10 to 10, the range SAPI accepts for Rate.
        rate = Math.Max(-10, Math.Min(newRate, 10));
        try { if (voice != null) type!.InvokeMember("Rate", BindingFlags.SetProperty, null, voice, new object[] { rate }); }
        catch { voice = null; }
    }

    private bool Ensure()
    {
        if (voice != null) return true;
        type ??= Type.GetTypeFromProgID("SAPI.SpVoice");
        if (type == null) return false;
        voice = Activator.CreateInstance(type);
        if (voice == null) return false;
        // A newly created voice gets the stored rate, since SetRate only reaches a voice that
        // already exists.
        type.InvokeMember("Rate", BindingFlags.SetProperty, null, voice, new object[] { rate });
        return true;
    }

    public bool Speak(string text, bool interrupt)
    {
        try
        {
            if (!Ensure()) return false;
            var flags = Async | IsNotXml | (interrupt ? PurgeBeforeSpeak : 0);
            type!.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice, new object[] { text, flags });
            return true;
        }
        catch
        {
            voice = null;
            return false;
        }
    }

    public void Stop()
    {
        // Speaking an empty string with the purge flag clears queued speech.
        try { if (Ensure()) type!.InvokeMember("Speak", BindingFlags.InvokeMethod, null, voice, new object[] { "", Async | PurgeBeforeSpeak }); }
        catch { voice = null; }
    }
}

/// <summary>
/// Everything outgoing goes through here: the first available of the chosen
/// voices, falling back to the Windows voice if that fails, and every line
/// logged when logging is on.
/// </summary>
public sealed class Speaker : IDisposable
{
    private readonly AppSettings settings;
    private readonly UiaOutput uia;
    private readonly JawsOutput jaws = new();
    private readonly NvdaOutput nvda = new();
    private readonly SapiOutput sapi = new();
    private ISpeechOutput? current;
    private DateTime checkedAt;

    /// <summary>Set to write every spoken line here, for the test harness.</summary>
    public TextWriter? Log { get; set; }

    /// <summary>When set, nothing is spoken but lines are still logged.</summary>
    public bool Silent { get; set; }

    public Speaker(AppSettings settings, Control host)
    {
        this.settings = settings;
        uia = new UiaOutput(host);
        sapi.SetRate(settings.WindowsVoiceRate);
    }

    public void SettingsChanged()
    {
        sapi.SetRate(settings.WindowsVoiceRate);
        // Also drops the three-second cache, so the next Pick uses the new choice at once.
        current = null; // reconsider the speaker next time
    }

    /// <summary>The speaker actually used, for the settings dialog to report.</summary>
    public string CurrentName => Pick().Name;

    private ISpeechOutput Pick()
    {
        // Screen readers rarely start or stop, so the choice is remade at most
        // every few seconds rather than on every line.
        if (current != null && DateTime.UtcNow - checkedAt < TimeSpan.FromSeconds(3)) return current;
        checkedAt = DateTime.UtcNow;
        current = settings.SpeakWith switch
        {
            "JAWS" => jaws,
            "NVDA" => nvda.Available() ? nvda : uia,
            "WindowsVoice" => sapi,
            _ => JawsOutput.IsRunning() ? jaws
               : NvdaOutput.IsRunning() ? nvda.Available() ? nvda : uia
               : sapi
        };
        return current;
    }

    public void Say(string text, bool interrupt)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // In silent mode Pick is never called, so no screen reader is looked up.
        var output = Silent ? null : Pick();
        // Newlines are logged as " | " so that each spoken line is a single log line.
        Log?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{(Silent ? "silent" : output!.Name)}{(interrupt ? ", interrupt" : "")}] {text.Replace("\n", " | ")}");
        Log?.Flush();
        if (output == null) return;
        // On failure the Windows voice takes over and stays for three seconds before the choice is
        // tried again.
        if (!output.Speak(text, interrupt) && output != sapi)
        {
            current = sapi;
            checkedAt = DateTime.UtcNow;
            sapi.Speak(text, interrupt);
        }
    }

    public void Stop()
    {
        Log?.WriteLine("[stop]");
        if (!Silent) Pick().Stop();
    }

    public void Dispose()
    {
        // Stops only the Windows voice, whose speech runs asynchronously.
        if (!Silent) sapi.Stop();
        Log?.Dispose();
    }
}
