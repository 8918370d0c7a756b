/*
 * A dialog that sends a chosen transaction log, the path given in the constructor and the three
 * checkbox states to Dbtran.RunAsync, which writes its output to a temp file. The form then reads
 * that file into memory and shows it in a read-only viewer. RunAsync fills _allLines and then
 * calls ApplyFilter. Every keystroke in the filter box also calls ApplyFilter, which matches lines
 * case-insensitively and caps how many are shown. The status label reports progress, errors and
 * line counts.
 */
namespace AlviFen.App;

public sealed class LogAnalyzerForm : Form
{
  private readonly string _dbtran;
  private readonly TextBox _logPath = new();
  private readonly CheckBox _audit = new() { Text = "Usuário/hora (-g)", Checked = true, AutoSize = true };
  private readonly CheckBox _sinceCp = new() { Text = "Só desde o checkpoint (-f)", AutoSize = true };
  private readonly CheckBox _uncommitted = new() { Text = "Incluir não-commitadas (-a)", AutoSize = true };
  private readonly Button _run = new() { Text = "Analisar", Width = 100 };
  private readonly PlaceholderTextBox _filter = new() { PlaceholderText = "🔎  filtrar (tabela, usuário, INSERT/UPDATE/DELETE, data...)" };
  private readonly TextBox _viewer = new()
  {
    Multiline = true,
    ReadOnly = true,
    ScrollBars = ScrollBars.Both,
    WordWrap = false,
    Font = new Font("Consolas", 9.5f)
  };
  private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 22, Text = "Escolha um arquivo .log e clique em Analisar." };
  /// <summary>
  /// The most lines ApplyFilter puts into the viewer; the status messages spell out 50.000 as
  /// literal text, so they must change with this value.
  /// </summary>
  private const int LineLimit = 50_000;
  /// <summary>
  /// Output of the last successful run. It stays empty until then, so ApplyFilter returns early and
  /// typing a filter before any run does nothing.
  /// </summary>
  private string[] _allLines = Array.Empty<string>();

  public LogAnalyzerForm(string dbtranPath, Theme theme)
  {
    _dbtran = dbtranPath;
    Text = "Analisar log de transação (Sybase)";
    Width = 1000;
    Height = 680;
    StartPosition = FormStartPosition.CenterParent;

    var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 70, Padding = new Padding(8), WrapContents = true };
    _logPath.Width = 460;
    var browse = new Button { Text = "Arquivo .log...", Width = 110 };
    browse.Click += (_, _) =>
    {
      using var d = new OpenFileDialog { Filter = "Log de transação (*.log)|*.log|Todos (*.*)|*.*" };
      if (d.ShowDialog(this) == DialogResult.OK)
        _logPath.Text = d.FileName;
    };
    _run.Click += async (_, _) => await RunAsync();
    top.Controls.Add(new Label { Text = "Log:", AutoSize = true, Padding = new Padding(0, 6, 0, 0) });
    top.Controls.Add(_logPath);
    top.Controls.Add(browse);
    top.Controls.Add(_audit);
    top.Controls.Add(_sinceCp);
    top.Controls.Add(_uncommitted);
    top.Controls.Add(_run);

    _filter.Dock = DockStyle.Top;
    _filter.TextChanged += (_, _) => ApplyFilter();

    _viewer.Dock = DockStyle.Fill;

    // WinForms docks from the last added control to the first, so _status and the top panel take
    // their edges before _filter, and _viewer, added first, fills the remaining space.
    Controls.Add(_viewer);
    Controls.Add(_filter);
    Controls.Add(top);
    Controls.Add(_status);

    BackColor = theme.Chrome;
    ForeColor = theme.ChromeText;
    foreach (Control c in new Control[] { _logPath, _filter, _viewer })
    {
      c.BackColor = theme.ListBack;
      c.ForeColor = theme.ListText;
    }
  }

  private async Task RunAsync()
  {
    if (!File.Exists(_logPath.Text))
    {
      _status.Text = "Selecione um arquivo .log existente.";
      return;
    }

    // Blocks a second run while this one is awaited; the finally block turns it back on after
    // success, failure or an exception.
    _run.Enabled = false;
    _status.Text = "Traduzindo o log com dbtran (pode demorar em logs grandes)...";
    // The path is fixed, so each run overwrites the previous output file.
    var outPath = Path.Combine(Path.GetTempPath(), "daldazo_dbtran.sql");
    try
    {
      var (ok, error) = await Dbtran.RunAsync(_dbtran, _logPath.Text, outPath,
        _audit.Checked, _sinceCp.Checked, _uncommitted.Checked);
      if (!ok)
      {
        _status.Text = "Erro do dbtran: " + (error ?? "saída vazia");
        return;
      }
      // Replaces the previous lines wholesale, then reapplies whatever filter text is already
      // typed.
      _allLines = await File.ReadAllLinesAsync(outPath);
      ApplyFilter();
    }
    catch (Exception ex)
    {
      _status.Text = "Erro: " + ex.Message;
    }
    finally
    {
      _run.Enabled = true;
    }
  }

  private void ApplyFilter()
  {
    if (_allLines.Length == 0)
      return;
    var filter = _filter.Text.Trim();
    // Empty or whitespace-only filter text shows everything; otherwise matching is by substring
    // with case ignored, so "insert" matches a line containing "INSERT INTO".
    IEnumerable<string> lines = filter.Length == 0
      ? _allLines
      : _allLines.Where(l => l.Contains(filter, StringComparison.OrdinalIgnoreCase));
    // Take is lazy, so the Where filter stops scanning once 50,000 matches are found.
    var shown = lines.Take(LineLimit).ToArray();
    _viewer.Lines = shown;
    // Set whenever exactly LineLimit lines are shown.
    bool truncated = shown.Length == LineLimit;
    // Unfiltered text counts every translated line; filtered text counts only the shown, capped
    // lines.
    _status.Text = filter.Length == 0
      ? $"{_allLines.Length} linha(s) traduzidas." + (truncated ? " (mostrando 50.000 — use o filtro)" : "")
      : $"{shown.Length} linha(s) com '{filter}'" + (truncated ? " (limitado a 50.000)" : "");
  }
}
