// Sustituto de la central de weldeRen (otro programa, que no está aquí). Escucha en la dirección
// que le dan y contesta «GET /api/encuentrame» con su nombre y los 4 últimos de su licencia; a
// cualquier otra dirección, con una página pequeña que la nombra.
// Uso: mono Central.exe http://192.168.77.10:8790/ "Farmacia Norte" 2A94
using System.Net;
using System.Text;
using System.Text.Json;

namespace WeldeRen.Central;

public static class Central
{
    public static void Main(string[] args)
    {
        using var escucha = Escuchar(args[0], args[1], args[2]);
        Console.WriteLine($"«{args[1]}» escucha en {args[0]}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Empieza a contestar en <paramref name="prefijo"/> (termina en «/»); para al cerrarlo.</summary>
    public static HttpListener Escuchar(string prefijo, string nombre, string licencia4)
    {
        var encuentrame = JsonSerializer.Serialize(new { nombre, licencia4 = licencia4.ToUpperInvariant() });
        var pagina = $"<html><body><h1>{WebUtility.HtmlEncode(nombre)}</h1><p>La central de weldeRen.</p></body></html>";
        return Escuchar(prefijo, ruta => ruta == "/api/encuentrame" ? ("application/json", encuentrame) : ("text/html; charset=utf-8", pagina));
    }

    /// <summary>Contesta cada pedido con el tipo y el texto que da <paramref name="contestar"/> para su ruta.</summary>
    public static HttpListener Escuchar(string prefijo, Func<string, (string Tipo, string Texto)> contestar)
    {
        var escucha = new HttpListener();
        escucha.Prefixes.Add(prefijo);
        escucha.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                HttpListenerContext pedido;
                try { pedido = await escucha.GetContextAsync(); }
                catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }   // la cerraron
                var (tipo, texto) = contestar(pedido.Request.Url.AbsolutePath);
                var cuerpo = Encoding.UTF8.GetBytes(texto);
                pedido.Response.ContentType = tipo;
                pedido.Response.OutputStream.Write(cuerpo, 0, cuerpo.Length);
                pedido.Response.Close();
            }
        });
        return escucha;
    }
}
