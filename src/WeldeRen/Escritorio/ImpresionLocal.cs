using System.Text.Json;
using System.Text.Json.Serialization;

namespace WeldeRen.Escritorio;

/// <summary>
/// Impresoras locales que esta máquina aporta. Las dirige el navegador de
/// la central (impresora-red.js) por medio del protocolo: el navegador sigue siendo
/// quien decide cuándo se imprime, el escritorio sólo reacciona.
/// </summary>
public sealed record ImpresoraDeTickets
{
    // Impresora "de Windows" de tickets (térmica). Cadena vacía = sin configurar.
    public string Impresora { get; init; } = "";
    // Ancho del rollo: 58 o 80 mm (los anchos comerciales de la térmica).
    public int AnchoMm { get; init; } = 80;
    // Cuántas veces se lanza el ticket. Tope 5.
    public int Copias { get; init; } = 1;
    // Imprimir sin mostrar el diálogo de impresión.
    public bool SinPreguntar { get; init; }
}

public sealed record ImpresoraDeHojas
{
    // Impresora "de Windows" de hojas (notas, recibos, tarjetas, avisos y reportes).
    public string Impresora { get; init; } = "";
    // Tamaño del papel que se deja lista la impresora: "carta" o "media-carta".
    public string Tamano { get; init; } = "carta";
    // Orientación del papel: "vertical" o "horizontal".
    public string Orientacion { get; init; } = "vertical";
    // "normales" (1 pulgada), "angostos" o "ninguno".
    public string Margenes { get; init; } = "normales";
}

public sealed record ConfigDeImpresoras
{
    public ImpresoraDeTickets Ticket { get; init; } = new ImpresoraDeTickets();
    public ImpresoraDeHojas Hoja { get; init; } = new ImpresoraDeHojas();
}

/// <summary>
/// Lo que el escritorio usa al imprimir: en pulgadas (PrintSettings las pide así).
/// Las cifras en milímetros quedan preservadas para calcular el tamaño del papel.
/// </summary>
public sealed record AjustesDeImpresion(
    string Impresora,
    double AnchoPulgadas,
    double AltoPulgadas,
    double MargenPulgadas,
    int Copias,
    bool Horizontal,
    double AnchoMm,
    double AltoMm,
    double MargenMm);

/// <summary>
/// Lógica pura de la impresión local: qué origen vale, revisar la config y calcular
/// los ajustes. Sin estado — todo llega por argumento, y por eso se prueba en frío.
/// </summary>
public static class ImpresionLocal
{
    // Tope de copias: el mismo de la central. Una de más puede ser un cobro doble.
    public const int MaximoDeCopias = 5;

    public const double MmPorPulgada = 25.4;

    // El contrato de origen del aviso: una cadena es de la central si es un URI
    // absoluto legítimo que apunta a su esquema, máquina y puerto — nada más.
    public static bool EsDeLaCentral(string fuente, Uri origen)
    {
        // Uri.Port gives the scheme's default when none is written, so an explicit :443 and an
        // omitted port match on https. Path and query are ignored, and Uri.Scheme comes lowercase.
        return Uri.TryCreate(fuente, UriKind.Absolute, out var u)
            && u.Scheme == origen.Scheme
            && string.Equals(u.Host, origen.Host, StringComparison.OrdinalIgnoreCase)
            && u.Port == origen.Port;
    }

    /// <summary>Revisa un config por completo: cada campo, su tope y su conjunto válido.
    /// Un archivo editado a mano más allá del límite no provoca nada.</summary>
    public static ConfigDeImpresoras Revisar(ConfigDeImpresoras? c)
    {
        // A JSON literal null, or a file lacking either section, deserializes to nulls; these fall
        // back to defaults.
        c ??= new ConfigDeImpresoras();
        var t = c.Ticket ?? new ImpresoraDeTickets();
        var h = c.Hoja ?? new ImpresoraDeHojas();
        return new ConfigDeImpresoras
        {
            Ticket = new ImpresoraDeTickets
            {
                Impresora = (t.Impresora ?? "").Trim(),
                AnchoMm = t.AnchoMm == 58 ? 58 : 80,
                Copias = Math.Clamp(t.Copias, 1, MaximoDeCopias),
                SinPreguntar = t.SinPreguntar,
            },
            Hoja = new ImpresoraDeHojas
            {
                Impresora = (h.Impresora ?? "").Trim(),
                Tamano = h.Tamano == "media-carta" ? "media-carta" : "carta",
                Orientacion = h.Orientacion == "horizontal" ? "horizontal" : "vertical",
                Margenes = h.Margenes is "angostos" or "ninguno" ? h.Margenes : "normales",
            },
        };
    }

    /// <summary>Carga del archivo. Sin archivo, o uno ilegible o incompleto, son los
    /// defaults: usuarios nuevos y legacy no tocan nada y siguen por el arnés clásico.</summary>
    public static ConfigDeImpresoras Cargar(string ruta)
    {
        try
        {
            if (!File.Exists(ruta)) return new ConfigDeImpresoras();
            return Revisar(JsonSerializer.Deserialize<ConfigDeImpresoras>(File.ReadAllText(ruta), Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new ConfigDeImpresoras();
        }
    }

    // Escritura atómica (tmp + rename).
    public static void Guardar(string ruta, ConfigDeImpresoras c)
    {
        // ruta must include a directory part; a bare file name or a root makes this throw.
        Directory.CreateDirectory(Path.GetDirectoryName(ruta)!);
        var tmp = ruta + ".nuevo";
        // Stored through Revisar, so the file never holds out-of-range values.
        File.WriteAllText(tmp, JsonSerializer.Serialize(Revisar(c), Json));
        // Until this move the previous file stays intact; a failed write leaves only the .nuevo
        // file behind.
        File.Move(tmp, ruta, true);
    }

    /// <summary>La tabla de márgenes: lo único de la hoja que varía su tamaño al imprimir.</summary>
    private static double Margen(string margenes) => margenes switch
    {
        "angostos" => 5,
        "ninguno" => 0,
        _ => 10, // normales
    };

    /// <summary>Los ajustes del trabajo que viene, o null (= usar el arnés clásico):
    /// tipo desconocido o impresora sin configurar. El alto del pedido sigue acá como
    /// respaldo, igual que el contenido del ticket ya entra con su propio alto.</summary>
    public static AjustesDeImpresion? Calcular(string tipo, ConfigDeImpresoras config, double? altoPx = null)
    {
        // Callers may pass an unchecked config; checking here keeps every field within its range.
        var c = Revisar(config);
        if (tipo == "ticket")
        {
            if (c.Ticket.Impresora == "") return null;
            double altoMm;
            // 96 px per inch, plus 6% and 6 mm of slack. Example: 1000 px gives 1000/96×25.4 =
            // 264.6 mm, ×1.06 = 280.5, +6 = 286.5, rounded up to 287 mm. NaN, zero, negative or
            // absurd heights fall back to 200 mm.
            if (altoPx is { } a && a > 0 && a < 100_000)
                altoMm = a / 96.0 * MmPorPulgada * 1.06 + 6;
            else
                altoMm = 200;
            // Whole millimetres, never under 40 or over 1000.
            altoMm = Math.Clamp(Math.Ceiling(altoMm), 40, 1000);
            return Armar(c.Ticket.Impresora, c.Ticket.AnchoMm, altoMm, 0, c.Ticket.Copias, false);
        }
        if (tipo == "hoja")
        {
            if (c.Hoja.Impresora == "") return null;
            // Half-letter is 5.5×8.5 in and letter is 8.5×11 in, both portrait; orientation is
            // passed separately.
            var (ancho, alto) = c.Hoja.Tamano == "media-carta" ? (139.7, 215.9) : (215.9, 279.4);
            // Sheets always print one copy; the ticket's copy count does not apply.
            return Armar(c.Hoja.Impresora, ancho, alto, Margen(c.Hoja.Margenes), 1, c.Hoja.Orientacion == "horizontal");
        }
        return null;
    }

    // Todo lo que PrintSettings pide va en pulgadas; lo que importa del milímetro queda
    // guardado en los Mm de la vuelta, porque lo que decide el driver para el papel es el
    // tamaño mismo y no las pulgadas redondeadas.
    private static AjustesDeImpresion Armar(string impresora, double anchoMm, double altoMm,
                                            double margenMm, int copias, bool horizontal)
    {
        // Example: an 80 mm roll is 80/25.4 ≈ 3.15 in wide.
        return new AjustesDeImpresion(impresora,
            anchoMm / MmPorPulgada, altoMm / MmPorPulgada, margenMm / MmPorPulgada,
            copias, horizontal, anchoMm, altoMm, margenMm);
    }

    /// <summary>
    /// Web defaults: camelCase property names and case-insensitive matching on read.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
