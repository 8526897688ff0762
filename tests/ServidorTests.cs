/*
 * Checks how the terminal finds its central: asking one address, searching many with or without a
 * licence, and parsing what the user types. It also checks the fingerprint used to pick the right
 * server on the shop's network and the files that remember the choice. Two loopback centrals with
 * different names and licences serve all tests, and each test gets its own folder. The last test
 * drives the first-run dialog that Program.Main shows when nothing is remembered.
 */
using System.Net.Http;

namespace WeldeRen.Escritorio.Pruebas;

/// <summary>Encontrar la central (sólo en 127.0.0.1), recordarla y la pantalla de la primera vez.</summary>
public sealed class ServidorTests : IDisposable
{
    /// <summary>
    /// Given in lower case on purpose: the central upper-cases it, so replies must come back as
    /// 2A94.
    /// </summary>
    private static readonly string Norte = Ayuda.AbrirCentral("Farmacia Norte", "2a94");
    private static readonly string Sur = Ayuda.AbrirCentral("Farmacia Sur", "7B31");
    /// <summary>
    /// Created here, so Dispose can delete it without checking.
    /// </summary>
    private readonly string _carpeta = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "weldeRen-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(_carpeta, true);

    [Fact]
    public async Task PreguntarReconoceUnServidorYNadaMas()
    {
        using var http = new HttpClient();

        Assert.Equal(new ServidorEncontrado(Norte, "Farmacia Norte", "2A94"), await BuscadorDeServidor.Preguntar(http, Norte, CancellationToken.None));
        // A port nobody listens on must give null, not an exception.
        Assert.Null(await BuscadorDeServidor.Preguntar(http, "http://127.0.0.1:" + Ayuda.PuertoLibre(), CancellationToken.None));
    }

    [Fact]
    public async Task BuscarConLicenciaDaSoloEseServidorYSinEllaTodos()
    {
        // Una que contesta JSON que no es un objeto se salta, sin tumbar la búsqueda.
        var direcciones = new[] { Norte, "http://127.0.0.1:" + Ayuda.PuertoLibre(), Ayuda.AbrirOtra("[]"), Sur };

        var conLicencia = await BuscadorDeServidor.Buscar("7B31", direcciones, CancellationToken.None);
        var todos = await BuscadorDeServidor.Buscar("", direcciones, CancellationToken.None);

        Assert.Equal(Sur, Assert.Single(conLicencia).Direccion);
        // Sorted, so the test doesn't depend on the order replies arrive in.
        Assert.Equal(new[] { "Farmacia Norte", "Farmacia Sur" }, todos.Select(s => s.Nombre).OrderBy(n => n));
    }

    [Fact]
    public void LoEscritoAManoYLaLicencia()
    {
        // A bare name is trimmed, stripped of slashes and lower-cased, and tried on ports 8790 and
        // 8791.
        Assert.Equal(new[] { "http://2900a:8790", "http://2900a:8791" }, BuscadorDeServidor.DireccionesEscritas(" /2900A/ "));
        // An explicit scheme and port are kept as one address, without the path.
        Assert.Equal(new[] { "https://10.0.0.5:9000" }, BuscadorDeServidor.DireccionesEscritas("https://10.0.0.5:9000/ventas"));
        Assert.Empty(BuscadorDeServidor.DireccionesEscritas(" ./ "));
        // The last four are upper-cased; with fewer usable characters the result is empty.
        Assert.Equal("2A94", BuscadorDeServidor.Ultimos4("0000-0000-0003-2a94"));
        Assert.Equal("", BuscadorDeServidor.Ultimos4("2a 9"));
    }

    [Fact]
    public void EscogerPrefiereLaRedDelLocalConLaMismaHuella()
    {
        // Built from a padded name and a lower-case licence, yet it must match the replies below.
        var huella = ServidorDeSiempre.Identidad(" Farmacia Norte ", "2a94");
        var hallados = new (string, string, string?)[]
        {
            ("http://26.1.1.1:8790", "Farmacia Norte", "2A94"),
            ("http://192.168.1.9:8790", "Farmacia Sur", "7B31"),
            ("http://192.168.1.7:8791", "Farmacia Norte", "2A94"),
        };

        // Two addresses match; the private 192.168 one wins over 26.1.1.1.
        Assert.Equal("http://192.168.1.7:8791", ServidorDeSiempre.Escoger(hallados, huella));
        // With only the non-private match left, it is still chosen.
        Assert.Equal("http://26.1.1.1:8790", ServidorDeSiempre.Escoger(hallados.Take(2), huella));
        Assert.Null(ServidorDeSiempre.Escoger(hallados, "Farmacia Centro|0001"));
        // An identity with an empty name and licence must match nothing.
        Assert.Null(ServidorDeSiempre.Escoger(hallados, "|"));
    }

    [Fact]
    public void EsRedDelLocalSoloConPuertaYRedPrivada()
    {
        Assert.True(ServidorDeSiempre.EsRedDelLocal("192.168.77", true));
        Assert.True(ServidorDeSiempre.EsRedDelLocal("172.31.0", true));
        // 172.32 falls outside the private 172.16–172.31 block; without a gateway even 10.x
        // doesn't count.
        Assert.False(ServidorDeSiempre.EsRedDelLocal("172.32.0", true));
        Assert.False(ServidorDeSiempre.EsRedDelLocal("26.1.1", true));
        Assert.False(ServidorDeSiempre.EsRedDelLocal("10.0.0", false));
    }

    [Fact]
    public void GuardaLaHuellaYLaDireccionConLaAnterior()
    {
        ServidorDeSiempre.GuardarIdentidad(_carpeta, "Farmacia Norte|2A94");
        ServidorDeSiempre.GuardarDireccion(_carpeta, Norte);
        // The second save moves the first address to servidor.txt.anterior.
        ServidorDeSiempre.GuardarDireccion(_carpeta, Sur);

        Assert.Equal("Farmacia Norte|2A94", ServidorDeSiempre.LeerIdentidad(_carpeta));
        Assert.Equal(Sur, File.ReadAllText(Path.Combine(_carpeta, "servidor.txt")));
        Assert.Equal(Norte, File.ReadAllText(Path.Combine(_carpeta, "servidor.txt.anterior")));
    }

    [Fact]
    public void ServidorApagaLaBusquedaYSaltarCierraSinDireccion()
    {
        using var primeraVez = new PrimeraVez();
        primeraVez.Show();
        var botones = primeraVez.Controls.OfType<Button>().ToDictionary(b => b.Text);
        Assert.False(botones["Entrar"].Enabled);

        // The first radio button is the «servidor» choice.
        primeraVez.Controls.OfType<RadioButton>().First().Checked = true;   // «servidor»
        Assert.False(botones["Buscar"].Enabled);
        Assert.Contains("instalador", primeraVez.Controls.OfType<Label>().Last().Text);

        botones["Saltar"].PerformClick();
        // Cancel with no address is what Program.Main treats as quitting.
        Assert.Equal((DialogResult.Cancel, ""), (primeraVez.DialogResult, primeraVez.Elegida));
    }
}
