/*
 * Dialog that edits a RestoreSettings object in place: the extractor path, its argument template,
 * and the command templates for stopping and starting the service and restoring the dictionary.
 * The fields are loaded from the object when the form is built and laid out as label/box rows in a
 * three-column table. They are written back, trimmed, only when OK is clicked, so Cancel leaves
 * the object unchanged. A hint row lists the placeholder tokens the templates may contain.
 */
namespace AlviFen.App;

/// <summary>Configurações da restauração (extrator e comandos do serviço). OK grava no objeto recebido.</summary>
public sealed class RestoreSettingsForm : Form
{
    private readonly TextBox _extractor = new();
    private readonly TextBox _extractorArgs = new();
    private readonly TextBox _stop = new();
    private readonly TextBox _service = new();
    private readonly TextBox _dictionary = new();

    public RestoreSettingsForm(RestoreSettings settings, Theme theme)
    {
        Text = "Configurações da restauração";
        Width = 820; Height = 340;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;

        _extractor.Text = settings.ExtractorPath;
        _extractorArgs.Text = settings.ExtractorArgsTemplate;
        _stop.Text = settings.StopServiceCommandTemplate;
        _service.Text = settings.ServiceCommandTemplate;
        _dictionary.Text = settings.DictionaryCommandTemplate;

        // Columns are a fixed label width, a stretching text box, and a narrow slot used only by
        // the extractor's browse button. The seven rows are five fields, then the hint, then the
        // buttons.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(12), RowCount = 7 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80));

        // Places one labelled field in row r and gives the box the list colours; extra goes in the
        // third column when given.
        void Row(string label, TextBox box, int r, Button? extra = null)
        {
            box.Dock = DockStyle.Fill;
            box.BackColor = theme.ListBack; box.ForeColor = theme.ListText;
            layout.Controls.Add(new Label { Text = label, Anchor = AnchorStyles.Left, AutoSize = true }, 0, r);
            layout.Controls.Add(box, 1, r);
            if (extra != null) layout.Controls.Add(extra, 2, r);
        }
        var browse = new Button { Text = "...", Width = 70 };
        browse.Click += (_, _) =>
        {
            // The file dialog is disposed when the handler ends, and the path is copied only when
            // a file is picked.
            using var d = new OpenFileDialog { Filter = "Executável (*.exe)|*.exe|Todos (*.*)|*.*" };
            if (d.ShowDialog(this) == DialogResult.OK) _extractor.Text = d.FileName;
        };
        Row("Extrator (WinRAR/7-Zip):", _extractor, 0, browse);
        Row("Argumentos do extrator:", _extractorArgs, 1);
        Row("Parar serviço:", _stop, 2);
        Row("Iniciar serviço:", _service, 3);
        Row("Restaurar dicionário:", _dictionary, 4);
        // Placed in column 1 of row 5 so the hint lines up under the text boxes.
        layout.Controls.Add(new Label
        {
            Text = "Marcadores: {archive} {outdir} {service} {db} {dictionary}",
            AutoSize = true, ForeColor = theme.ChromeText
        }, 1, 5);

        var ok = new Button { Text = "OK", Width = 100, DialogResult = DialogResult.OK };
        // Writes straight into the caller's object, since the form returns no copy; Trim drops
        // spaces around a typed or pasted value.
        ok.Click += (_, _) =>
        {
            settings.ExtractorPath = _extractor.Text.Trim();
            settings.ExtractorArgsTemplate = _extractorArgs.Text.Trim();
            settings.StopServiceCommandTemplate = _stop.Text.Trim();
            settings.ServiceCommandTemplate = _service.Text.Trim();
            settings.DictionaryCommandTemplate = _dictionary.Text.Trim();
        };
        var cancel = new Button { Text = "Cancelar", Width = 100, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.Add(cancel); buttons.Controls.Add(ok);
        // Buttons sit under the boxes in row 6, with Cancel at the far right because of the
        // right-to-left flow.
        layout.Controls.Add(buttons, 1, 6);

        Controls.Add(layout);
        // Enter triggers OK and Esc triggers Cancel, the same as clicking them.
        AcceptButton = ok; CancelButton = cancel;
        BackColor = theme.Chrome; ForeColor = theme.ChromeText;
    }
}
