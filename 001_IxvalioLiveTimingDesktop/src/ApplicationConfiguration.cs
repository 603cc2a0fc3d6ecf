namespace Ixvalio.LiveTiming.Desktop;

/// <summary>
/// The application start-up settings that the Windows Forms SDK generates on .NET 6 and later,
/// written out for .NET Framework with the default settings.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
