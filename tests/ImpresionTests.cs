/*
 * Drives the printing bridge as a page would: Puente builds a view, hooks a PuenteDeImpresion to
 * it and opens a page, then Ayuda.Pedir sends a JSON order and waits for the reply line. The tests
 * cover what the bridge answers to the central's page, and what it doesn't answer to any other
 * page. They also check the ImpresionLocal rules it relies on, and how settings become inches. Any
 * test that sends a print order needs the queues "Tickets" and "Hojas" installed on the machine.
 */
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WeldeRen.Escritorio.Pruebas;

/// <summary>La ventana, el puente de impresión y las reglas de ImpresionLocal.</summary>
public sealed class ImpresionTests : IDisposable
{
    /// <summary>
    /// Opened once and shared by every test in the class, on a free loopback port; nothing closes
    /// it, so it lives until the test run ends.
    /// </summary>
    private static readonly string Central = Ayuda.AbrirCentral("Farmacia Norte", "2A94");
    /// <summary>
    /// xunit builds a new instance per test, so each test gets its own folder and impresoras.json
    /// and no test sees another's saved config.
    /// </summary>
    private readonly string _carpeta = Path.Combine(Path.GetTempPath(), "weldeRen-" + Guid.NewGuid().ToString("N"));
    private string Ruta => Path.Combine(_carpeta, "impresoras.json");

    public void Dispose()
    {
        // Tests that only call ImpresionLocal rules never create the folder, hence the check.
        if (Directory.Exists(_carpeta)) Directory.Delete(_carpeta, true);
    }

    /// <summary>Un puente conectado a la central de prueba, con la página abierta en <paramref name="pagina"/>.</summary>
    private WebView2 Puente(string? pagina = null)
    {
        var vista = new WebView2();
        // CreateAsync here returns an already finished task, so Result doesn't block; it also
        // creates the folder that holds impresoras.json.
        vista.EnsureCoreWebView2Async(CoreWebView2Environment.CreateAsync(null, _carpeta).Result);
        new PuenteDeImpresion(vista.CoreWebView2, Central, Ruta).Conectar();
        // Navigate stores the address before its first await, so the Source of a message sent
        // right after is already this address, even before the page text arrives.
        vista.CoreWebView2.Navigate(pagina ?? Central);
        return vista;
    }

    private static string Error(JsonElement? r)
    {
        // Every refusal must carry ok false; the text is returned so callers can check what was
        // said.
        Assert.False(r!.Value.GetProperty("ok").GetBoolean());
        return r.Value.GetProperty("error").GetString()!;
    }

    [Fact]
    public void LaVentanaAbreLaCentralYElPuenteLeContesta()
    {
        using var ventana = new Ventana(Central, "prueba");
        ventana.Show();
        var vista = ventana.Controls.OfType<WebView2>().Single();

        var r = Ayuda.Pedir(vista, """{"id":1,"op":"hola"}""");

        // The reply must echo the request id, which is how the page pairs answers with its orders.
        Assert.Equal(1, r!.Value.GetProperty("id").GetInt64());
        Assert.True(r.Value.GetProperty("ok").GetBoolean());
        Assert.Equal(PuenteDeImpresion.Version, r.Value.GetProperty("version").GetInt32());
    }

    [Fact]
    public void ImpresorasDaLasColasInstaladas()
    {
        var r = Ayuda.Pedir(Puente(), """{"id":2,"op":"impresoras"}""")!.Value;

        var nombres = r.GetProperty("impresoras").EnumerateArray().Select(i => i.GetString()).ToList();
        Assert.Contains("Tickets", nombres);
        Assert.Contains("Hojas", nombres);
        Assert.Equal(JsonValueKind.String, r.GetProperty("predeterminada").ValueKind);
    }

    [Fact]
    public void GuardarYLeerLaConfigYRechazarUnaImpresoraQueNoEsta()
    {
        var vista = Puente();
        // With no impresoras.json yet, leer must answer the default ticket width of 80 mm.
        Assert.Equal(80, Ayuda.Pedir(vista, """{"id":3,"op":"leer"}""")!.Value.GetProperty("config").GetProperty("ticket").GetProperty("anchoMm").GetInt32());

        var guardada = Ayuda.Pedir(vista, """{"id":4,"op":"guardar","config":{"ticket":{"impresora":"Tickets","anchoMm":58,"copias":2},"hoja":{"impresora":"Hojas"}}}""");
        Assert.True(guardada!.Value.GetProperty("ok").GetBoolean());
        // Kept so the rejected save below can be shown to leave the file untouched.
        var antes = File.ReadAllText(Ruta);

        Assert.Contains("NoExiste", Error(Ayuda.Pedir(vista, """{"id":5,"op":"guardar","config":{"ticket":{"impresora":"NoExiste"}}}""")));
        Assert.Equal(antes, File.ReadAllText(Ruta));

        // After the refused save, leer must still give the values of the first save, copies 2 and
        // 58 mm included.
        var ticket = Ayuda.Pedir(vista, """{"id":6,"op":"leer"}""")!.Value.GetProperty("config").GetProperty("ticket");
        Assert.Equal("Tickets", ticket.GetProperty("impresora").GetString());
        Assert.Equal(58, ticket.GetProperty("anchoMm").GetInt32());
        Assert.Equal(2, ticket.GetProperty("copias").GetInt32());
    }

    [Fact]
    public void AjustesEImprimirUsanLaImpresoraEscogida()
    {
        ImpresionLocal.Guardar(Ruta, new ConfigDeImpresoras { Ticket = new ImpresoraDeTickets { Impresora = "Tickets" } });
        var vista = Puente();

        var ajustes = Ayuda.Pedir(vista, """{"id":7,"op":"ajustes","tipo":"ticket","altoPx":1000}""")!.Value.GetProperty("ajustes");
        Assert.Equal("Tickets", ajustes.GetProperty("impresora").GetString());
        // The test expects a page 1000 px high to become a 287 mm ticket.
        Assert.Equal(287, ajustes.GetProperty("altoMm").GetDouble());

        // Sixty seconds, because this one goes through the real print queue.
        var impreso = Ayuda.Pedir(vista, """{"id":8,"op":"imprimir","tipo":"ticket","altoPx":300}""", 60)!.Value;
        Assert.True(impreso.GetProperty("ok").GetBoolean());
        Assert.Equal(8, impreso.GetProperty("id").GetInt64());

        // Only the ticket printer was saved, so a sheet order must be refused.
        Assert.Contains("No hay impresora", Error(Ayuda.Pedir(vista, """{"id":9,"op":"imprimir","tipo":"hoja"}""")));
    }

    [Fact]
    public void OtraPaginaNoRecibeRespuesta()
    {
        // Nothing listens on that port, so the page stays on its error text; its address isn't the
        // central's, and one second is enough to show no reply comes.
        var vista = Puente("http://127.0.0.1:" + Ayuda.PuertoLibre());

        Assert.Null(Ayuda.Pedir(vista, """{"id":10,"op":"hola"}""", 1));
    }

    [Fact]
    public void OrdenDesconocidaYJsonRotoDanError()
    {
        var vista = Puente();

        var desconocida = Ayuda.Pedir(vista, """{"id":11,"op":"formatear"}""");
        Assert.Equal("No conozco esa orden.", Error(desconocida));
        Assert.Equal(11, desconocida!.Value.GetProperty("id").GetInt64());
        // Broken JSON must still get ok false; its id isn't checked, as it can't be read.
        Error(Ayuda.Pedir(vista, """{"id":12,"op":"""));
    }

    [Fact]
    public void RevisarDejaCadaCampoEnSuRango()
    {
        var c = ImpresionLocal.Revisar(new ConfigDeImpresoras
        {
            Ticket = new ImpresoraDeTickets { Impresora = " Tickets ", AnchoMm = 70, Copias = 9 },
            Hoja = new ImpresoraDeHojas { Tamano = "A4", Orientacion = "horizontal", Margenes = "ninguno" },
        });

        // A name padded with spaces is trimmed, an unknown width of 70 becomes 80, and 9 copies
        // are capped at MaximoDeCopias.
        Assert.Equal(("Tickets", 80, ImpresionLocal.MaximoDeCopias), (c.Ticket.Impresora, c.Ticket.AnchoMm, c.Ticket.Copias));
        // An unknown size such as A4 falls back to carta, while a valid orientation and margins
        // are kept.
        Assert.Equal(("carta", "horizontal", "ninguno"), (c.Hoja.Tamano, c.Hoja.Orientacion, c.Hoja.Margenes));
        // Zero copies is raised to one, and a null config gives the defaults, margins included.
        Assert.Equal(1, ImpresionLocal.Revisar(new ConfigDeImpresoras { Ticket = new ImpresoraDeTickets { Copias = 0 } }).Ticket.Copias);
        Assert.Equal("normales", ImpresionLocal.Revisar(null).Hoja.Margenes);
    }

    [Fact]
    public void CalcularDaElAltoDelTicketYElTamanoDeLaHoja()
    {
        var c = new ConfigDeImpresoras
        {
            Ticket = new ImpresoraDeTickets { Impresora = "Tickets" },
            Hoja = new ImpresoraDeHojas { Impresora = "Hojas", Tamano = "media-carta", Orientacion = "horizontal", Margenes = "angostos" },
        };

        Assert.Equal(287, ImpresionLocal.Calcular("ticket", c, 1000)!.AltoMm);
        // A NaN height must give 200 mm, and a tiny one of 10 px must give 40 mm.
        Assert.Equal(200, ImpresionLocal.Calcular("ticket", c, double.NaN)!.AltoMm);
        Assert.Equal(40, ImpresionLocal.Calcular("ticket", c, 10)!.AltoMm);
        var hoja = ImpresionLocal.Calcular("hoja", c, 5000)!;
        // Half letter stays 139.7 by 215.9 mm, with Horizontal carried apart; narrow margins are 5
        // mm.
        Assert.Equal((139.7, 215.9, 5.0, 1, true), (hoja.AnchoMm, hoja.AltoMm, hoja.MargenMm, hoja.Copias, hoja.Horizontal));
        // No printer for that type gives null, as does an unknown type.
        Assert.Null(ImpresionLocal.Calcular("hoja", new ConfigDeImpresoras()));
        Assert.Null(ImpresionLocal.Calcular("sobre", c));
    }

    [Fact]
    public void EsDeLaCentralComparaEsquemaMaquinaYPuerto()
    {
        var central = new Uri("https://central.example");

        // Host case, an explicit default port 443, the path and the query must not matter; a
        // different scheme, another port or text that isn't a URI must give false.
        Assert.True(ImpresionLocal.EsDeLaCentral("https://CENTRAL.example:443/ventas?x=1", central));
        Assert.False(ImpresionLocal.EsDeLaCentral("http://central.example", central));
        Assert.False(ImpresionLocal.EsDeLaCentral("https://central.example:8443", central));
        Assert.False(ImpresionLocal.EsDeLaCentral("no es una dirección", central));
    }

    [Fact]
    public void CargarUnArchivoRotoDaLosValoresDeSiempre()
    {
        Directory.CreateDirectory(_carpeta);
        File.WriteAllText(Ruta, "{ roto");

        // A file that isn't valid JSON must load as the defaults, with an empty printer name,
        // rather than throw.
        Assert.Equal("", ImpresionLocal.Cargar(Ruta).Ticket.Impresora);
    }

    [Fact]
    public async Task ArmarAjustesPasaTodoEnPulgadas()
    {
        var entorno = await CoreWebView2Environment.CreateAsync(null, _carpeta);
        // Only the orientation is set, so the size and margins are the defaults: letter with 10 mm
        // margins.
        var a = ImpresionLocal.Calcular("hoja", new ConfigDeImpresoras { Hoja = new ImpresoraDeHojas { Impresora = "Hojas", Orientacion = "horizontal" } })!;

        var ajustes = PuenteDeImpresion.ArmarAjustes(entorno, a);

        Assert.Equal(("Hojas", 1, CoreWebView2PrintOrientation.Landscape), (ajustes.PrinterName, ajustes.Copies, ajustes.Orientation));
        // Letter is 8.5 by 11 inches; each margin is 10 mm divided by MmPorPulgada.
        Assert.Equal(8.5, ajustes.PageWidth, 6);
        Assert.Equal(11, ajustes.PageHeight, 6);
        Assert.All(new[] { ajustes.MarginLeft, ajustes.MarginRight, ajustes.MarginTop, ajustes.MarginBottom }, m => Assert.Equal(10 / ImpresionLocal.MmPorPulgada, m, 6));
        Assert.False(ajustes.ShouldPrintHeaderAndFooter);
    }
}
