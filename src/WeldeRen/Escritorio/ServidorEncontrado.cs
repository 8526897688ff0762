namespace WeldeRen.Escritorio;

/// <summary>
/// Un servidor de weldeRen encontrado en la red local. Las cadenas vienen
/// de la respuesta que lee BuscadorDeServidor.Preguntar.
/// </summary>
internal sealed record ServidorEncontrado(string Direccion, string Nombre, string Licencia4);
