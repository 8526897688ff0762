using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Web.WebView2.WinForms;

// Windows Forms y las colas de impresión no se comparten bien entre pruebas a la vez.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WeldeRen.Escritorio.Pruebas;

internal static class Ayuda
{
    // xunit cambia de hilo entre pruebas: sin esto, lo que sigue a un await esperaría al hilo de
    // una ventana de otra prueba, que ya nadie atiende.
    static Ayuda() => WindowsFormsSynchronizationContext.AutoInstall = false;

    /// <summary>Una central de prueba en 127.0.0.1, en un puerto libre: su dirección, sin «/».</summary>
    internal static string AbrirCentral(string nombre, string licencia4)
    {
        var direccion = "http://127.0.0.1:" + PuertoLibre();
        WeldeRen.Central.Central.Escuchar(direccion + "/", nombre, licencia4);
        return direccion;
    }

    /// <summary>Otra computadora en 127.0.0.1 que contesta <paramref name="json"/> a todo: su dirección.</summary>
    internal static string AbrirOtra(string json)
    {
        var direccion = "http://127.0.0.1:" + PuertoLibre();
        WeldeRen.Central.Central.Escuchar(direccion + "/", _ => ("application/json", json));
        return direccion;
    }

    internal static int PuertoLibre()
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    /// <summary>Manda <paramref name="json"/> como la página y espera la respuesta; null si no llega.</summary>
    internal static JsonElement? Pedir(WebView2 vista, string json, int segundos = 10)
    {
        int antes = vista.Respuestas.Items.Count;
        vista.CoreWebView2.Mandar(json);
        var hasta = DateTime.Now.AddSeconds(segundos);
        while (vista.Respuestas.Items.Count == antes && DateTime.Now < hasta)
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return vista.Respuestas.Items.Count == antes ? null : JsonDocument.Parse((string)vista.Respuestas.Items[antes]).RootElement;
    }
}
