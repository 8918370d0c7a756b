namespace AlviFen.App;

/// <summary>Fases do SQL da aba (mais recente primeiro); OK devolve o texto da fase escolhida.</summary>
public sealed class EditHistoryForm : Form
{
    private readonly IReadOnlyList<string> _phases;
    private readonly ListBox _list = new() { Dock = DockStyle.Left, Width = 300, IntegralHeight = false };
    private readonly TextBox _preview = new()
    {
        Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = false,
        ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 10f),
    };

    public string? Selected { get; private set; }

    public EditHistoryForm(IReadOnlyList<string> phases, Theme theme)
    {
        _phases = phases;
        Text = "Histórico da aba";
        Width = 900; Height = 520;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;

        for (int i = phases.Count - 1; i >= 0; i--)
        {
            var first = phases[i].Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
            _list.Items.Add($"Fase {i + 1}: {(first.Length <= 60 ? first : first[..57] + "...")}");
        }
        _list.SelectedIndexChanged += (_, _) =>
            _preview.Text = PhaseAt(_list.SelectedIndex)?.Replace("\r\n", "\n").Replace("\n", "\r\n") ?? "";
        _list.DoubleClick += (_, _) => Accept();

        var ok = new Button { Text = "Restaurar", Width = 100 };
        ok.Click += (_, _) => Accept();
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);

        Controls.Add(_preview);
        Controls.Add(_list);
        Controls.Add(buttons);
        AcceptButton = ok; CancelButton = cancel;

        BackColor = theme.Chrome; ForeColor = theme.ChromeText;
        _list.BackColor = theme.ListBack; _list.ForeColor = theme.ListText;
        _preview.BackColor = theme.EditorBack; _preview.ForeColor = theme.EditorText;
        if (_list.Items.Count > 0) _list.SelectedIndex = 0;
    }

    private string? PhaseAt(int listIndex)
        => listIndex >= 0 && listIndex < _phases.Count ? _phases[_phases.Count - 1 - listIndex] : null;

    private void Accept()
    {
        Selected = PhaseAt(_list.SelectedIndex);
        if (Selected == null) return;
        DialogResult = DialogResult.OK;
        Close();
    }
}
