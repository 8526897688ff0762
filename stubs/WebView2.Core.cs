// Sustituto de WebView2 (Microsoft.Web.WebView2.Core): el navegador Edge empotrado no corre con
// Mono. Sólo los tipos y miembros que llaman Ventana y PuenteDeImpresion. La «página» es su texto,
// bajado con HttpClient; lo que la página mandaría con postMessage se escribe a mano en el control
// (WebView2.WinForms.cs) y llega como WebMessageReceived; PrintAsync imprime ese texto en silencio
// con PrintDocument.
using System.Drawing;
using System.Drawing.Printing;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2PrintOrientation { Portrait, Landscape }

public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

public sealed class CoreWebView2Environment
{
    /// <summary>Crea la carpeta de datos; aquí no hay navegador que arrancar.</summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? carpetaDelNavegador, string carpetaDeDatos)
    {
        Directory.CreateDirectory(carpetaDeDatos);
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2PrintSettings CreatePrintSettings() => new();
}

public sealed class CoreWebView2Settings
{
    public bool AreDevToolsEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
}

/// <summary>Medidas en pulgadas, como las pide WebView2.</summary>
public sealed class CoreWebView2PrintSettings
{
    public string PrinterName { get; set; } = "";
    public int Copies { get; set; } = 1;
    public CoreWebView2PrintOrientation Orientation { get; set; }
    public double PageWidth { get; set; }
    public double PageHeight { get; set; }
    public double MarginLeft { get; set; }
    public double MarginRight { get; set; }
    public double MarginTop { get; set; }
    public double MarginBottom { get; set; }
    public bool ShouldPrintHeaderAndFooter { get; set; }
    public bool ShouldPrintBackgrounds { get; set; }
}

public sealed class CoreWebView2WebMessageReceivedEventArgs(string fuente, string json) : EventArgs
{
    public string Source { get; } = fuente;
    public string WebMessageAsJson { get; } = json;
}

public sealed class CoreWebView2NewWindowRequestedEventArgs(string direccion) : EventArgs
{
    public string Uri { get; } = direccion;
    public bool Handled { get; set; }
}

public sealed class CoreWebView2(CoreWebView2Environment entorno, Action<string> mostrar, Action<string> contestar)
{
    private string _direccion = "about:blank", _texto = "";

    public CoreWebView2Environment Environment { get; } = entorno;
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    /// <summary>Abre la dirección y muestra el texto de la página.</summary>
    public async void Navigate(string direccion)
    {
        _direccion = direccion;
        try
        {
            using var http = new HttpClient();
            _texto = await http.GetStringAsync(direccion);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            _texto = "No se pudo abrir " + direccion + ": " + ex.Message;
        }
        mostrar(_texto);
    }

    public void PostWebMessageAsJson(string json) => contestar(json);

    /// <summary>Lo que la página mandaría con chrome.webview.postMessage.</summary>
    internal void Mandar(string json) => WebMessageReceived?.Invoke(this, new(_direccion, json));

    /// <summary>Un enlace que la página pide abrir en otra ventana.</summary>
    internal void PedirVentana(string direccion) => NewWindowRequested?.Invoke(this, new(direccion));

    /// <summary>Imprime el texto de la página sin diálogo en la impresora de los ajustes.</summary>
    public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings ajustes) => Task.Run(() =>
    {
        var documento = new PrintDocument { PrintController = new StandardPrintController() };
        documento.PrinterSettings.PrinterName = ajustes.PrinterName;
        if (!documento.PrinterSettings.IsValid) return CoreWebView2PrintStatus.PrinterUnavailable;
        documento.PrinterSettings.Copies = (short)ajustes.Copies;
        var pagina = documento.DefaultPageSettings;
        pagina.Landscape = ajustes.Orientation == CoreWebView2PrintOrientation.Landscape;
        pagina.PaperSize = new PaperSize("weldeRen", Centesimas(ajustes.PageWidth), Centesimas(ajustes.PageHeight));
        pagina.Margins = new Margins(Centesimas(ajustes.MarginLeft), Centesimas(ajustes.MarginRight),
                                     Centesimas(ajustes.MarginTop), Centesimas(ajustes.MarginBottom));
        var texto = _texto;
        documento.PrintPage += (_, e) => e.Graphics.DrawString(texto, SystemFonts.DefaultFont, Brushes.Black, e.MarginBounds);
        try
        {
            documento.Print();
            return CoreWebView2PrintStatus.Succeeded;
        }
        catch (Exception)
        {
            return CoreWebView2PrintStatus.OtherError;
        }
    });

    /// <summary>PrintDocument mide en centésimas de pulgada.</summary>
    private static int Centesimas(double pulgadas) => (int)Math.Round(pulgadas * 100);
}
