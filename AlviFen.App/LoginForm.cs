/*
 * A modal dialog that takes an e-mail and password and sends them to a ServerClient to log in or
 * register. Both buttons validate the input, call SetBusy to disable themselves, await the client,
 * and turn the buttons back on in a finally block. A successful or offline login saves the
 * credentials through SecureStore and closes the dialog with OK. Registration only reports its
 * result in _info and leaves the dialog open. Callers can read the Email property after the dialog
 * closes.
 */
namespace AlviFen.App;

/// <summary>
/// Modal login/registro do servidor central.
/// </summary>
public sealed class LoginForm : Form
{
  private readonly ServerClient _client;
  /// <summary>
  /// The value is trimmed, so surrounding whitespace never reaches validation, the client or the
  /// saved credentials.
  /// </summary>
  public string Email => _email.Text.Trim();
  private readonly TextBox _email = new();
  private readonly TextBox _password = new() { UseSystemPasswordChar = true };
  /// <summary>
  /// One shared message label; every update sets its colour as well, because busy, error and
  /// success messages each use a different colour.
  /// </summary>
  private readonly Label _info = new() { ForeColor = Color.Firebrick, AutoSize = false, Dock = DockStyle.Fill };
  private readonly Button _ok = new() { Text = "Entrar", Width = 100, Anchor = AnchorStyles.Right };
  private readonly Button _register = new() { Text = "Criar conta", Width = 110, Anchor = AnchorStyles.Right };

  public LoginForm(ServerClient client, string initialEmail)
  {
    _client = client;
    Text = "Entrar — Daldazo SQL";
    Width = 440;
    Height = 250;
    FormBorderStyle = FormBorderStyle.FixedDialog;
    StartPosition = FormStartPosition.CenterParent;
    MaximizeBox = MinimizeBox = false;
    ShowInTaskbar = false;

    var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14), RowCount = 4 };
    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
    grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

    _email.Text = initialEmail;
    _password.UseSystemPasswordChar = true;
    foreach (var tb in new[] { _email, _password })
      tb.Dock = DockStyle.Fill;

    grid.Controls.Add(new Label { Text = "E-mail:", Anchor = AnchorStyles.Left, AutoSize = true }, 0, 0);
    grid.Controls.Add(_email, 1, 0);
    grid.Controls.Add(new Label { Text = "Senha:", Anchor = AnchorStyles.Left, AutoSize = true }, 0, 1);
    grid.Controls.Add(_password, 1, 1);
    grid.Controls.Add(_info, 1, 2);

    _ok.Click += async (_, _) => await DoLoginAsync();
    _register.Click += async (_, _) => await DoRegisterAsync();

    // Its DialogResult closes the modal with Cancel without contacting the client.
    var cancel = new Button { Text = "Cancelar", Width = 90, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Right };
    var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
    buttons.Controls.Add(cancel);
    buttons.Controls.Add(_ok);
    buttons.Controls.Add(_register);
    grid.Controls.Add(buttons, 1, 3);

    Controls.Add(grid);
    AcceptButton = _ok;
    CancelButton = cancel;
  }

  private bool ValidateInput()
  {
    // A whitespace-only password is rejected, but an accepted password is sent untrimmed.
    if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(_password.Text))
    {
      _info.ForeColor = Color.Firebrick;
      _info.Text = "Informe e-mail e senha.";
      return false;
    }
    return true;
  }

  private async Task DoLoginAsync()
  {
    if (!ValidateInput())
      return;
    SetBusy("Entrando...");
    try
    {
      var (ok, error, offline) = await _client.LoginAsync(Email, _password.Text);
      // An offline result counts as success: credentials are saved and the dialog returns OK even
      // though the server confirmed nothing.
      if (ok || offline)
      {
        // Credentials are saved only on this path; failed logins and registrations never store
        // them.
        SecureStore.Save(new SecureStore.Credentials(Email, _password.Text));
        DialogResult = DialogResult.OK;
        Close();
      }
      else
      {
        _info.ForeColor = Color.Firebrick;
        _info.Text = error ?? "Falha no login.";
      }
    }
    finally
    {
      // Restores the buttons after a rejection or an exception; on success this runs after Close.
      _ok.Enabled = _register.Enabled = true;
    }
  }

  private async Task DoRegisterAsync()
  {
    if (!ValidateInput())
      return;
    SetBusy("Criando conta...");
    try
    {
      // Email is passed as both the first and third arguments.
      var (ok, error) = await _client.RegisterAsync(Email, _password.Text, Email);
      _info.ForeColor = ok ? Color.SeaGreen : Color.Firebrick;
      // The dialog stays open either way, so after registering the user still has to log in.
      _info.Text = ok ? "Conta criada! Aguarde a aprovação do administrador." : (error ?? "Falha ao criar conta.");
    }
    finally
    {
      _ok.Enabled = _register.Enabled = true;
    }
  }

  private void SetBusy(string msg)
  {
    // Disabling both buttons stops a second request from starting while one is awaited.
    _ok.Enabled = _register.Enabled = false;
    _info.ForeColor = SystemColors.ControlText;
    _info.Text = msg;
  }
}
