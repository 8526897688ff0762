using System.Net.Sockets;

namespace WeldeRen.Escritorio;

/// <summary>
/// Un servidor de weldeRen encontrado en la red local. Las cadenas vienen
/// sanitizadas de Descubridor.Interpretar, así que son seguras para pintar.
/// </summary>
internal sealed record ServidorEncontrado(string Direccion, string Nombre, string Licencia4);
