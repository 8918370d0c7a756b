/*
 * Dialog that shows one editor marker's line and lets the user edit its note or remove the marker.
 * The caller reads the outcome after the dialog closes: Save and delete both close with OK, so
 * DeleteRequested tells them apart, and Note gives the trimmed text or null.
 */
namespace AlviFen.App;

/// <summary>Anotação de um marcador do editor: salvar a nota ou excluir o marcador.</summary>
public sealed class MarkerNoteForm : Form
{
    private readonly TextBox _note = new()
    {
        Dock = DockStyle.Fill, Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical,
    };

    public bool DeleteRequested { get; private set; }
    /// <summary>
    /// Blank or whitespace-only text yields null, so clearing the box removes the note; otherwise
    /// surrounding whitespace is dropped.
    /// </summary>
    public string? Note => string.IsNullOrWhiteSpace(_note.Text) ? null : _note.Text.Trim();

    public MarkerNoteForm(SqlAnalysisMarker marker, string linePreview, Theme theme)
    {
        Text = marker.Shortcut is int s ? $"Marcador (Ctrl+{s}) — linha {marker.Line + 1}" : $"Marcador — linha {marker.Line + 1}";
        Width = 520; Height = 300;
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;

        var preview = new Label
        {
            Dock = DockStyle.Top, Height = 40, AutoEllipsis = true, Padding = new Padding(6, 4, 6, 4),
            Text = string.IsNullOrEmpty(linePreview) ? "(linha vazia)" : linePreview,
            Font = new Font("Consolas", 9.5f),
        };
        _note.Text = marker.Note ?? "";

        var ok = new Button { Text = "Salvar", Width = 100, DialogResult = DialogResult.OK };
        // This button also closes with OK, so callers must check DeleteRequested after an OK
        // result.
        var delete = new Button { Text = "Excluir marcador", Width = 120, DialogResult = DialogResult.OK };
        delete.Click += (_, _) => DeleteRequested = true;
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        // Right-to-left flow puts the first-added button at the right edge, giving Cancel, then
        // Save, then delete.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(delete);

        // The fill-docked note is added before the label and the button bar, so those two claim
        // their edges first and the note takes the remaining space.
        Controls.Add(_note);
        Controls.Add(preview);
        Controls.Add(buttons);
        CancelButton = cancel;

        BackColor = theme.Chrome; ForeColor = theme.ChromeText;
        _note.BackColor = theme.EditorBack; _note.ForeColor = theme.EditorText;
    }
}
