/// <summary>
/// Applies process-wide Windows Forms display defaults: visual styles, GDI+ text rendering turned
/// off, and per-monitor DPI awareness.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // This must run before any window is created, or Windows Forms throws
        // InvalidOperationException.
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
    }
}
