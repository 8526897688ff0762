using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace WeldeRen.Escritorio;

/// <summary>
/// La ventana en la que vive weldeRen: un navegador empotrado (WebView2) que apunta a la
/// central, sin las cosas de navegador (menú, barra de direcciones) y con un puente de
/// impresión.
/// </summary>
internal sealed class Ventana : Form
{
    private readonly WebView2 _vista = new() { Dock = DockStyle.Fill };

    /// <param name="direccion">La dirección de la central que se abre.</param>
    /// <param name="perfil">
    /// El nombre de la carpeta de datos del navegador para esta ventana: el WebView2 solo le
    /// deja a una ventana por proceso tener esa carpeta bloqueada, así que cada ventana extra
    /// abre la suya.
    /// </param>
    public Ventana(string direccion, string perfil = "ventana")
    {
        Text = "weldeRen";
        MinimumSize = new Size(1024, 680);
        WindowState = FormWindowState.Maximized;
        BackColor = ColorTranslator.FromHtml("#f6f3ee");

        // The icon file next to the executable comes first, then the executable's own icon. If
        // neither is found, the form keeps the default icon.
        var icono = Path.Combine(AppContext.BaseDirectory, "welderen.ico");
        if (File.Exists(icono))
            Icon = new Icon(icono);
        else if (Environment.ProcessPath is { } exe && System.Drawing.Icon.ExtractAssociatedIcon(exe) is { } asociado)
            Icon = asociado;

        Controls.Add(_vista);

        // Any failure while starting the browser or hooking the bridge is caught here, shown to
        // the user, and closes the window, so it never stays open with a blank view.
        Load += async (_, _) =>
        {
            try
            {
                // Una carpeta de perfil propia por ventana, dentro de los datos locales del usuario.
                var carpeta = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "weldeRen", perfil);
                // Each window needs its own data folder because the first window keeps its folder
                // locked; a second window sharing it would fail to start.
                var entorno = await CoreWebView2Environment.CreateAsync(null, carpeta);
                await _vista.EnsureCoreWebView2Async(entorno);
                _vista.CoreWebView2.Settings.AreDevToolsEnabled = false;
                _vista.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _vista.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                // The bridge is hooked up before the first navigation so that the page's first
                // messages already get a reply.
                new PuenteDeImpresion(_vista.CoreWebView2, direccion).Conectar();
                // Aquí no se abren ventanas nuevas: los enlaces https van al navegador de Windows.
                _vista.CoreWebView2.NewWindowRequested += (_, nv) =>
                {
                    // Marking it handled without supplying a new window cancels the popup. Only
                    // absolute https links are sent to the shell, and everything else is dropped
                    // without notice.
                    nv.Handled = true;
                    if (Uri.TryCreate(nv.Uri, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                };
                _vista.CoreWebView2.Navigate(direccion);
            }
            catch (Exception ex)
            {
                MessageBox.Show("No se pudo abrir la pantalla de weldeRen:\n" + ex.Message,
                    "weldeRen", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        };
    }
}
