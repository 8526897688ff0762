using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WeldeRen.Escritorio;

/// <summary>
/// Escoge a qué servidor de la red abrir según la identidad (nombre y licencia) que este
/// equipo recuerda de la última vez, y guarda esa identidad y la dirección elegida.
/// </summary>
internal static class ServidorDeSiempre
{
    /// <summary>La identidad que este equipo recuerda de la última vez (la escribe y la lee).</summary>
    internal const string ArchivoDeIdentidad = "servidor-id.txt";

    /// <summary>«nombre|licencia4» en mayúsculas: la huella de la empresa de un servidor.</summary>
    internal static string Identidad(string? nombre, string? licencia4) =>
        (nombre ?? "").Trim() + "|" + (licencia4 ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// El servidor al que abrir: el primero, en la lista ordenada (las de 26. al final), cuya
    /// huella coincide con la guardada; null si no hay ninguno, si no hay nada guardado o si
    /// ninguno coincide.
    /// </summary>
    internal static string? Escoger(IEnumerable<(string Direccion, string Nombre, string? Licencia4)> hallados, string? identidadGuardada)
    {
        var lista = hallados
            .OrderBy(h => h.Direccion.StartsWith("http://26.", StringComparison.Ordinal) ? 1 : 0)
            .ThenBy(h => h.Direccion, StringComparer.Ordinal)
            .ToList();
        if (lista.Count == 0) return null;

        var guardada = (identidadGuardada ?? "").Trim();
        // "|" is what Identidad produces from an empty name and licence, so it counts as nothing
        // saved.
        if (guardada is "" or "|") return null; // nada guardado (o guardado vacío)

        // The name is trimmed but keeps its case, while the licence is uppercased. For example, ("
        // Norte ", "ab1c") gives "Norte|AB1C".
        return lista.Where(h => Identidad(h.Nombre, h.Licencia4) == guardada)
            .Select(h => h.Direccion).FirstOrDefault();
    }

    /// <summary>
    /// ¿La red (sus tres primeros octetos, como «192.168.1») es una red privada local?
    /// Siempre no si <paramref name="tienePuerta"/> es falso.
    /// </summary>
    internal static bool EsRedDelLocal(string red, bool tienePuerta)
    {
        if (!tienePuerta) return false;
        var octetos = red.Split('.');
        // Only the first two octets are parsed, so "192.168.x" still passes.
        if (octetos.Length != 3
            || !int.TryParse(octetos[0], out var a) || !int.TryParse(octetos[1], out var b))
            return false;
        return (a == 192 && b == 168) || a == 10 || (a == 172 && b >= 16 && b <= 31);
    }

    /// <summary>La identidad guardada en <paramref name="carpeta"/>, "" si no hay ninguna.</summary>
    internal static string LeerIdentidad(string carpeta)
    {
        try
        {
            var ruta = Path.Combine(carpeta, ArchivoDeIdentidad);
            return File.Exists(ruta) ? File.ReadAllText(ruta).Trim() : "";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; }
    }

    /// <summary>Guarda la identidad de la última vez (si cambió).</summary>
    internal static void GuardarIdentidad(string carpeta, string identidad)
    {
        try
        {
            // An empty identity is never written, and an unchanged one is not rewritten.
            if (identidad.Trim() == "|" || LeerIdentidad(carpeta) == identidad) return;
            File.WriteAllText(Path.Combine(carpeta, ArchivoDeIdentidad), identidad);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Guarda la dirección elegida en «servidor.txt».
    /// </summary>
    internal static void GuardarDireccion(string carpeta, string direccion)
    {
        try
        {
            var ruta = Path.Combine(carpeta, "servidor.txt");
            // La dirección anterior se conserva en «servidor.txt.anterior» antes de escribir la nueva.
            if (File.Exists(ruta)) File.Copy(ruta, ruta + ".anterior", true);
            File.WriteAllText(ruta, direccion);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
