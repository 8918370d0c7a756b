/*
 * Runs a procedure's debug document as a notebook: a toolbar sits above a split view, with a step
 * timeline on top and a read-only details text box below. Each step is run by raising
 * ExecuteStepRequested. Its result is stored in _executions under its StepId and copied to the
 * step's LastExecution, and then the row status and the details panel are refreshed. "Run until"
 * and "run all" first clear every result and rebuild the timeline, then await the steps one by one
 * in document order. Values typed for parameters live in _paramValues and feed
 * BuildParameterSeedSql, and ParametersSeeded is cleared whenever a reset or an edit makes the
 * seed stale.
 */
using AlviFen.Core.Debugging;

namespace AlviFen.App;

/// <summary>
/// Aba que executa um <see cref="DebugNotebookDocument"/> como um notebook: cada
/// etapa tem sua aba propria de resultados e e executada (e reexecutada) de forma
/// independente.
/// </summary>
public sealed class NotebookDebugTab : TabPage
{
    /// <summary>
    /// Executa um step.
    /// </summary>
    public event Func<NotebookDebugTab, DebugStep, Task<DebugStepExecution>>? ExecuteStepRequested;

    /// <summary>
    /// Abre o SQL da etapa no editor principal.
    /// </summary>
    public event Action<NotebookDebugTab, DebugStep>? OpenStepSqlRequested;

    private readonly ToolStrip _toolbar = new() { GripStyle = ToolStripGripStyle.Hidden };
    private readonly ListView _timeline = new();
    private readonly TextBox _details = new();
    private readonly SplitContainer _split = new() { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
    /// <summary>
    /// Stored results keyed by StepId; a step with no entry is shown as Pendente, and clearing this
    /// dictionary is what turns every row back to pending.
    /// </summary>
    private readonly Dictionary<int, DebugStepExecution> _executions = new();
    /// <summary>
    /// Case-insensitive keys, so a parameter name that differs only in case still maps to the same
    /// stored value.
    /// </summary>
    private readonly Dictionary<string, string> _paramValues = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once the splitter has been placed, so later resizes no longer move it.
    /// </summary>
    private bool _splitInit;

    /// <summary>
    /// Gets or sets a value indicating whether parameter seed was added to the notebook session.
    /// </summary>
    public bool ParametersSeeded { get; set; }
    /// <summary>
    /// Preferred splitter distance in pixels; it is only applied once the split can hold it without
    /// clamping.
    /// </summary>
    private const int DesiredSplitter = 430;
    private Theme _theme;

    public NotebookDebugTab(DebugNotebookDocument document, QueryTab sourceTab, Theme theme)
    {
        Document = document;
        SourceTab = sourceTab;
        _theme = theme;
        // The tab caption is the procedure name followed by the notebook marker.
        Text = document.ProcedureName + " [Notebook]";

        _toolbar.Dock = DockStyle.Top;
        AddButton("Executar proxima", async () => await ExecuteNextAsync());
        AddButton("Executar ate aqui", async () => await ExecuteUntilSelectedAsync());
        AddButton("Executar tudo", async () => await ExecuteAllAsync());
        // Reset is synchronous and is wrapped in a completed task so that it fits the same button
        // helper as the async actions.
        AddButton("Reiniciar", () => { ResetExecutions(); return Task.CompletedTask; });
        // The parameters button exists only when the document declares at least one parameter.
        if (document.Parameters.Count > 0)
        {
            AddButton("Parametros", () =>
            {
                EditParameters();
                return Task.CompletedTask;
            });
        }
        _toolbar.Items.Add(new ToolStripSeparator());
        AddButton("Ver SQL", () =>
        {
            OpenSelectedSql();
            return Task.CompletedTask;
        });

        foreach (DebugParameter p in document.Parameters)
        {
            // Defaults are stored unquoted, for example 'abc' becomes abc, so the dialog shows
            // plain text and FormatLiteral adds the quotes back when the seed is built.
            _paramValues[p.Name] = StripQuotes(p.DefaultValue);
        }

        _timeline.Dock = DockStyle.Fill;
        _timeline.View = View.Details;
        _timeline.FullRowSelect = true;
        _timeline.HideSelection = false;
        _timeline.MultiSelect = false;
        _timeline.Columns.Add("#", 44);
        _timeline.Columns.Add("Status", 78);
        _timeline.Columns.Add("Etapa", 280);
        _timeline.Columns.Add("Tipo", 120);
        _timeline.Columns.Add("Alvo", 130);
        _timeline.SelectedIndexChanged += (_, _) => RenderDetails();
        // A double click reruns from scratch up to the clicked step, because
        // ExecuteUntilSelectedAsync resets all results first.
        _timeline.DoubleClick += async (_, _) => await ExecuteUntilSelectedAsync();

        _details.Dock = DockStyle.Fill;
        _details.Multiline = true;
        _details.ReadOnly = true;
        _details.ScrollBars = ScrollBars.Both;
        _details.WordWrap = false;
        _details.Font = new Font("Consolas", 10);

        _split.Panel1MinSize = 40;
        _split.Panel2MinSize = 60;
        _split.Panel1.Controls.Add(_timeline);
        _split.Panel2.Controls.Add(_details);

        Controls.Add(_split);
        // The toolbar is added after the fill-docked split so that WinForms docks it first and it
        // claims the top strip; the split then fills the space left below it.
        Controls.Add(_toolbar);
        PopulateTimeline();
        // At this point _theme already equals theme, so the row-colour loop in ApplyTheme treats
        // every row as default-coloured.
        ApplyTheme(theme);
    }

    /// <summary>
    /// Gets the document.
    /// </summary>
    public DebugNotebookDocument Document { get; }

    /// <summary>
    /// Gets the source tab.
    /// </summary>
    public QueryTab SourceTab { get; }

    /// <summary>
    /// Keeps trying on each resize until the preferred distance fits; after one attempt, _splitInit
    /// stops further changes.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        if (_splitInit)
        {
            return;
        }

        int? desired = SafeSplitterDistance(_split.Width, _split.Panel1MinSize, _split.Panel2MinSize, DesiredSplitter);
        // A value clamped below DesiredSplitter means the tab is still too small, so it waits
        // instead of locking in a cramped layout.
        if (!desired.HasValue || desired.Value < DesiredSplitter)
        {
            return; // aba ainda muito estreita: tenta de novo no proximo redimensionamento
        }

        // The flag is set before the assignment, so a distance the control rejects is not retried
        // on every later resize.
        _splitInit = true;
        try
        {
            _split.SplitterDistance = desired.Value;
        }
        catch
        {
            // limites ainda incompativeis com o tamanho atual: segue sem travar
        }
    }

    /// <summary>
    /// Example with panel minimums 40 and 60 and a desired 430: width 600 gives max 540, which
    /// returns 430; width 450 gives max 390, which returns 390; width 90 gives max 30, which is not
    /// above 40, so it returns null.
    /// </summary>
    public static int? SafeSplitterDistance(int width, int panel1Min, int panel2Min, int desired)
    {
        int max = width - panel2Min;
        if (max <= panel1Min)
        {
            return null; // nao cabe o painel de detalhes minimo: adia o ajuste
        }

        return Math.Clamp(desired, panel1Min, max);
    }

    public void ApplyTheme(Theme theme)
    {
        // The previous theme is kept so that rows still using its default text colour can be told
        // apart from rows coloured by status.
        var old = _theme;
        _theme = theme;
        BackColor = theme.EditorBack;
        ForeColor = theme.EditorText;
        _toolbar.BackColor = theme.Chrome;
        _toolbar.ForeColor = theme.ChromeText;
        _toolbar.Renderer = new ToolStripProfessionalRenderer(new ThemedColorTable(theme));
        _split.BackColor = theme.Border;
        _timeline.BackColor = theme.ListBack;
        _timeline.ForeColor = theme.ListText;
        foreach (ListViewItem item in _timeline.Items)   // as linhas já listadas têm cor própria (a do status fica)
        {
            item.BackColor = theme.ListBack;
            // Only rows in the old default colour move to the new one, so green, coral and khaki
            // status colours stay.
            if (item.ForeColor == old.ListText) item.ForeColor = theme.ListText;
        }
        _details.BackColor = theme.EditorBack;
        _details.ForeColor = theme.EditorText;
        foreach (ToolStripItem it in _toolbar.Items)
        {
            it.BackColor = theme.Chrome;
            it.ForeColor = theme.ChromeText;
        }
    }

    private void AddButton(string text, Func<Task> action)
    {
        var b = new ToolStripButton(text);
        // The click handler awaits the action, so a long run keeps the UI thread responsive.
        b.Click += async (_, _) => await action();
        _toolbar.Items.Add(b);
    }

    private void PopulateTimeline()
    {
        // Rows are rebuilt from the steps, and their status comes from _executions, so a rebuild
        // after a reset shows every step as pending.
        _timeline.BeginUpdate();
        _timeline.Items.Clear();
        foreach (DebugStep step in Document.Steps)
        {
            _ = _timeline.Items.Add(ItemFor(step));
        }
        if (_timeline.Items.Count > 0)
        {
            // The first row is selected so that the details panel has a step to show.
            _timeline.Items[0].Selected = true;
        }
        _timeline.EndUpdate();
        RenderDetails();
    }

    private ListViewItem ItemFor(DebugStep step)
    {
        // StepId is padded to two digits, so 7 shows as 07; Tag keeps the step so that selection
        // and status updates can map a row back to it.
        var item = new ListViewItem(step.StepId.ToString("00"))
        {
            Tag = step,
            BackColor = _theme.ListBack,
            ForeColor = _theme.ListText,
        };
        _ = item.SubItems.Add(StatusFor(step));
        _ = item.SubItems.Add(step.Title);
        _ = item.SubItems.Add(KindLabel(step.Kind));
        _ = item.SubItems.Add(step.TargetObject ?? "");
        return item;
    }

    /// <summary>
    /// Pattern order matters: a result with Executed false is Pendente even if Success is false;
    /// otherwise Success false gives Erro and anything else gives OK.
    /// </summary>
    private string StatusFor(DebugStep step) => _executions.TryGetValue(step.StepId, out DebugStepExecution? execution)
        ? execution switch
        {
            { Executed: false } => "Pendente",
            { Success: false } => "Erro",
            _ => "OK",
        }
        : "Pendente";

    /// <summary>
    /// Any kind not listed here is labelled SQL.
    /// </summary>
    private static string KindLabel(DebugStepKind kind) => kind switch
    {
        DebugStepKind.DeclareTempTable => "TEMP TABLE",
        DebugStepKind.SelectIntoTemp => "SELECT INTO",
        DebugStepKind.SelectIntoVariable => "SELECT VAR",
        DebugStepKind.SetVariable => "SET",
        DebugStepKind.Insert => "INSERT",
        DebugStepKind.Update => "UPDATE",
        DebugStepKind.Delete => "DELETE",
        DebugStepKind.If => "IF",
        DebugStepKind.ElseIf => "ELSEIF",
        DebugStepKind.Else => "ELSE",
        DebugStepKind.Call => "CALL",
        DebugStepKind.SelectFinal => "SELECT FINAL",
        _ => "SQL",
    };

    /// <summary>
    /// MultiSelect is off, so at most one row is selected and the first selected item is that row.
    /// </summary>
    private DebugStep? SelectedStep => _timeline.SelectedItems.Count == 0 ? null : _timeline.SelectedItems[0].Tag as DebugStep;

    private async Task ExecuteNextAsync()
    {
        // Picks the first step, in document order, that has no stored result; once every step has
        // a result, it reruns the selected step instead.
        DebugStep? next = Document.Steps.FirstOrDefault(step => !_executions.ContainsKey(step.StepId)) ?? SelectedStep;
        if (next is not null)
        {
            await ExecuteOneAsync(next);
        }
    }

    private async Task ExecuteUntilSelectedAsync()
    {
        // The selection is captured before the reset, because PopulateTimeline inside the reset
        // selects the first row again.
        DebugStep? selected = SelectedStep;
        if (selected is null)
        {
            return;
        }
        ResetExecutions();
        // Steps are filtered by StepId against the selected one; a failed step does not stop the
        // loop, because ExecuteOneAsync records the error instead of throwing.
        foreach (DebugStep step in Document.Steps.Where(step => step.StepId <= selected.StepId))
        {
            await ExecuteOneAsync(step);
        }
    }

    private async Task ExecuteAllAsync()
    {
        ResetExecutions();
        foreach (DebugStep step in Document.Steps)
        {
            await ExecuteOneAsync(step);
        }
    }

    private async Task ExecuteOneAsync(DebugStep step)
    {
        // With no subscriber, nothing runs and the step keeps its current status.
        if (ExecuteStepRequested is null)
        {
            return;
        }

        // The row is marked before the await so that the step shows as running while the handler
        // works.
        MarkStatus(step, "Executando");
        try
        {
            DebugStepExecution execution = await ExecuteStepRequested(this, step);
            _executions[step.StepId] = execution;
            step.LastExecution = execution;
            MarkStatus(step, execution.Success ? "OK" : "Erro");
        }
        catch (Exception exception)
        {
            // An exception from the handler becomes a failed execution record carrying the
            // exception message, so StatusFor and the details panel show Erro for this step.
            var failed = new DebugStepExecution(step.StepId, true, false, exception.Message, TimeSpan.Zero, null, [], [new DebugAlert("erro", exception.Message, null)], null, null);
            _executions[step.StepId] = failed;
            step.LastExecution = failed;
            MarkStatus(step, "Erro");
        }
        // The executed row is selected so the details panel shows its result; during a full run,
        // the selection follows the progress.
        SelectStep(step);
        RenderDetails();
    }

    private void MarkStatus(DebugStep step, string status)
    {
        ListViewItem? item = _timeline.Items.Cast<ListViewItem>().FirstOrDefault(i => (i.Tag as DebugStep)?.StepId == step.StepId);
        if (item is null)
        {
            return;
        }
        // Index 1 is the Status column, because sub-item 0 holds the # text.
        item.SubItems[1].Text = status;
        // Any status other than the three known ones falls back to the theme's list text colour.
        item.ForeColor = status switch
        {
            "OK" => System.Drawing.Color.LightGreen,
            "Erro" => System.Drawing.Color.LightCoral,
            "Executando" => System.Drawing.Color.Khaki,
            _ => _theme.ListText,
        };
    }

    private void SelectStep(DebugStep step)
    {
        foreach (ListViewItem item in _timeline.Items)
        {
            item.Selected = (item.Tag as DebugStep)?.StepId == step.StepId;
        }
    }

    private void ResetExecutions()
    {
        // Clears results both here and on each step, then rebuilds the timeline so that every row
        // reads Pendente.
        _executions.Clear();
        foreach (DebugStep step in Document.Steps)
        {
            step.LastExecution = null;
        }
        // Resetar o notebook (Reiniciar) descarta a sessao: os parametros seedados
        // precisam ser injetados novamente na proxima execucao.
        ParametersSeeded = false;
        PopulateTimeline();
    }

    private void EditParameters()
    {
        using var form = new NotebookParametersForm(Document.Parameters, _paramValues, _theme);
        // A cancelled dialog leaves both the stored values and the seed flag untouched.
        if (form.ShowDialog(FindForm()) != DialogResult.OK)
        {
            return;
        }
        foreach (KeyValuePair<string, string> kv in form.Values)
        {
            // Returned values are merged in; a name the form does not return keeps its previous
            // value.
            _paramValues[kv.Key] = kv.Value;
        }
        // Valores alterados: o seed precisa ser injetado novamente na proxima execucao.
        ParametersSeeded = false;
    }

    /// <summary>
    /// Builds the SQL seed (parametros + vars declaradas) que deve rodar antes da
    /// primeira etapa do notebook, para as vars resolverem em sessoes novas.
    /// </summary>
    public string BuildParameterSeedSql()
    {
        var seed = new List<(string Name, string Type, string? Value)>();
        foreach (DebugParameter p in Document.Parameters)
        {
            // A missing or blank value becomes null through FormatLiteral, so the parameter is
            // seeded without a value.
            seed.Add((p.Name, p.Type, FormatLiteral(p.Type, _paramValues.TryGetValue(p.Name, out string? v) ? v : null)));
        }

        // Variaveis declaradas em @/let (ex.: @_count = @_x - 1): precisam existir
        // antes da etapa.
        foreach ((string name, string type) in NotebookStepSql.ExtractLocalVariables(Document.OriginalSql))
        {
            // A local variable with the same name as a parameter, ignoring case, is skipped so
            // that the name is not seeded twice.
            if (Document.Parameters.Any(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            seed.Add((name, type, null));
        }

        return NotebookStepSql.SeedParameters(seed);
    }

    private static string StripQuotes(string value)
    {
        // A null value becomes empty. For example, 'O''Brien' becomes O'Brien, while a lone quote
        // is left unchanged because it is shorter than two characters.
        string v = (value ?? "").Trim();
        return v.Length >= 2 && v.StartsWith("'", StringComparison.Ordinal) && v.EndsWith("'", StringComparison.Ordinal)
            ? v[1..^1].Replace("''", "'")
            : v;
    }

    /// <summary>
    /// Formata um valor digitado para uso como literal SQL. Vazio vira NULL; números
    /// ficam sem aspas; o resto é entre aspas simples com escape.
    /// </summary>
    private static string? FormatLiteral(string? type, string? raw)
    {
        // Examples: type int with 42 gives 42; type varchar with O'Brien gives 'O''Brien'; NULL in
        // any case gives the null keyword; '7' is passed through unchanged.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        raw = raw.Trim();
        if (raw.Equals("null", StringComparison.OrdinalIgnoreCase))
        {
            return "null";
        }

        if (raw.Length > 1 && raw.StartsWith("'", StringComparison.Ordinal) && raw.EndsWith("'", StringComparison.Ordinal))
        {
            return raw; // já é um literal quotado
        }

        string t = (type ?? "").ToLowerInvariant();
        // Numeric types are detected by substring, so bigint, numeric and decimal all match and
        // stay unquoted.
        bool numeric = t.Contains("int") || t.Contains("num") || t.Contains("dec") || t.Contains("float") || t.Contains("real") || t.Contains("double") || t.Contains("money");
        return numeric ? raw : "'" + raw.Replace("'", "''") + "'";
    }

    private void OpenSelectedSql()
    {
        // With no row selected, nothing is raised.
        DebugStep? step = SelectedStep;
        if (step is not null)
        {
            OpenStepSqlRequested?.Invoke(this, step);
        }
    }

    /// <summary>
    /// Renderiza o painel de detalhes: cabecalho do step + resultado da ultima execucao
    /// (status, tempo, linhas afetadas, result sets e erro) e a SQL da etapa.
    /// </summary>
    private void RenderDetails()
    {
        // If nothing is selected, the first step is described; only an empty document shows the
        // no-steps message.
        DebugStep? step = SelectedStep ?? Document.Steps.FirstOrDefault();
        if (step is null)
        {
            _details.Text = "Nenhuma etapa gerada.";
            return;
        }

        var lines = new List<string>
        {
            $"Etapa {step.StepId:00} - {step.Title}",
            "Tipo: " + KindLabel(step.Kind),
            $"Linhas: {step.StartLine + 1} ate {step.EndLine + 1}",
            "Alvo: " + (step.TargetObject ?? "-"),
            "Le: " + (step.ReadObjects.Count == 0 ? "-" : string.Join(", ", step.ReadObjects)),
            "Escreve: " + (step.WriteObjects.Count == 0 ? "-" : string.Join(", ", step.WriteObjects)),
            "",
        };

        // The execution summary appears only for steps that have a stored result in this session.
        if (_executions.TryGetValue(step.StepId, out DebugStepExecution? execution))
        {
            lines.Add("Resumo da execucao:");
            lines.Add("Status: " + (execution.Success ? "OK" : "Erro"));
            // N0 rounds to whole milliseconds with a group separator, so 1234.6 ms prints as 1,235
            // in cultures that use a comma.
            lines.Add($"Tempo: {execution.Duration.TotalMilliseconds:N0} ms");
            if (execution.AffectedRows.HasValue)
            {
                lines.Add($"Linhas afetadas: {execution.AffectedRows}");
            }

            if (execution.ResultSets.Count > 0)
            {
                lines.Add("Result sets: " + string.Join("; ", execution.ResultSets.Select(r => $"{r.Name}: {r.RowCount} linha(s)")));
            }

            if (!string.IsNullOrWhiteSpace(execution.ErrorMessage))
            {
                lines.Add("Erro: " + execution.ErrorMessage);
            }

            lines.Add("");
        }

        lines.Add("SQL da etapa:");
        lines.Add(step.SqlText);

        _details.Text = string.Join(Environment.NewLine, lines);
    }
}
