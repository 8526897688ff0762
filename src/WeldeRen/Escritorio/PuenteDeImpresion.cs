using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;

namespace WeldeRen.Escritorio;

/// <summary>
/// Le responde a la pantalla de weldeRen cuando quiere imprimir en silencio o averiguar qué
/// impresoras hay.
/// </summary>
/// <remarks>
/// <para>
/// La pantalla pide por mensaje (<c>chrome.webview.postMessage</c>) y aquí se contesta
/// con <c>PostWebMessageAsJson</c>.
/// </para>
/// <para>
/// <b>Por qué no basta con <c>window.print()</c>:</b> mandaba la imagen a la impresora
/// que Windows marcaba como POR DEFECTO —que casi nunca era la del ticket— y, de paso,
/// aparecía el cuadro de diálogo, que atasca el punto de venta.
/// </para>
/// </remarks>
internal sealed class PuenteDeImpresion
{
    /// <summary>Qué versión del trato entiende este puente.</summary>
    public const int Version = 1;

    private readonly CoreWebView2 _web;
    private readonly Uri _origen;
    private readonly string _ruta;

    public PuenteDeImpresion(CoreWebView2 web, string direccionDeLaCentral,
        string? rutaDeConfig = null)
    {
        _web = web;
        _origen = new Uri(direccionDeLaCentral);
        _ruta = rutaDeConfig ?? RutaPorOmision;
    }

    /// <summary>Donde guarda cada terminal su elección: en la carpeta propia de quien la hizo.</summary>
    public static string RutaPorOmision =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldeRen", "impresoras.json");

    public void Conectar()
    {
        _web.WebMessageReceived += async (_, e) => await Recibir(e);
    }

    private async Task Recibir(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Messages whose source is not the central get no reply at all.
        if (!ImpresionLocal.EsDeLaCentral(e.Source, _origen)) return; // sólo del servidor

        // The id is declared outside the try so the error reply still carries it. A missing or
        // non-integer id is answered as 0.
        long id = 0;
        try
        {
            using var documento = JsonDocument.Parse(e.WebMessageAsJson);
            var msg = documento.RootElement;
            // Valid JSON that is not an object, such as "5" or "[]", is dropped without a reply.
            // Every other request gets exactly one answer, either here or in the catch.
            if (msg.ValueKind != JsonValueKind.Object) return; // si recibimos algo que no es un pedido

            id = msg.TryGetProperty("id", out var idNode) && idNode.TryGetInt64(out var v) ? v : 0;
            var op = msg.TryGetProperty("op", out var opNode) ? opNode.GetString() ?? "" : "";

            Responder(id, await Atender(op, msg));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            Responder(id, new() { ["ok"] = false, ["error"] = ex.Message });
        }
    }

    private void Responder(long id, Dictionary<string, object?> cuerpo)
    {
        cuerpo["id"] = id;
        // Web defaults write nested objects, such as the saved config, with camelCase property
        // names. The dictionary keys go out exactly as written.
        _web.PostWebMessageAsJson(JsonSerializer.Serialize(cuerpo, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    // ============================ las órdenes ============================

    private static string[] Instaladas() => PrinterSettings.InstalledPrinters.Cast<string>().ToArray();

    private async Task<Dictionary<string, object?>> Atender(string op, JsonElement pedido)
    {
        // Web defaults make property names case-insensitive when the config is read.
        var opciones = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        switch (op)
        {
            case "hola":
                return new() { ["ok"] = true, ["version"] = Version };

            case "impresoras":
            {
                string? predeterminada;
                // If this throws InvalidPrinterException, the default is answered as "" instead of
                // failing the whole request.
                try { predeterminada = new PrinterSettings().PrinterName; }
                catch (InvalidPrinterException) { predeterminada = ""; }

                return new() { ["ok"] = true, ["impresoras"] = Instaladas(), ["predeterminada"] = predeterminada };
            }

            case "leer":
                return new() { ["ok"] = true, ["config"] = ImpresionLocal.Cargar(_ruta) };

            case "guardar":
            {
                // A request without "config" throws here, and the caller answers it as an error.
                var nueva = ImpresionLocal.Revisar(pedido.GetProperty("config").Deserialize<ConfigDeImpresoras>(opciones));

                // Una impresora que antes estaba y ya no: no se escoge una que no existe.
                var hay = Instaladas();
                // An empty name means no printer chosen and is accepted. Names are compared
                // ignoring case.
                foreach (var nombre in new[] { nueva.Ticket.Impresora, nueva.Hoja.Impresora })
                    if (nombre != "" && !hay.Contains(nombre, StringComparer.OrdinalIgnoreCase))
                        return new() { ["ok"] = false, ["error"] = $"Windows no tiene una impresora llamada «{nombre}»." };

                // The file is written only after both names pass the check, so a rejected config
                // changes nothing on disk.
                ImpresionLocal.Guardar(_ruta, nueva);
                return new() { ["ok"] = true, ["config"] = nueva };
            }

            case "ajustes":
            {
                var (tipo, alto) = Pedido(pedido);
                return new()
                {
                    ["ok"] = true,
                    ["ajustes"] = ImpresionLocal.Calcular(tipo, ImpresionLocal.Cargar(_ruta), alto),
                };
            }

            case "imprimir":
            {
                var (tipo, alto) = Pedido(pedido);
                var elegido = ImpresionLocal.Calcular(tipo, ImpresionLocal.Cargar(_ruta), alto);
                // No usable settings come back for this kind of print, so nothing is sent.
                if (elegido is null)
                    return new() { ["ok"] = false, ["error"] = "No hay impresora escogida para eso." };

                // Una impresora que ya no está (apagada, se colgó el programa) no se manda:
                // el trabajo se quedaría atorado en la cola.
                if (!Instaladas().Contains(elegido.Impresora, StringComparer.OrdinalIgnoreCase))
                    return new() { ["ok"] = false, ["error"] = $"La impresora «{elegido.Impresora}» ya no está en Windows." };

                // Any status other than these two, including one added later, falls through to the
                // generic error.
                return await Imprimir(elegido) switch
                {
                    CoreWebView2PrintStatus.PrinterUnavailable => new() { ["ok"] = false, ["error"] = $"La impresora «{elegido.Impresora}» no está disponible (¿apagada o desconectada?)." },
                    CoreWebView2PrintStatus.Succeeded => new() { ["ok"] = true },
                    _ => new() { ["ok"] = false, ["error"] = $"Windows no pudo imprimir en «{elegido.Impresora}»." },
                };
            }

            default:
                return new() { ["ok"] = false, ["error"] = "No conozco esa orden." };
        }
    }

    /// <summary>
    /// A missing "tipo" becomes "". "altoPx" counts only when it is a JSON number, so the string
    /// "300" gives null.
    /// </summary>
    private static (string tipo, double? altoPx) Pedido(JsonElement pedido) => (
        pedido.TryGetProperty("tipo", out var t) ? t.GetString() ?? "" : "",
        pedido.TryGetProperty("altoPx", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDouble() : null);

    private async Task<CoreWebView2PrintStatus> Imprimir(AjustesDeImpresion a) =>
        await _web.PrintAsync(ArmarAjustes(_web.Environment, a));

    /// <summary>Los ajustes de impresión de WebView2 con lo calculado (separado para probarlo).</summary>
    internal static CoreWebView2PrintSettings ArmarAjustes(CoreWebView2Environment entorno, AjustesDeImpresion a)
    {
        var ajustes = entorno.CreatePrintSettings();
        ajustes.PrinterName = a.Impresora;
        ajustes.Copies = a.Copias;
        ajustes.Orientation = a.Horizontal ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
        // All sizes are in inches, and a single margin value is applied to all four sides.
        ajustes.PageWidth = a.AnchoPulgadas;
        ajustes.PageHeight = a.AltoPulgadas;
        ajustes.MarginLeft = a.MargenPulgadas;
        ajustes.MarginRight = a.MargenPulgadas;
        ajustes.MarginTop = a.MargenPulgadas;
        ajustes.MarginBottom = a.MargenPulgadas;
        // Sin encabezado ni pie con la dirección y la fecha: estorban en un ticket.
        ajustes.ShouldPrintHeaderAndFooter = false;
        ajustes.ShouldPrintBackgrounds = false;
        return ajustes;
    }
}
