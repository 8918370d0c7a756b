/*
 * Runs the update check, download and install cycle, builds audit events from query results, and
 * handles editor actions, keyboard shortcuts, disconnecting, busy state, the progress bar and
 * status text for the main form. CheckForUpdateAsync records the newer version in _pendingUpdate.
 * It then either marks an already prepared package as ready or starts a download.
 * StartUpdateDownload starts a new download only when no earlier task in _updateDownloadTask is
 * still running, and a finished download goes on to the install prompt. The _bgLoads counter is
 * shared with other background loads, so when the update bar finishes it does not hide a bar that
 * another load still needs. On load, the form connects first and then starts the update check and
 * server session without awaiting them.
 */
using AlviFen.Core.Backend;
using AlviFen.Core.Connections;
using AlviFen.Core.Exporting;
using AlviFen.Core.Ipc;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using AlviFen.Core;

namespace AlviFen.App;

public sealed partial class MainForm : Form
{
    // constants & sub-classes -------------------------------------------

    private static readonly (string Kind, string Label)[] Categories = new[]
    {
        ("tables", "Tables"), ("views", "Views"), ("procedures", "Procedures"),
        ("functions", "Functions"), ("triggers", "Triggers")
    };

    /// <summary>MySQL: schemas internos do servidor.</summary>
    private static readonly HashSet<string> MySqlSystemDbs = new(StringComparer.OrdinalIgnoreCase)
        { "information_schema", "performance_schema", "mysql", "sys", "test", "host" };

    /// <summary>DSN Sybase de exemplo/demo.</summary>
    private static readonly string[] SampleDsnMarkers =
        { "sample", "ultralite", "qanywhere", "demo", "custdb" };

    /// <summary>
    /// Captures the name after FROM or JOIN, dropping one optional qualifier, plus an optional
    /// alias with or without AS; for example "join dbo.Cliente c" gives group 1 "Cliente" and group
    /// 2 "c". The alias group also matches a following keyword, so "from Cliente where" yields
    /// alias "where".
    /// </summary>
    private static readonly Regex FromJoinRx = new(
        @"\b(?:from|join)\s+(?:\w+\.)?(\w+)(?:\s+(?:as\s+)?(\w+))?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly HashSet<string> JoinStopWords =
        new(StringComparer.OrdinalIgnoreCase) { "where", "join", "inner", "left", "right", "outer",
                                                "on", "group", "order", "having", "and", "or" };

    private sealed class NodeTag
    {
        public NodeType Type;
        public string? Kind;
        public DbObject? Obj;
        public bool Loaded;
    }

    /// <summary>Uma conexão disponível para escolha (Sybase via DSN ou MySQL via backend).</summary>
    private sealed class ConnItem
    {
        public DsnInfo? Dsn;                  // Sybase
        public string? MySqlDatabase;         // MySQL
        public string? PgDatabase;            // PostgreSQL
        public string  PgHost = "127.0.0.1";  // PostgreSQL: endereço (padrão *local*)

        /// <summary>
        /// When set, Key uses the "pgssh:" prefix, so the same database reached through a tunnel
        /// and directly gets two distinct keys.
        /// </summary>
        public string? SshAlias;
        public string? PgUser;
        public string? PgPassword;
        public int PgPort;

        /// <summary>
        /// Dsn takes precedence over MySqlDatabase; an item with neither set is treated as
        /// PostgreSQL.
        /// </summary>
        public SqlDialect Dialect
            => Dsn != null ? SqlDialect.Sybase : (MySqlDatabase != null ? SqlDialect.MySql : SqlDialect.Postgres);
        public string Name
            => Dialect == SqlDialect.Sybase ? Dsn!.Name :
               Dialect == SqlDialect.MySql ? MySqlDatabase! : PgDatabase!;
        /// <summary>
        /// The Sybase key includes the numeric platform value, so one DSN name on two platforms
        /// gives two keys; MySQL gives keys such as "mysql:vendas".
        /// </summary>
        public string Key
            => Dialect == SqlDialect.Sybase ? $"sybase:{Dsn!.Name}:{(int)Dsn.Platform}" :
               Dialect == SqlDialect.MySql ? "mysql:" + MySqlDatabase :
               SshAlias != null            ? "pgssh:" + SshAlias + ":" + PgDatabase
                                           : "pg:" + PgDatabase;
        /// <summary>
        /// SSH-tunnelled PostgreSQL items show the alias, for example "PostgreSQL (ssh:prod) —
        /// app".
        /// </summary>
        public override string ToString()
            => Dialect == SqlDialect.Sybase
                ? $"{Dsn!.Name}   [{Dsn.PlatformLabel}]   {Dsn.Driver}"
                : Dialect == SqlDialect.MySql ? "MySQL — " + MySqlDatabase
                : SshAlias != null            ? "PostgreSQL (ssh:" + SshAlias + ") — " + PgDatabase
                                              : "PostgreSQL — " + PgDatabase;
    }

    /// <summary>
    /// Pairs an analysis marker with the tab that owns it; ToString returns Label, which WinForms
    /// list controls display by default.
    /// </summary>
    private sealed class MarkerListItem
    {
        public required QueryTab Tab { get; init; }
        public required SqlAnalysisMarker Marker { get; init; }
        public required string Label { get; init; }
        public override string ToString() => this.Label;
    }

    private sealed record SshMenuHost(string Alias, string Label, string ToolTip);

    // update check --------------------------------------------------------

    private async Task CheckForUpdateAsync()
    {
        // Uses the server URL from settings, or the default when none is set.
        var info = await Updater.CheckAsync(_settings.ServerUrl ?? DefaultServerUrl);
        // The update is acted on only when the server reports one as available and its version is
        // newer than the running one.
        if (info != null && info.Available && Updater.IsNewer(info.Version, Updater.CurrentVersion))
        {
            _pendingUpdate = info;
            // If Updater already has a prepared package for this version, the download is skipped
            // and the label goes straight to the install state.
            var prepared = Updater.TryGetPreparedUpdate(info);
            if (prepared != null)
            {
                _downloadedUpdate = prepared;
                MarkUpdateReady(info);
                SetStatus($"Atualização v{info.Version} já está baixada. Clique no rodapé para instalar.");
            }
            else
            {
                _downloadedUpdate = null;
                _versionLabel.Text = $"Baixando {info.PackageLabel} v{info.Version}...";
                _versionLabel.IsLink = false;
                _versionLabel.ToolTipText = $"Nova versão disponível - baixando automaticamente {Updater.PackageDescription(info)}.";
                StartUpdateDownload(info);
            }
        }
        else
        {
            // Clearing both fields makes TryUpdateAsync return immediately.
            _pendingUpdate = null;
            _downloadedUpdate = null;
            _versionLabel.Text = $"v{Updater.CurrentVersion}";
            _versionLabel.IsLink = false;
            _versionLabel.ToolTipText = "Versão instalada";
        }
    }
    private async Task TryUpdateAsync()
    {
        // With no pending update there is nothing to download or install.
        if (_pendingUpdate == null) return;
        if (_downloadedUpdate != null)
        {
            await PromptInstallDownloadedUpdateAsync();
            return;
        }

        // The field is read into a local once, so the null check and the completion check look at
        // the same task.
        var inFlight = _updateDownloadTask;
        if (inFlight != null && !inFlight.IsCompleted)
        {
            SetStatus(
                $"Atualização ainda baixando: {Updater.PackageDescription(_pendingUpdate)}. Aguarde o fim do download.");
            return;
        }

        StartUpdateDownload(_pendingUpdate);
    }

    private void StartUpdateDownload(Updater.VersionInfo info)
    {
        var inFlight = _updateDownloadTask;
        if (inFlight != null && !inFlight.IsCompleted)
            return;
        // The task is stored but not awaited; DownloadUpdateInBackgroundAsync catches its own
        // errors and reports them through the status bar.
        _updateDownloadTask = DownloadUpdateInBackgroundAsync(info);
    }

    private async Task DownloadUpdateInBackgroundAsync(Updater.VersionInfo info)
    {
        // A null argument shows a marquee until the total size is known.
        ShowUpdateProgressBar(null);
        SetStatus($"Baixando atualização v{info.Version}: {Updater.PackageDescription(info)}...");
        try
        {
            // A Progress created on the UI thread posts its callbacks back to that thread, so
            // ShowUpdateProgressBar can update controls directly.
            var progress = new Progress<Updater.DownloadProgress>(p => ShowUpdateProgressBar(p));
            var prepared = await Updater.PrepareUpdateAsync(_settings.ServerUrl ?? DefaultServerUrl, info, progress);
            // If a later check replaced or cleared _pendingUpdate during the download, this result
            // is dropped; the finally block still restores the bar.
            if (_pendingUpdate?.Version != info.Version) return;
            _downloadedUpdate = prepared;
            MarkUpdateReady(info);
            SetStatus($"Atualização v{info.Version} baixada ({Updater.PackageDescription(info)}). Você pode instalar agora.");
            await PromptInstallDownloadedUpdateAsync();
        }
        catch (Exception ex)
        {
            // The retry link is shown only when the failure concerns the version that is still
            // pending.
            if (_pendingUpdate?.Version == info.Version)
            {
                _versionLabel.Text = "⬇ Atualizar para v" + info.Version;
                _versionLabel.IsLink = true;
                _versionLabel.LinkColor = Color.FromArgb(80, 200, 120);
                _versionLabel.ToolTipText = "Falha ao baixar automaticamente. Clique para tentar novamente.";
            }
            SetStatus("Falha ao baixar atualização: " + ex.Message, true);
        }
        finally { RestoreProgressBar(); }
    }

    private async Task PromptInstallDownloadedUpdateAsync()
    {
        // Both a pending version and a prepared package are required; the user can also decline,
        // leaving the ready link in place for later.
        if (_pendingUpdate == null || _downloadedUpdate == null) return;
        if (MessageBox.Show(this,
            $"A atualização {_pendingUpdate.Version} já foi baixada.\n" +
            $"Pacote: {Updater.PackageDescription(_pendingUpdate)}.\n\n" +
            "Instalar agora? O aplicativo vai fechar e reabrir automaticamente. " +
            "Suas abas e SQL são preservados.",
            "Atualização pronta", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            // Status strings reported by the installer are shown in the status bar as they arrive.
            await Updater.ApplyPreparedUpdateAsync(_downloadedUpdate,
                new Progress<string>(s => { SetStatus(s); }));
        }
        catch (Exception ex)
        {
            SetStatus("Falha na atualização: " + ex.Message, true);
        }
    }

    private void MarkUpdateReady(Updater.VersionInfo info)
    {
        _versionLabel.Text = $"⬇ v{info.Version} {info.PackageLabel} baixada - instalar";
        _versionLabel.IsLink = true;
        _versionLabel.LinkColor = Color.FromArgb(80, 200, 120);
        _versionLabel.ToolTipText =
            "Atualização já baixada: " + Updater.PackageDescription(info) +
            ". Clique para instalar e reiniciar.";
    }

    /// <summary>
    /// Percent is on a 0–100 scale and the bar runs to 1000 for tenth-of-a-percent steps; for
    /// example, 37.46 sets the bar to 375 and the label to 37%.
    /// </summary>
    private void ShowUpdateProgressBar(Updater.DownloadProgress? progress)
    {
        _progress.Visible = true;
        // A null report or an unknown total (TotalBytes 0) falls through to the indeterminate
        // marquee.
        if (progress is { TotalBytes: > 0 })
        {
            _progress.Style = ProgressBarStyle.Blocks;
            _progress.MarqueeAnimationSpeed = 0;
            _progress.Minimum = 0;
            _progress.Maximum = 1000;
            // A missing Percent counts as 0.
            var pct = progress.Percent ?? 0;
            _progress.Value = Math.Clamp((int)Math.Round(pct * 10), 0, 1000);
            _versionLabel.Text = _pendingUpdate == null
                ? $"Baixando {Math.Clamp((int)Math.Round(pct), 0, 100)}%"
                : $"Baixando {_pendingUpdate.PackageLabel} v{_pendingUpdate.Version} {Math.Clamp((int)Math.Round(pct), 0, 100)}%";
            _versionLabel.ToolTipText = _pendingUpdate != null
                ? Updater.FormatDownloadProgress(progress, Updater.PackageDescription(_pendingUpdate))
                : Updater.FormatDownloadProgress(progress);
            SetStatus(_versionLabel.ToolTipText);
        }
        else
        {
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 30;
            if (_pendingUpdate is { } pending)
            {
                _versionLabel.Text = $"Baixando {pending.PackageLabel} v{pending.Version}...";
                _versionLabel.ToolTipText = $"Baixando {Updater.PackageDescription(pending)}.";
            }
        }
    }

    private void RestoreProgressBar()
    {
        // While another background load is still counted, the bar reverts to a marquee instead of
        // being hidden.
        if (_bgLoads > 0)
        {
            _progress.Style = ProgressBarStyle.Marquee;
            _progress.MarqueeAnimationSpeed = 30;
            _progress.Visible = true;
        }
        else
            _progress.Visible = false;
    }

    // auditoria --------------------------------------------------------

    /// <summary>Monta o evento de auditoria.</summary>
    private DaldazoSql.Contracts.AuditEventDto BuildAuditDto(string sql, List<QueryOutcome> results)
    {
        // The run counts as successful when no outcome is an error, so an empty list is a success
        // with 0 rows and 0 ms.
        bool success = !results.Any(r => r.Kind == QueryOutcome.ResultKind.Error);
        // Row-returning results add their RowCount and all others add AffectedRows; for example, a
        // SELECT of 10 rows plus an UPDATE of 3 gives 13.
        long rows = results.Sum(r => r.Kind == QueryOutcome.ResultKind.Rows ? r.RowCount : r.AffectedRows);
        // The longest single statement is used, not the sum of all statements.
        long elapsed = results.Count > 0 ? results.Max(r => r.ElapsedMs) : 0L;
        // Only the first error's message is kept.
        string? err = results.FirstOrDefault(r => r.Kind == QueryOutcome.ResultKind.Error)?.Error;
        return new DaldazoSql.Contracts.AuditEventDto(
            DateTime.UtcNow, _connName, _connName, _connName, _connPlatform,
            StatementType(sql), sql, rows, elapsed, success, err,
            _sysDictionary, _sysService, _sysDirectory, _localIp, null);
    }

    /// <summary>Lê a tabela `sistema` da base conectada (usada na auditoria).</summary>
    private async Task CaptureSystemInfoAsync()
    {
        // The local IP is resolved once and cached, even when no client is connected.
        _localIp ??= NetworkInfo.LocalIp();
        if (_client == null) return;
        try
        {
            // Sybase limits rows with TOP, while the other dialects use LIMIT.
            string sql = _client.Dialect == SqlDialect.Sybase
                ? "SELECT TOP 1 Dicionario, NomeServicoSybase, DiretorioPadrao FROM sistema"
                : "SELECT Dicionario, NomeServicoSybase, DiretorioPadrao FROM sistema LIMIT 1";
            var outcomes = await _client.ExecuteAsync(sql, 1);
            var rs = outcomes.FirstOrDefault(r => r.Kind == QueryOutcome.ResultKind.Rows)?.Rows;
            if (rs != null && rs.Count > 0)
            {
                // Missing columns become null. The fields are overwritten only when a row comes
                // back; otherwise earlier values remain until DisconnectAsync clears them.
                _sysDictionary = rs[0].Length > 0 ? rs[0][0] : null;
                _sysService    = rs[0].Length > 1 ? rs[0][1] : null;
                _sysDirectory  = rs[0].Length > 2 ? rs[0][2] : null;
            }
        }
        catch { }
    }

    /// <summary>
    /// Returns the first word in upper case, for example "  select * from t" gives "SELECT"; text
    /// that starts with a comment or a parenthesis gives "".
    /// </summary>
    private static string StatementType(string sql)
    {
        var m = Regex.Match(sql.TrimStart(), @"^\s*([A-Za-z]+)");
        return m.Success ? m.Groups[1].Value.ToUpperInvariant() : "";
    }

    // rich editor actions ------------------------------------------------

    private void DuplicateBlock()
    {
        if (Active == null) return;
        var ed = Active.Editor;
        Active.SnapshotEditor();
        int lineIdx = ed.Selection.End.iLine;
        string block = !string.IsNullOrEmpty(ed.SelectedText) ? ed.SelectedText : ed.Lines[lineIdx];
        ed.Selection.Start = new FastColoredTextBoxNS.Place(ed.Lines[lineIdx].Length, lineIdx);
        ed.Selection.End   = new FastColoredTextBoxNS.Place(ed.Lines[lineIdx].Length, lineIdx);
        ed.InsertText("\r\n\r\n" + block);
    }

    private void FormatEditor()
    {
        if (Active == null) return;
        var ed = Active.Editor;
        // A whitespace-only selection counts as no selection, so the whole text is formatted.
        bool hasSel = !string.IsNullOrWhiteSpace(ed.SelectedText);
        string sql = hasSel ? ed.SelectedText : ed.Text;
        if (string.IsNullOrWhiteSpace(sql)) { SetStatus("Nada para formatar."); return; }
        string pretty = SqlPrettyPrinter.Format(sql);
        // If the formatter changes nothing, the user is not prompted and the text is not touched.
        if (pretty == sql) { SetStatus("SQL já está formatado."); return; }
        if (MessageBox.Show(this, hasSel ? "Formatar a seleção?" : "Formatar o SQL desta aba?",
            "Formatar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        Active.SnapshotEditor();
        if (hasSel) ed.SelectedText = pretty; else ed.Text = pretty;
        SetStatus("SQL formatado.");
    }

    private void OpenEditorSearch()
    {
        if (Active == null) return;
        // Only one search window exists at a time; an open one is reactivated as is, still
        // attached to the editor it was created with.
        if (_editorSearch is { IsDisposed: false })
        {
            _editorSearch.Activate();
            return;
        }
        _editorSearch = new EditorSearchForm(Active.Editor, _theme);
        // Clearing the field on close lets the next Ctrl+F create a window for the then-active
        // editor.
        _editorSearch.FormClosed += (_, _) => _editorSearch = null;
        _editorSearch.Show(this);
    }

    // shortcuts -------------------------------------------------------

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Shortcuts mapped by AppShortcuts are tried first, so a combination they return takes
        // precedence over the fixed checks below.
        switch (AppShortcuts.FromKeys(keyData))
        {
            case AppShortcut.NewTab:
                AddQueryTab();
                return true;
            case AppShortcut.CommandPalette:
                OpenCommandPalette("");
                return true;
            case AppShortcut.SumCurrentColumn:
                Active?.SumCurrentGridColumn();
                return true;
            case AppShortcut.ListTables:
                ShowObjectPicker("tables");
                return true;
            case AppShortcut.ListProcedures:
                ShowObjectPicker("procedures");
                return true;
            case AppShortcut.ListFunctions:
                ShowObjectPicker("functions");
                return true;
            case AppShortcut.ListTriggers:
                ShowObjectPicker("triggers");
                return true;
        }

        // Ctrl+2 through Ctrl+9 are consumed here whenever a tab is active.
        if (TryHandleAnalysisMarkerShortcut(keyData)) return true;
        if (keyData == (Keys.Control | Keys.W)) { CloseActiveTab(); return true; }
        if (keyData == (Keys.Control | Keys.Alt | Keys.Z)) { Active?.UndoEdit(); return true; }
        if (keyData == (Keys.Control | Keys.Alt | Keys.Y)) { Active?.RedoEdit(); return true; }
        if (keyData == (Keys.Control | Keys.D)) { DuplicateBlock(); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.Up)) { Active?.MoveSelectedResult(-1); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.Down)) { Active?.MoveSelectedResult(1); return true; }
        // The join fill is started without awaiting, so the key handler returns at once.
        if (keyData == (Keys.Control | Keys.J)) { _ = TryFillJoinAsync(false); return true; }
        if (keyData == (Keys.Control | Keys.Shift | Keys.F)) { Active?.OpenColumnFinder(); return true; }
        if (keyData == (Keys.Control | Keys.F)) { OpenEditorSearch(); return true; }
        if (keyData == (Keys.Control | Keys.H))
        {
            // Any exception from the replace dialog is swallowed, and the key is still reported as
            // handled.
            try
            {
                Active?.Editor.ShowReplaceDialog();
            }
            catch { }
            return true;
        }
        if (keyData == Keys.F5 || keyData == (Keys.Control | Keys.E)) { RunWholeScript(); return true; }
        if (keyData == (Keys.Control | Keys.Enter) || keyData == (Keys.Alt | Keys.Enter)) { RunSelectionOrStatement(); return true; }
        // Keys not handled here go to the base class, so menus and focused controls still receive
        // them.
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// Returns 0 for "no marker". Only Ctrl alone with digit 2–9, from the top row or the numpad,
    /// gives a number: Ctrl+NumPad5 gives 5, while Ctrl+Shift+5 and Ctrl+1 give 0.
    /// </summary>
    private static int AnalysisMarkerShortcutFromKeys(Keys keyData)
    {
        if ((keyData & Keys.Control) == 0) return 0;
        if ((keyData & Keys.Alt) != 0 || (keyData & Keys.Shift) != 0) return 0;

        return (keyData & Keys.KeyCode) switch
        {
            Keys.D2 or Keys.NumPad2 => 2,
            Keys.D3 or Keys.NumPad3 => 3,
            Keys.D4 or Keys.NumPad4 => 4,
            Keys.D5 or Keys.NumPad5 => 5,
            Keys.D6 or Keys.NumPad6 => 6,
            Keys.D7 or Keys.NumPad7 => 7,
            Keys.D8 or Keys.NumPad8 => 8,
            Keys.D9 or Keys.NumPad9 => 9,
            _ => 0,
        };
    }

    private bool TryHandleAnalysisMarkerShortcut(Keys keyData)
    {
        int number = AnalysisMarkerShortcutFromKeys(keyData);
        if (number == 0 || Active == null) return false;
        Active.AssignAnalysisShortcut(number);
        return true;
    }

    /// <summary>
    /// The tree, caches and grids are cleared even when no client exists.
    /// </summary>
    private async Task DisconnectAsync()
    {
        _objTree.Nodes.Clear();
        _objects.Clear();
        _colCache.Clear();
        _sysDictionary = _sysService = _sysDirectory = null;
        foreach (TabPage tp in _tabs.TabPages)
            if (tp is QueryTab qt) qt.ClearGrid();
        if (_client == null) return;
        // Connection state is cleared before the await, so other code sees the form as
        // disconnected immediately; errors while disposing are ignored.
        var client = _client;
        _client = null;
        _connectedDsn = null;
        _connItem = null;
        _connName = _connPlatform = null;
        _runButton.Enabled = false;
        _connLabel.Text = "Desconectado";
        SetConnLabelConnected(false);
        try { await client.DisposeAsync(); } catch { }
    }

    /// <summary>Colore o texto do status de conexão: verde em claro, verde-claro em escuro.</summary>
    private void SetConnLabelConnected(bool connected)
    {
        // Green shades mark a live connection and grey marks a disconnected one, each chosen for a
        // light or dark theme.
        _connLabel.ForeColor = connected
            ? (_theme.IsDark ? Color.FromArgb(126, 231, 135) : Color.FromArgb(0, 110, 0))
            : (_theme.IsDark ? Color.FromArgb(200, 200, 200) : Color.FromArgb(80, 80, 80));
    }

    /// <summary>
    /// Run and Cancel are never enabled together, and both stay disabled while there is no client.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        UseWaitCursor = busy;
        _runButton.Enabled = !busy && _client != null;
        _cancelButton.Enabled = busy && _client != null;
    }

    // helpers --------------------------------------------------------

    /// <summary>Marca operação em background (barra de progresso visível).</summary>
    private void BeginBackgroundLoad()
    {
        // Counts overlapping loads; EndBackgroundLoad hides the bar only when the count returns to
        // zero, and clamps it so an extra end call cannot make it negative.
        _bgLoads++;
        _progress.Visible = true;
    }

    private void EndBackgroundLoad()
    {
        if (--_bgLoads <= 0)
        {
            _bgLoads = 0;
            _progress.Visible = false;
        }
    }

    /// <summary>
    /// Error text uses a red that stays readable on the dark theme; other text uses the theme's
    /// status colour.
    /// </summary>
    private void SetStatus(string text, bool isError = false)
    {
        _statusLabel.Text = text;
        _statusLabel.ForeColor = isError
            ? (_theme.IsDark ? Color.FromArgb(255, 145, 125) : Color.Firebrick)
            : _theme.StatusText;
    }

    /// <summary>Nomes dos objetos dos kinds pedidos.</summary>
    private IEnumerable<string> ObjectsOfKinds(string[] kinds)
        => kinds.SelectMany(k => _objects.TryGetValue(k, out var l) ? l.Select(o => o.Name) : Enumerable.Empty<string>());

    // events ---------------------------------------------------------
    private void OnRestoreWindowRequested(object sender, EventArgs e)
    {
        RestoreWindow();
    }

    /// <summary>
    /// Connecting is awaited first, then the update check and the server session start without
    /// being awaited.
    /// </summary>
    private async void OnFormLoad(object sender, EventArgs e)
    {
        ApplyLayout();
        ApplyTheme(_theme, false);
        await AutoConnectAsync();
        _ = CheckForUpdateAsync();
        _ = StartServerSessionAsync();
    }

    /// <summary>
    /// The SSH tunnels are disposed only after the client's disposal finishes, so the connection
    /// closes before its tunnel.
    /// </summary>
    private async void OnFormClosing(object sender, FormClosingEventArgs e)
    {
        SaveLayout();
        await DisconnectAsync();
        foreach (var t in _sshTunnels.Values) t.Dispose();
        _sshTunnels.Clear();
    }

    /// <summary>
    /// Tab state is written only when something marked it dirty, and the flag is reset after each
    /// save.
    /// </summary>
    private void OnSaveTabsTick(object sender, EventArgs e)
    {
        if (_tabsDirty) { SaveTabsState(); _tabsDirty = false; }
    }

    /// <summary>
    /// Empty status text is not copied, and clipboard errors are ignored.
    /// </summary>
    private void CopyStatusToClipboard() { try { if (!string.IsNullOrEmpty(_statusLabel.Text)) Clipboard.SetText(_statusLabel.Text); } catch { } }
}
