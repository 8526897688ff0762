using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;

namespace WeldeRen.Escritorio;

/// <summary>
/// Encontrar el servidor de weldeRen en la red de donde lo abrieron, sin depender del nombre de
/// la computadora, del DHCP ni del DNS: la terminal le PREGUNTA a cada computadora de su red
/// (local) por «/api/encuentrame», y se queda con la que contesta «soy un servidor de weldeRen».
/// </summary>
internal static class BuscadorDeServidor
{
    /// <summary>Los puertos donde puede estar weldeRen: 8790 es el de siempre; 8791, el que se
    /// abrió para que otras cajas lo encuentren.</summary>
    internal static readonly int[] Puertos = new[] { 8790, 8791 };

    /// <summary>Los 4 últimos dígitos/letras de una licencia, en mayúsculas.
    /// «0000 0000 0003 2A94» → «2A94»; también sirve si ya escribieron «2A94» solo.
    /// Vacío si no hay al menos 4.</summary>
    internal static string Ultimos4(string escrito)
    {
        // Only letters and digits survive, so spaces and dashes are ignored: "0000-0000-0003-2a94"
        // becomes "0000000000032A94", and the result is "2A94". Upper case matches the server's
        // licencia4, which is also upper-cased.
        string limpio = new string((escrito ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return limpio.Length >= 4 ? limpio[^4..] : "";
    }

    /// <summary>Lo que escribieron a mano como si fuera una dirección: «2900a» → «http://2900a»,
    /// «/2900alter/» → «http://2900alter». Sin puerto escrito, da los dos puertos posibles del mismo
    /// nombre. Vacío si no tiene pies ni cabeza.</summary>
    internal static IReadOnlyList<string> DireccionesEscritas(string escrito)
    {
        string s = (escrito ?? "").Trim().Trim('.', '/', ' ', ',', ';').ToLowerInvariant();
        if (s == "") return Array.Empty<string>();
        // Without a scheme, a bare name would not parse as an absolute URI with that name as host.
        if (!s.StartsWith("http://", StringComparison.Ordinal) && !s.StartsWith("https://", StringComparison.Ordinal)) s = "http://" + s;
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Host == "" || (u.Scheme != "http" && u.Scheme != "https"))
            return Array.Empty<string>();
        string autoridad = u.GetLeftPart(UriPartial.Authority);   // http://servidor[:puerto], sin la «/» del final
        // IsDefaultPort is also true for an explicit ":80" on http or ":443" on https, so those
        // expand to both ports too. The typed scheme is kept.
        return u.IsDefaultPort
            ? Puertos.Select(p => $"{u.Scheme}://{u.Host}:{p}").ToList()   // puerto no escrito: el nuestro de siempre o el de las cajas
            : new List<string> { autoridad };                              // puerto escrito: se respeta tal cual
    }

    /// <summary>Las redes que esta computadora puede alcanzar: los tres primeros números de la
    /// dirección IPv4 de cada tarjeta de red activa (sin la de bucle ni las 169.x).</summary>
    internal static IReadOnlyList<string> RedesLocales()
    {
        var redes = new List<string>();
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var ip in nic.GetIPProperties().UnicastAddresses)
                {
                    if (ip.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    var p = ip.Address.ToString().Split('.');
                    // Each network is taken as the first three numbers, whatever the adapter's
                    // real mask is.
                    if (p.Length != 4 || p[0] == "169") continue;   // 169.x = «no hay red»
                    redes.Add($"{p[0]}.{p[1]}.{p[2]}");
                }
            }
        }
        catch (Exception ex) when (ex is NetworkInformationException or InvalidOperationException)
        { /* sin tarjetas visibles: no hay red que revisar */ }
        // Two adapters on the same three-number network would otherwise scan it twice.
        return redes.Distinct().ToList();
    }

    /// <summary>Todas las direcciones que se le preguntan: cada computadora de cada red, en cada
    /// puerto; en una red normal da 508 direcciones.</summary>
    internal static IEnumerable<string> Direcciones(IEnumerable<string> redes) =>
        redes.SelectMany(r => Enumerable.Range(1, 254)
                                        .SelectMany(h => Puertos.Select(p => $"http://{r}.{h}:{p}")));

    /// <summary>¿Qué es la computadora de esta dirección? Soy un servidor de weldeRen, o no.</summary>
    internal static async Task<ServidorEncontrado?> Preguntar(HttpClient http, string direccion, CancellationToken parar)
    {
        // The HttpClient timeout shows up as TaskCanceledException and a stopped scan as
        // OperationCanceledException; both end as null. So does JSON that is not an object or
        // has a field that is not a string (InvalidOperationException).
        try
        {
            using var respuesta = await http.GetAsync(direccion + "/api/encuentrame", parar);
            if (!respuesta.IsSuccessStatusCode) return null;
            using var json = JsonDocument.Parse(await respuesta.Content.ReadAsStringAsync(parar));
            var nombre = json.RootElement.TryGetProperty("nombre", out var nom) ? nom.GetString() ?? "" : "";
            var licencia4 = json.RootElement.TryGetProperty("licencia4", out var l) ? (l.GetString() ?? "").ToUpperInvariant() : "";
            return new ServidorEncontrado(direccion, nombre, licencia4);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or OperationCanceledException or InvalidOperationException)
        { return null; }   // no hay nadie, o no contestó a tiempo, o no es un servidor de weldeRen
    }

    /// <summary>Recorre una red entera preguntando. Si piden una licencia, para en cuanto aparece
    /// el servidor de esa licencia (el resto deja de preguntarse); sin licencia, junta TODOS y el
    /// llamador decide (varias computadoras de weldeRen y varias farmacias pueden convivir).</summary>
    internal static async Task<List<ServidorEncontrado>> Buscar(string licencia4, IEnumerable<string> direcciones,
                                                                CancellationToken parar,
                                                                Action<int, int>? avance = null)
    {
        // With 128 at a time, 508 silent hosts take about 4 rounds × 0.7 s ≈ 2.8 s.
        using var http = new HttpClient { Timeout = TimeSpan.FromMilliseconds(700) };
        // Listed once so the progress total and the tasks come from the same sequence.
        var lista = direcciones.ToList();
        var buenos = new List<ServidorEncontrado>();
        using var cupo = new SemaphoreSlim(128);   // ~128 preguntas a la vez, no miles de golpe
        // Cancelling this stops the scan when a match appears without cancelling the caller's
        // token.
        using var basta = CancellationTokenSource.CreateLinkedTokenSource(parar);
        int hechas = 0;
        var tareas = lista.Select(async d =>
        {
            // A task cancelled while waiting never took a slot, so it returns without Release. It
            // is also not counted, so progress can stop below the total.
            try { await cupo.WaitAsync(basta.Token); }
            catch (OperationCanceledException) { return; }
            try
            {
                var s = await Preguntar(http, d, basta.Token);
                if (s != null && (licencia4 == "" || s.Licencia4 == licencia4))
                {
                    // Tasks finish on pool threads at the same time.
                    lock (buenos) buenos.Add(s);
                    // A request finishing at the same moment can still add, so more than one match
                    // may be returned.
                    if (licencia4 != "") basta.Cancel();
                }
            }
            finally
            {
                cupo.Release();
                // avance runs on pool threads, not the UI thread.
                avance?.Invoke(Interlocked.Increment(ref hechas), lista.Count);
            }
        }).ToList();
        try { await Task.WhenAll(tareas); }
        catch (OperationCanceledException) { }   // o lo paró la persona
        // The list is in reply order, not address order.
        return buenos;
    }
}
