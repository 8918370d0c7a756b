/*
 * A modal dialog that collects an SSH host alias and PostgreSQL login details and, on confirm,
 * packs them into the PgSshChoice exposed as Result. The constructor fills the host list from the
 * supplied entries and pre-fills port, user, password and database from
 * PostgresConfigStore.Load(). It then lays the six inputs out in a two-column table and applies
 * the theme colours. The OK click handler checks and normalises the inputs before the dialog
 * closes, and nothing else sets Result, so it stays null on cancel.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using AlviFen.Core.Data;

namespace AlviFen.App;

/// <summary>What to tunnel + the PostgreSQL login to use.</summary>
public sealed class PgSshForm : Form
{
    /// <summary>
    /// Callers should read this only after the dialog returns OK.
    /// </summary>
    public PgSshChoice? Result { get; private set; }
    /// <summary>
    /// DropDownList blocks typed text, so SelectedItem is either one of the added alias strings or
    /// null.
    /// </summary>
    private readonly ComboBox _sshHost = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _pgHost = new();
    private readonly TextBox _pgPort = new();
    private readonly TextBox _pgUser = new();
    private readonly TextBox _pgPass = new();
    private readonly TextBox _pgDb = new();

    public PgSshForm(IReadOnlyList<SshHostEntry> hosts, Theme t)
    {
        Text = "PostgreSQL via SSH";
        Width = 460; Height = 360;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

        foreach (var h in hosts) _sshHost.Items.Add(h.Alias);
        // With an empty host list nothing is selected, and the OK handler then keeps the dialog
        // open.
        if (_sshHost.Items.Count > 0) _sshHost.SelectedIndex = 0;
        _pgHost.Text = "localhost";
        var saved = PostgresConfigStore.Load();
        _pgPort.Text = saved.Port.ToString();
        _pgUser.Text = saved.User;
        _pgPass.Text = saved.Password;
        _pgPass.UseSystemPasswordChar = true;
        // Same fallback to "postgres" as the OK handler uses for a blank field.
        _pgDb.Text   = string.IsNullOrEmpty(saved.Database) ? "postgres" : saved.Database;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), RowCount = 8 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var c in new Control[] { _sshHost, _pgHost, _pgPort, _pgUser, _pgPass, _pgDb }) c.Dock = DockStyle.Fill;

        // Local helper that puts a left-anchored label in column 0 and the input in column 1 of
        // row r.
        void Row(string label, Control c, int r)
        {
            layout.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true }, 0, r);
            layout.Controls.Add(c, 1, r);
        }
        Row("Host SSH:", _sshHost, 0);
        Row("PG host (no SSH):", _pgHost, 1);
        Row("PG porta:", _pgPort, 2);
        Row("PG usuário:", _pgUser, 3);
        Row("PG senha:", _pgPass, 4);
        Row("PG banco (login):", _pgDb, 5);
        layout.Controls.Add(new Label { Text = "Usa as suas chaves do ~/.ssh — só nesta máquina.",
                                        AutoSize = true, ForeColor = t.ChromeText }, 1, 6);

        var ok = new Button { Text = "Conectar", Width = 110, DialogResult = DialogResult.OK, Anchor = AnchorStyles.Right };
        ok.Click += (_, _) =>
        {
            // Resetting DialogResult to None cancels the close that the button's OK result would
            // trigger, leaving Result unset.
            if (_sshHost.SelectedItem is null) { DialogResult = DialogResult.None; return; }
            // Blank host or database fall back to localhost or postgres, and an unparseable port
            // such as "abc" becomes 5432; the password is kept untrimmed.
            Result = new PgSshChoice(
                (string)_sshHost.SelectedItem,
                _pgHost.Text.Trim().Length == 0 ? "localhost" : _pgHost.Text.Trim(),
                int.TryParse(_pgPort.Text.Trim(), out var p) ? p : 5432,
                _pgUser.Text.Trim(),
                _pgPass.Text,
                _pgDb.Text.Trim().Length == 0 ? "postgres" : _pgDb.Text.Trim());
        };
        var cancel = new Button { Text = "Cancelar", Width = 110, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        // Right-to-left flow puts the first-added cancel button rightmost, with OK to its left.
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        layout.Controls.Add(buttons, 1, 7);

        Controls.Add(layout);
        // Enter runs OK's click validation; Esc closes with Cancel.
        AcceptButton = ok; CancelButton = cancel;
        BackColor = t.Chrome; ForeColor = t.ChromeText;
        foreach (Control c in new Control[] { _sshHost, _pgHost, _pgPort, _pgUser, _pgPass, _pgDb })
        { c.BackColor = t.ListBack; c.ForeColor = t.ListText; }
    }
}
