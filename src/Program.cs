using System.Net.NetworkInformation;

namespace WeldeRen.Escritorio;

internal static class Program
{
    /// <summary>Abre el servidor de la última vez si está en la red del local; si no, pregunta
    /// con PrimeraVez. Recuerda el servidor elegido y abre su pantalla.</summary>
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        // La carpeta propia de la terminal, la misma de impresoras.json.
        var carpeta = Path.GetDirectoryName(PuenteDeImpresion.RutaPorOmision)!;
        Directory.CreateDirectory(carpeta);

        string? direccion = null;
        var identidad = ServidorDeSiempre.LeerIdentidad(carpeta);
        if (identidad != "")
        {
            bool tienePuerta = NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Count > 0);
            var redes = BuscadorDeServidor.RedesLocales().Where(r => ServidorDeSiempre.EsRedDelLocal(r, tienePuerta));
            var hallados = BuscadorDeServidor.Buscar("", BuscadorDeServidor.Direcciones(redes), CancellationToken.None)
                .GetAwaiter().GetResult();
            direccion = ServidorDeSiempre.Escoger(hallados.Select(h => (h.Direccion, h.Nombre, (string?)h.Licencia4)), identidad);
        }
        if (direccion == null)
        {
            using var primeraVez = new PrimeraVez();
            if (primeraVez.ShowDialog() != DialogResult.OK) return;
            direccion = primeraVez.Elegida;

            // La huella del servidor que contesta en esa dirección, para reconocerlo la próxima vez
            // (el de la última vez ya tiene la suya guardada). Task.Run: tras PrimeraVez, el await
            // volvería a este hilo, que está aquí esperando.
            using var http = new HttpClient();
            if (Task.Run(() => BuscadorDeServidor.Preguntar(http, direccion, CancellationToken.None)).GetAwaiter().GetResult() is { } servidor)
                ServidorDeSiempre.GuardarIdentidad(carpeta, ServidorDeSiempre.Identidad(servidor.Nombre, servidor.Licencia4));
        }
        ServidorDeSiempre.GuardarDireccion(carpeta, direccion);
        Application.Run(new Ventana(direccion));
    }
}
