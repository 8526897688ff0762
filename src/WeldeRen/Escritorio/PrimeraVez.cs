using System.Drawing;
using System.Windows.Forms;

namespace WeldeRen.Escritorio;

/// <summary>
/// Pantalla de inicio de la terminal: busca en la red (o por la dirección escrita a mano) un servidor
/// de weldeRen ya vivo y deja elegida su dirección para enlazarse.
/// </summary>
internal sealed class PrimeraVez : Form
{
    private readonly RadioButton _servidor, _terminal;
    private readonly TextBox _licencia;
    private readonly Label _estado;
    private readonly TextBox _manual;          // «también lo puedo escribir yo»
    private readonly Button _buscar, _entrar, _saltar;
    private CancellationTokenSource? _parar;
    private bool _buscando;

    /// <summary>La dirección del servidor encontrado. Sólo significativa cuando el formulario se cerró
    /// con «Entrar» (DialogResult.OK); al saltar queda vacía y el DialogResult es DialogResult.Cancel.</summary>
    public string Elegida { get; private set; } = "";

    public PrimeraVez()
    {
        Text = "weldeRen: enlazar esta computadora";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(540, 360);

        var pregunta = new Label { Text = "¿Qué es esta computadora?", Location = new Point(16, 14), AutoSize = true };
        _servidor = new RadioButton { Text = "El servidor de la farmacia", Location = new Point(24, 36), AutoSize = true };
        _terminal = new RadioButton { Text = "Una terminal (caja) que abre la pantalla del servidor", Location = new Point(24, 60), AutoSize = true, Checked = true };
        var rotulo = new Label { Text = "Licencia de la sucursal (bastan sus 4 últimos; vacía si sólo hay un servidor):", Location = new Point(16, 94), AutoSize = true };
        _licencia = new TextBox { Location = new Point(16, 114), Width = 508 };
        _estado = new Label { Location = new Point(16, 146), Size = new Size(508, 130) };
        _manual = new TextBox { Location = new Point(16, 282), Width = 508, Visible = false };
        _buscar = new Button { Text = "Buscar", Location = new Point(16, 318), Width = 100 };
        _entrar = new Button { Text = "Entrar", Location = new Point(316, 318), Width = 100, Enabled = false };
        _saltar = new Button { Text = "Saltar", Location = new Point(424, 318), Width = 100 };

        // Los dos botones de radio son un solo grupo: basta escuchar uno.
        _terminal.CheckedChanged += PonerServidorOTerminal;
        _buscar.Click += Buscar_Click;
        _entrar.Click += Entrar_Click;
        _saltar.Click += Saltar_Click;
        FormClosing += PrimeraVez_FormClosing;
        Controls.AddRange(new Control[] { pregunta, _servidor, _terminal, rotulo, _licencia, _estado, _manual, _buscar, _entrar, _saltar });
    }

    private async Task Buscar()
    {
        // LO QUE ESCRIBIERON TIENE PRIORIDAD sobre la búsqueda. Es la salida cuando la red no deja
        // recorrerse, pero HTTP sí llega.
        if (_manual.Visible && _manual.Text.Trim() != "")
        {
            // There are at most two candidate addresses, so up to about 6 s before "no contesta".
            // No cancel token applies here.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(3) };
            ServidorEncontrado? s = null;
            // Se prueban las formas posibles de lo escrito hasta que una conteste.
            foreach (var d in BuscadorDeServidor.DireccionesEscritas(_manual.Text))
                if ((s = await BuscadorDeServidor.Preguntar(http, d, CancellationToken.None)) != null) break;
            if (s == null)
            {
                _estado.Text = "Esa dirección no contesta como servidor de weldeRen. Revísala (por ejemplo http://192.168.1.2:8791) y que el servidor esté prendido.";
                return;
            }
            Encontrado(s);
            return;
        }

        // Sin licencia se acepta cualquier servidor; con ella, sólo el de sus 4 últimos caracteres.
        var cuatro = BuscadorDeServidor.Ultimos4(_licencia.Text);
        // An empty licence means any server. Text with fewer than 4 letters or digits is rejected
        // instead of being taken as empty.
        if (cuatro == "" && _licencia.Text.Trim() != "")
        {
            _estado.Text = "La licencia debe tener al menos 4 dígitos o letras (o déjala vacía).";
            return;
        }

        var redes = BuscadorDeServidor.RedesLocales();
        if (redes.Count == 0)
        {
            _estado.Text = "Esta computadora no tiene red. Conéctala y vuelve a intentar.";
            return;
        }

        // With the button off, a second click can't start another scan and replace _parar.
        _buscar.Enabled = false; _entrar.Enabled = false;
        _manual.Visible = false;
        // Late progress updates queued by BeginInvoke check this, so they can't overwrite the
        // final message.
        _buscando = true;
        _estado.Text = "Buscando el servidor en la red…";
        _parar = new CancellationTokenSource();
        // When the 40 s run out, Buscar returns whatever it already found.
        _parar.CancelAfter(TimeSpan.FromSeconds(40));

        // The callback posts only when the whole percent changes, so 508 replies post at most 101
        // updates.
        int ultimo = -1;
        var encontrados = await BuscadorDeServidor.Buscar(cuatro, BuscadorDeServidor.Direcciones(redes), _parar.Token,
            (hechas, total) =>
            {
                // For example, 254 done of 508 gives 50. Math.Max avoids dividing by zero.
                int por = hechas * 100 / Math.Max(1, total);
                if (por == ultimo || !IsHandleCreated || IsDisposed) return;
                ultimo = por;
                try
                {
                    // BeginInvoke throws if the handle goes away between the check above and this
                    // call.
                    BeginInvoke(() =>
                    {
                        if (_buscando) _estado.Text = $"Buscando el servidor en la red… {por}%";
                    });
                }
                catch (InvalidOperationException) { /* se cerró en la carrera */ }
            });

        if (IsDisposed) return;   // le dieron Esc: sin tocar botones ya tirados
        _buscando = false;
        _buscar.Enabled = true;
        if (encontrados.Count == 0)
        {
            _estado.Text = "No encontré el servidor en esta red." + Environment.NewLine +
                "• Revisa que la computadora del servidor esté prendida y con weldeRen abierto." + Environment.NewLine +
                "• Si ya lo está, en el servidor hay que correr «Abrir para otras cajas» (pide administrador)." + Environment.NewLine +
                "O escribe su dirección aquí abajo:";
            _manual.Visible = true;
            return;
        }

        // Los servidores en 26.x.x.x (red de VPN) van al final; se prefiere uno de la red local.
        encontrados = encontrados.OrderBy(e => e.Direccion.StartsWith("http://26.", StringComparison.Ordinal) ? 1 : 0).ToList();
        // VARIOS servidores y no escribieron licencia: no se adivina. Se lista y se para.
        if (cuatro == "" && encontrados.Select(e => (e.Nombre, e.Licencia4)).Distinct().Count() > 1)
        {
            _estado.Text = "Encontré varios servidores en esta red (" + string.Join(", ",
                encontrados.Select(e => e.Nombre == "" ? e.Direccion : e.Nombre).Distinct()) +
                "). Escribe la licencia de la sucursal para escoger el tuyo.";
            return;
        }
        // This is reached with a licence, or when every hit shares one (name, licence), for
        // example one server answering on both 8790 and 8791.
        Encontrado(encontrados[0]);
    }

    private void Encontrado(ServidorEncontrado s)
    {
        // This is the base address without a trailing "/".
        Elegida = s.Direccion;
        _estado.Text = "✓ Lo encontré: " + (s.Nombre == "" ? "servidor de weldeRen" : s.Nombre) + "\n" + s.Direccion;
        _entrar.Enabled = true;
    }

    private void PonerServidorOTerminal(object? sender, EventArgs e)
    {
        bool eresTerminal = _terminal.Checked;
        _licencia.Enabled = _buscar.Enabled = eresTerminal;
        if (!eresTerminal)
            _estado.Text = "Para dejar esta computadora como SERVIDOR usa el instalador «Instalar weldeRen Farmacia» (en instalador.example). " +
                "Esta terminal solo abre la pantalla de un servidor.";
    }

    private async void Buscar_Click(object? sender, EventArgs e) => await Buscar();

    private void Entrar_Click(object? sender, EventArgs e)
    {
        DialogResult = DialogResult.OK;
        Close();
    }

    private void Saltar_Click(object? sender, EventArgs e)
    {
        // Clearing it keeps an earlier find from being returned after skipping.
        Elegida = "";
        DialogResult = DialogResult.Cancel;
        Close();
    }

    /// <summary>
    /// Cancelling ends the scan. The awaiting Buscar then returns on IsDisposed.
    /// </summary>
    private void PrimeraVez_FormClosing(object? sender, FormClosingEventArgs e) => _parar?.Cancel();
}
