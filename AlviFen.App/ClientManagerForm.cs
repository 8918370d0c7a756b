/*
 * Edits saved client profiles and starts a restore for the selected one. The left list mirrors the
 * store's clients sorted by name. Picking an entry copies its fields into the text boxes. Saving
 * writes the boxes back into that profile, or into a new one when nothing is selected, and then
 * persists the whole store. The restore runs on a thread-pool task: progress lines come back
 * through a Progress<string> into the log and the optional status callback, and the restore button
 * stays disabled until the task ends.
 */
using System.IO;
using System.Text.Json;

namespace AlviFen.App;

public sealed class ClientManagerForm : Form
{
    /// <summary>
    /// The caller's store; every edit, delete and settings change goes into it and is written out
    /// through its Save.
    /// </summary>
    private readonly ClientProfilesStore _store;
    private readonly Theme _theme;
    /// <summary>
    /// Optional status callback; the bool is false for progress lines and true for the error report
    /// in RunRestore.
    /// </summary>
    private readonly Action<string, bool>? _setStatus;

    private readonly ListBox _list = new ListBox();
    private readonly TextBox _name = new TextBox();
    private readonly TextBox _network = new TextBox();
    private readonly TextBox _local = new TextBox();
    private readonly TextBox _service = new TextBox();
    private readonly TextBox _dbFile = new TextBox();
    private readonly TextBox _dict = new TextBox();
    private readonly TextBox _dsn = new TextBox();
    private readonly TextBox _log = new TextBox();
    private readonly Button _restore = new Button { Text = "Restaurar último backup", Height = 34 };
    /// <summary>
    /// Marquee style because the restore reports text lines rather than a percentage; it is visible
    /// only while a restore runs.
    /// </summary>
    private readonly ProgressBar _progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 18, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Visible = false };

    public ClientManagerForm(ClientProfilesStore store, Theme theme, Action<string, bool>? setStatus = null)
    {
        _store = store;
        _theme = theme;
        _setStatus = setStatus;
        Text = "Clientes — Restaurar backup";
        Width = 1000;
        Height = 680;
        StartPosition = FormStartPosition.CenterParent;
        BackColor = theme.Chrome;
        ForeColor = theme.ChromeText;

        // painel esquerdo: lista de clientes
        var left = new Panel { Dock = DockStyle.Left, Width = 260, Padding = new Padding(8) };
        _list.Dock = DockStyle.Fill;
        _list.BackColor = theme.ListBack; _list.ForeColor = theme.ListText;
        // Each selection change reloads the boxes; clearing the selection leaves them as they are,
        // because LoadSelected returns on null.
        _list.SelectedIndexChanged += (_, _) => LoadSelected();
        var leftBtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
        var btnNew = new Button { Text = "Novo", Width = 76 };
        var btnDel = new Button { Text = "Excluir", Width = 76 };
        // Clearing the selection is what makes the next save append a new profile instead of
        // overwriting the selected one.
        btnNew.Click += (_, _) => { _list.ClearSelected(); ClearFields(); _name.Focus(); };
        btnDel.Click += (_, _) => DeleteSelected();
        leftBtns.Controls.Add(btnNew); leftBtns.Controls.Add(btnDel);
        left.Controls.Add(_list); left.Controls.Add(leftBtns);

        // painel direito: edição + log
        var right = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        // Three columns (label, text box, and browse button or filler), matching the three cells
        // AddRow adds per call.
        var grid = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, Height = 250, AutoSize = true };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        AddRow(grid, "Nome do cliente", _name, null);
        AddRow(grid, "Caminho de rede (backups)", _network, () => Browse(_network, folder: true));
        AddRow(grid, "Pasta local (restaurar)", _local, () => Browse(_local, folder: true));
        AddRow(grid, "Nome do serviço (dbsrv -n)", _service, null);
        AddRow(grid, "Arquivo .db (opcional)", _dbFile, null);
        AddRow(grid, "Dicionário .sql (opcional)", _dict, null);
        AddRow(grid, "DSN ODBC (opcional)", _dsn, null);

        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 44, Padding = new Padding(0, 4, 0, 4) };
        var btnSave = new Button { Text = "Salvar cliente", Height = 34, Width = 130 };
        var btnSettings = new Button { Text = "Configurações...", Height = 34, Width = 130 };
        btnSave.Click += (_, _) => SaveCurrent();
        btnSettings.Click += (_, _) => EditSettings();
        _restore.Click += (_, _) => RunRestore();
        actions.Controls.Add(btnSave);
        actions.Controls.Add(_restore);
        actions.Controls.Add(btnSettings);

        _log.Multiline = true; _log.ReadOnly = true;
        _log.ScrollBars = ScrollBars.Vertical;
        _log.Dock = DockStyle.Fill;
        _log.BackColor = theme.EditorBack; _log.ForeColor = theme.EditorText;
        _log.Font = new Font("Consolas", 9.5f);

        // Docked controls are laid out in reverse order of adding, so the grid goes on top, the
        // actions below it, the progress bar at the bottom, and the log fills what is left.
        right.Controls.Add(_log);
        right.Controls.Add(_progress);
        right.Controls.Add(actions);
        right.Controls.Add(grid);

        // The same rule applies here: the left panel, added last, docks first, and the right panel
        // fills the rest.
        Controls.Add(right);
        Controls.Add(left);
        RefreshList();
    }

    /// <summary>
    /// Always adds exactly three cells so the three-column grid starts a new row on each call; rows
    /// with no browse action get an empty label as filler.
    /// </summary>
    private void AddRow(TableLayoutPanel grid, string label, TextBox box, Action? browse)
    {
        var lbl = new Label { Text = label, AutoSize = false, Width = 195, Height = 28, TextAlign = ContentAlignment.MiddleLeft, ForeColor = _theme.ChromeText };
        box.Dock = DockStyle.Fill;
        box.BackColor = _theme.ListBack; box.ForeColor = _theme.ListText;
        grid.Controls.Add(lbl);
        grid.Controls.Add(box);
        if (browse != null)
        {
            var btn = new Button { Text = "...", Width = 70, Height = 24 };
            btn.Click += (_, _) => browse();
            grid.Controls.Add(btn);
        }
        else grid.Controls.Add(new Label { Width = 70 });
    }

    /// <summary>
    /// Both callers in this form pass folder: true, so only the folder branch is used here; on
    /// cancel the box keeps its text.
    /// </summary>
    private void Browse(TextBox target, bool folder)
    {
        if (folder)
        {
            using var dlg = new FolderBrowserDialog();
            // Starts the dialog at the current path only when that folder exists.
            if (Directory.Exists(target.Text)) dlg.SelectedPath = target.Text;
            if (dlg.ShowDialog(this) == DialogResult.OK) target.Text = dlg.SelectedPath;
        }
        else
        {
            using var dlg = new OpenFileDialog();
            if (dlg.ShowDialog(this) == DialogResult.OK) target.Text = dlg.FileName;
        }
    }

    private void RefreshList()
    {
        _list.BeginUpdate();
        _list.Items.Clear();
        // Sorted case-insensitively for display only; the store's list keeps its own order.
        foreach (var c in _store.Clients.OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase))
            _list.Items.Add(c);
        _list.EndUpdate();
    }

    /// <summary>
    /// Null when nothing is selected, which SaveCurrent treats as a new client and RunRestore as no
    /// client.
    /// </summary>
    private ClientProfile? Selected => _list.SelectedItem as ClientProfile;

    private void LoadSelected()
    {
        var c = Selected;
        if (c == null) return;
        _name.Text = c.Name;
        _network.Text = c.NetworkBackupPath;
        _local.Text = c.LocalRestoreFolder;
        _service.Text = c.ServiceName;
        _dbFile.Text = c.DatabaseFileName;
        _dict.Text = c.DictionaryFile;
        _dsn.Text = c.DsnName;
    }

    private void ClearFields()
    {
        foreach (var b in new[] { _name, _network, _local, _service, _dbFile, _dict, _dsn })
            b.Text = "";
    }

    private void SaveCurrent()
    {
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            MessageBox.Show(this, "Informe o nome do cliente.", "Clientes");
            return;
        }
        // Reuses the selected profile object, so edits change it in place inside the store's list;
        // with no selection a new profile is appended before its fields are set.
        var c = Selected ?? new ClientProfile();
        if (Selected == null) _store.Clients.Add(c);
        c.Name = _name.Text.Trim();
        c.NetworkBackupPath = _network.Text.Trim();
        c.LocalRestoreFolder = _local.Text.Trim();
        c.ServiceName = _service.Text.Trim();
        c.DatabaseFileName = _dbFile.Text.Trim();
        c.DictionaryFile = _dict.Text.Trim();
        c.DsnName = _dsn.Text.Trim();
        _store.Save();
        RefreshList();
        // Reselecting the same instance fires SelectedIndexChanged, so the boxes reload with the
        // trimmed values.
        _list.SelectedItem = c;
        AppendLog($"Cliente \"{c.Name}\" salvo.");
    }

    private void DeleteSelected()
    {
        var c = Selected;
        if (c == null) return;
        // Any answer other than Yes cancels, including closing the box.
        if (MessageBox.Show(this, $"Excluir o cliente \"{c.Name}\"?", "Clientes", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _store.Clients.Remove(c);
        _store.Save();
        RefreshList();
        ClearFields();
    }

    private void EditSettings()
    {
        // The dialog receives the store's own RestoreSettings instance; the store file is written
        // only on OK.
        using var dlg = new RestoreSettingsForm(_store.Restore, _theme);
        if (dlg.ShowDialog(this) == DialogResult.OK) _store.Save();
    }

    private void RunRestore()
    {
        var client = Selected;
        if (client == null) { MessageBox.Show(this, "Selecione um cliente.", "Restaurar"); return; }
        // Copies the boxes into the selected profile and persists it before the restore reads it,
        // unless the name box is blank.
        SaveCurrent();
        _restore.Enabled = false;
        _progress.Visible = true;
        // Created on the UI thread, so its callback runs there through the captured
        // synchronization context.
        var progress = new Progress<string>(line =>
        {
            AppendLog(line);
            _setStatus?.Invoke($"Restauração {client.Name}: {line}", false);
        });
        // The task is not awaited; an exception becomes an ERRO log line and a status message with
        // the error flag set.
        _ = System.Threading.Tasks.Task.Run(async () =>
        {
            try { await ClientRestoreService.RestoreAsync(client, _store.Restore, progress); }
            catch (Exception ex)
            {
                ((IProgress<string>)progress).Report("ERRO: " + ex.Message);
                // Called directly from the worker thread, unlike the progress report above.
                _setStatus?.Invoke($"Restauração {client.Name}: ERRO {ex.Message}", true);
            }
            finally
            {
                // The form may be closed during the restore. Both disposal checks skip re-enabling
                // the controls, and a failing BeginInvoke is ignored.
                if (!IsDisposed)
                {
                    try
                    {
                        BeginInvoke(() =>
                        {
                            if (!IsDisposed) { _restore.Enabled = true; _progress.Visible = false; }
                        });
                    }
                    catch { }
                }
            }
        });
    }

    private void AppendLog(string line)
    {
        if (IsDisposed) return;
        // Calls from other threads are re-posted to the UI thread; if BeginInvoke fails, the line
        // is dropped.
        if (InvokeRequired) { try { BeginInvoke(() => AppendLog(line)); } catch { } return; }
        _log.AppendText(line + Environment.NewLine);
    }
}
