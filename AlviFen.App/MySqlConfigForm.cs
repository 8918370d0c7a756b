/*
 * Modal dialog that edits a MySqlConfig. Its fields are filled from the passed settings and laid
 * out in a two-column table, with labels on the left and colors taken from the given Theme. A new
 * config is built into Result only when Salvar is clicked or Enter is pressed.
 */
using System.Windows.Forms;

namespace AlviFen.App;

/// Diálogo de credenciais da conexão MySQL (ativa listagem de bancos).
public sealed class MySqlConfigForm : Form
{
    /// <summary>
    /// Starts as the passed config, so closing with Cancelar or Esc leaves Result as the same
    /// object the caller supplied.
    /// </summary>
    public MySqlConfig Result { get; private set; }

    private readonly TextBox _host = new(), _port = new(), _user = new(), _password = new();
    private readonly CheckBox _enabled = new() { Text = "Listar bancos MySQL na conexão" };

    public MySqlConfigForm(MySqlConfig current, Theme t)
    {
        Result = current;
        Text = "Configurar MySQL";
        Width = 420; Height = 280;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), RowCount = 6 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _host.Text = current.Host;
        _port.Text = current.Port.ToString();
        _user.Text = current.User;
        _password.Text = current.Password;
        _password.UseSystemPasswordChar = true;
        _enabled.Checked = current.Enabled;

        foreach (var tb in new[] { _host, _port, _user, _password }) tb.Dock = DockStyle.Fill;

        // Puts a left-anchored label in column 0 and the control in column 1 of row r.
        void Row(string label, Control c, int r)
        {
            layout.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true }, 0, r);
            layout.Controls.Add(c, 1, r);
        }
        Row("Host:", _host, 0);
        Row("Porta:", _port, 1);
        Row("Usuário:", _user, 2);
        Row("Senha:", _password, 3);
        layout.Controls.Add(_enabled, 1, 4);

        var ok = new Button { Text = "Salvar", Width = 100, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
        // Runs before ShowDialog returns OK, so the caller sees the new values. Host and user are
        // trimmed and the password is kept exactly as typed. A port that does not parse, such as
        // "abc" or an empty box, falls back to 3306.
        ok.Click += (_, _) => Result = new MySqlConfig
        {
            Host = _host.Text.Trim(),
            Port = int.TryParse(_port.Text.Trim(), out var p) ? p : 3306,
            User = _user.Text.Trim(),
            Password = _password.Text,
            Enabled = _enabled.Checked
        };
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // With right-to-left flow the first control added sits rightmost, so Cancelar appears to
        // the right of Salvar.
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 1, 5);

        Controls.Add(layout);
        AcceptButton = ok; CancelButton = cancel;

        // Only the form and the four text boxes get theme colors set here. The labels and the
        // checkbox take the form's colors as ambient properties.
        BackColor = t.Chrome; ForeColor = t.ChromeText;
        foreach (var tb in new[] { _host, _port, _user, _password })
        {
            tb.BackColor = t.ListBack; tb.ForeColor = t.ListText;
        }
    }
}

/// Credenciais do MySQL opcional de coleta de schema.
public sealed class MySqlConfig
{
    /// <summary>
    /// These defaults apply to a fresh config and to any load that fails.
    /// </summary>
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 3306;
    public string User { get; set; } = "root";
    public string Password { get; set; } = "";
    public bool Enabled { get; set; } = true;
}
