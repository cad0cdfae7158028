using System.Text;

namespace AccessibleTelnet;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Registers the code pages that .NET 8 leaves out by default, so encodings beyond UTF-8
        // and Latin-1 can be looked up.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm(AppSettings.Load(), StartOptions.Parse(args)));
    }
}

/// <summary>What .NET 6 and later generate for Windows Forms, in the parts .NET Framework has.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
