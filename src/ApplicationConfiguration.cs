/// <summary>
/// Sets visual styles and the text rendering default before any form exists. Per-monitor DPI
/// comes from App.config, as .NET Framework takes it.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
