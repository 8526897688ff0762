// Sustituto de WebView2 (Microsoft.Web.WebView2.WinForms): el control de Edge no corre con Mono.
// Muestra el texto de la página abierta; abajo, una caja para escribir lo que la página mandaría
// (se manda con su botón como WebMessageReceived), otra para un enlace «en ventana nueva»
// (NewWindowRequested) y la lista de respuestas de PostWebMessageAsJson, una por renglón.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : Control
{
    private readonly TextBox _pagina = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill };
    private readonly TextBox _mensaje = new() { Dock = DockStyle.Fill };
    private readonly TextBox _enlace = new() { Dock = DockStyle.Fill };

    /// <summary>Las respuestas al «JavaScript» de la página, una por renglón.</summary>
    internal readonly ListBox Respuestas = new() { Dock = DockStyle.Bottom, Height = 150 };

    public WebView2()
    {
        Controls.Add(_pagina);
        Controls.Add(Respuestas);
        Controls.Add(Fila(_mensaje, "Mandar como la página", () => CoreWebView2?.Mandar(_mensaje.Text)));
        Controls.Add(Fila(_enlace, "Abrir en ventana nueva", () => CoreWebView2?.PedirVentana(_enlace.Text)));
    }

    public CoreWebView2 CoreWebView2 { get; private set; } = null!;

    public Task EnsureCoreWebView2Async(CoreWebView2Environment entorno)
    {
        CoreWebView2 ??= new CoreWebView2(entorno, texto => EnSuHilo(() => _pagina.Text = texto),
                                          json => EnSuHilo(() => Respuestas.Items.Add(json)));
        return Task.CompletedTask;
    }

    private static Panel Fila(TextBox caja, string texto, Action accion)
    {
        var boton = new Button { Text = texto, Dock = DockStyle.Right, Width = 200 };
        boton.Click += (_, _) => accion();
        var fila = new Panel { Dock = DockStyle.Bottom, Height = 28 };
        fila.Controls.Add(caja);
        fila.Controls.Add(boton);
        return fila;
    }

    private void EnSuHilo(Action accion)
    {
        if (InvokeRequired) BeginInvoke(accion);
        else accion();
    }
}
