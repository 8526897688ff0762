// Sustituto: Windows Forms de Mono (y el de .NET Framework 4.8) no tiene HighDpiMode ni
// Application.SetHighDpiMode, que sólo trae Windows Forms de .NET 6 o más nuevo. Aquí no hay DPI
// por monitor que escoger: la llamada se acepta y no cambia nada.
namespace System.Windows.Forms;

public enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

public static class ExtensionesDeApplication
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode modo) => false;
    }
}
