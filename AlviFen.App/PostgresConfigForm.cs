/*
 * Edits a PostgresConfig in a fixed modal dialog. The constructor copies the given values into
 * text boxes and a check box laid out in a two-column table, and the Salvar click handler builds a
 * new config from them into Result. Result starts as the passed-in config, so a cancelled dialog
 * leaves the caller holding the original object.
 */
using System.Windows.Forms;

namespace AlviFen.App;

/// <summary>Diálogo para configurar uma conexão PostgreSQL (host, porta, usuário, senha, base).</summary>
public sealed class PostgresConfigForm : Form
{
    /// <summary>
    /// Holds the passed-in config until the Salvar handler replaces it with a new instance.
    /// </summary>
    public PostgresConfig Result { get; private set; }

    private readonly TextBox _host = new(), _port = new(), _user = new(), _password = new(), _database = new();
    private readonly CheckBox _enabled = new() { Text = "Listar bancos PostgreSQL na conexão" };

    public PostgresConfigForm(PostgresConfig current, Theme t)
    {
        Result = current;
        Text = "Configurar PostgreSQL";
        Width = 440; Height = 320;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _host.Text = current.Host; _port.Text = current.Port.ToString(); _user.Text = current.User;
        // The password is masked, and unlike the other fields it is saved without trimming.
        _password.Text = current.Password; _password.UseSystemPasswordChar = true;
        _database.Text = current.Database; _enabled.Checked = current.Enabled;

        foreach (var tb in new[] { _host, _port, _user, _password, _database }) tb.Dock = DockStyle.Fill;

        // Adds a label to column 0 and the control to column 1 of row r.
        void Field(string label, Control c, int r)
        {
            layout.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true }, 0, r);
            layout.Controls.Add(c, 1, r);
        }
        Field("Host:", _host, 0);
        Field("Porta:", _port, 1);
        Field("Usuário:", _user, 2);
        Field("Senha:", _password, 3);
        Field("Banco (login):", _database, 4);
        // The check box has no label, so it sits in column 1 under the fields.
        layout.Controls.Add(_enabled, 1, 5);

        var ok = new Button { Text = "Salvar", Width = 100, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
        // This runs before the OK result closes the dialog, so Result is ready when ShowDialog
        // returns. A port that is not an integer, such as "abc" or an empty box, becomes 5432.
        ok.Click += (_, _) =>
        {
            Result = new PostgresConfig
            {
                Host = _host.Text.Trim(),
                Port = int.TryParse(_port.Text.Trim(), out var p) ? p : 5432,
                User = _user.Text.Trim(),
                Password = _password.Text,
                Database = _database.Text.Trim(),
                Enabled = _enabled.Checked
            };
        };
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
        // With right-to-left flow, Cancelar (added first) sits at the right edge and Salvar sits
        // to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 1, 6);

        Controls.Add(layout);
        // Enter triggers Salvar and Esc triggers Cancelar.
        AcceptButton = ok;
        CancelButton = cancel;

        BackColor = t.Chrome; ForeColor = t.ChromeText;
        foreach (var tb in new[] { _host, _port, _user, _password, _database }) { tb.BackColor = t.ListBack; tb.ForeColor = t.ListText; }
    }
}
