namespace AlviFen.App;

/// <summary>Visualizador somente leitura de um valor longo (célula) ou da mensagem de um resultado.</summary>
public sealed class TextViewerForm : Form
{
    public TextViewerForm(string title, string? text)
    {
        Text = title;
        Width = 760; Height = 480;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        KeyPreview = true;

        var box = new TextBox
        {
            Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, WordWrap = true,
            ScrollBars = ScrollBars.Both, Font = new Font("Consolas", 10f),
            Text = (text ?? "NULL").Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        var wrap = new CheckBox { Text = "Quebrar linhas", Checked = true, AutoSize = true, Anchor = AnchorStyles.Left };
        wrap.CheckedChanged += (_, _) => box.WordWrap = wrap.Checked;
        var copy = new Button { Text = "Copiar", Width = 90 };
        copy.Click += (_, _) => { try { Clipboard.SetText(box.Text); } catch { } };
        var close = new Button { Text = "Fechar", Width = 90 };
        close.Click += (_, _) => Close();

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        bottom.Controls.Add(close);
        bottom.Controls.Add(copy);
        bottom.Controls.Add(wrap);

        Controls.Add(box);
        Controls.Add(bottom);
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
        Shown += (_, _) => { box.SelectionLength = 0; box.SelectionStart = 0; };
    }
}
