/*
 * Runs a side-panel chat in which the user asks an external AI agent about SQL, with every host
 * interaction passed into the constructor as a delegate. A send builds a prompt from fixed
 * instructions, optional host context, the replayed history and the new message, then asks the
 * selected agent. The answer is checked against the host's SQL validator, and the agent gets one
 * correction round if problems are found. Only then is the answer shown and recorded. The last
 * answer stays available for inserting its SQL block into the editor or opening it as an HTML
 * report.
 */
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using FastColoredTextBoxNS;
using AlviFen.Core.Editing;

namespace AlviFen.App;

/// <summary>
/// Painel lateral do "Assistente de SQL" (IA embutida). Conversa livre com Claude/Codex,
/// opcionalmente injetando o schema + o SQL do editor, e com botão "Inserir SQL" que joga o
/// bloco ```sql da resposta no editor ativo.
/// </summary>
public sealed class AssistantPanel : UserControl
{
    private readonly IReadOnlyList<AiAgentInfo> _agents;
    private readonly Func<string> _dialect;
    private readonly Func<Task<string>> _contextProvider;
    private readonly Func<string, Task<SqlValidation>> _validateSql;
    private readonly Action<string> _insertSql;
    /// <summary>
    /// Completed exchanges as user/assistant pairs, replayed in full into every prompt; emptied by
    /// NewSession.
    /// </summary>
    private readonly List<(string role, string text)> _history = new();

    private readonly Panel _header;
    private readonly Label _title;
    private readonly Button _newSession, _hide;
    private readonly ComboBox _agentCombo;
    private readonly CheckBox _includeContext;
    private readonly RichTextBox _chat;
    private readonly FastColoredTextBox _input;
    private readonly AutocompleteMenu _inputAc;
    private readonly Button _send, _insert, _html;
    /// <summary>
    /// Non-null only while a request runs, and it doubles as the busy flag that makes SendAsync
    /// refuse a second concurrent send.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Source for both "Inserir SQL" and "Abrir HTML"; an empty string means there is no answer
    /// yet.
    /// </summary>
    private string _lastAnswer = "";
    private Theme _theme;

    public event EventHandler? HideRequested;

    public AssistantPanel(IReadOnlyList<AiAgentInfo> agents, Func<string> dialect,
        Func<Task<string>> contextProvider, Func<IReadOnlyList<string>> tablesProvider,
        Func<IReadOnlyList<string>> objectsProvider,
        Func<string, IReadOnlyList<string>> cachedColumns, Action<string> requestColumns,
        Func<string, Task<SqlValidation>> validateSql,
        Action<string> insertSql, Theme t)
    {
        _agents = agents;
        _dialect = dialect;
        _contextProvider = contextProvider;
        _validateSql = validateSql;
        _insertSql = insertSql;
        _theme = t;
        Dock = DockStyle.Right;

        // Cabeçalho
        _header = new Panel { Dock = DockStyle.Top, Height = 30 };
        _title = new Label { Text = "  Assistente de SQL (IA)", Dock = DockStyle.Left, AutoSize = false, Width = 170, TextAlign = ContentAlignment.MiddleLeft };
        _newSession = new Button { Text = "Nova sessão", Dock = DockStyle.Right, Width = 100, FlatStyle = FlatStyle.Flat };
        _hide = new Button { Text = "✕", Dock = DockStyle.Right, Width = 30, FlatStyle = FlatStyle.Flat };
        _hide.FlatAppearance.BorderSize = 0;
        _hide.Click += delegate { HideRequested?.Invoke(this, EventArgs.Empty); };
        _newSession.FlatAppearance.BorderSize = 0;
        _newSession.Click += delegate { NewSession(); };
        _header.Controls.Add(_title); _header.Controls.Add(_hide); _header.Controls.Add(_newSession);

        // Toolbar (agente + contexto)
        var bar = new Panel { Dock = DockStyle.Top, Height = 28, Padding = new Padding(4, 2, 4, 2) };
        _agentCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
        foreach (var a in agents) _agentCombo.Items.Add(a.Display);
        // Preselecting the first agent keeps Selected non-null whenever agents exist.
        if (_agentCombo.Items.Count > 0) _agentCombo.SelectedIndex = 0;
        _includeContext = new CheckBox { Text = "Contexto", Checked = true, Dock = DockStyle.Right, AutoSize = true };
        bar.Controls.Add(_agentCombo); bar.Controls.Add(_includeContext);

        // Chat
        _chat = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, Font = new Font("Segoe UI", 9.5f) };

        // Entrada
        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 84, Padding = new Padding(4) };
        _input = new FastColoredTextBox { Dock = DockStyle.Fill, WordWrap = true, ShowLineNumbers = false, AutoIndent = false, Font = new Font("Segoe UI", 9.5f) };
        // Mesmo motor de autocomplete do editor: digitar "@" abre a lista de tabelas/objetos e
        // depois as colunas via "." (tabela.coluna).
        _inputAc = new AutocompleteMenu(_input)
        {
            MinFragmentLength = 1,
            AllowTabKey = true,
            AppearInterval = 100,
            SearchPattern = @"[@\w]",
        };
        // Mentions are fed from the host's table and object providers and its column cache, and
        // requestColumns is handed along as well.
        _inputAc.Items.SetAutocompleteItems(new MentionAutocompleteSource(_input, tablesProvider, objectsProvider, cachedColumns, requestColumns));
        // Ctrl+Enter sends; SuppressKeyPress stops Enter from also inserting a newline. The task
        // is discarded, and SendAsync catches its own errors.
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && e.Control) { e.SuppressKeyPress = true; _ = SendAsync(); } };
        _send = new Button { Text = "Enviar", Dock = DockStyle.Right, Width = 80 };
        _insert = new Button { Text = "Inserir SQL", Dock = DockStyle.Right, Width = 90 };
        _html = new Button { Text = "Abrir HTML", Dock = DockStyle.Right, Width = 92 };
        _send.Click += async (_, _) => await SendAsync();
        _insert.Click += (_, _) => InsertLastSql();
        _html.Click += (_, _) => OpenLastAnswerHtml();
        _html.Enabled = false;
        bottom.Controls.Add(_input); bottom.Controls.Add(_send); bottom.Controls.Add(_insert); bottom.Controls.Add(_html);

        // WinForms docks the last-added control first, so the header ends up topmost, the bar sits
        // below it, the bottom panel takes the bottom, and the Fill chat added first gets the
        // remaining space.
        Controls.Add(_chat); Controls.Add(bottom); Controls.Add(bar); Controls.Add(_header);
        // With no agents the input still accepts text, but SendAsync stops because Selected is
        // null.
        if (agents.Count == 0)
        {
            _send.Enabled = false; _insert.Enabled = false; _html.Enabled = false;
            AppendSystem("Nenhum CLI de IA encontrado (claude, codex). Instale um e reabra.");
        }
        else AppendSystem(Intro);
        ApplyTheme(t);
    }

    public void ApplyTheme(Theme t)
    {
        // Stored so the current theme is known after a later re-theme call.
        _theme = t;
        BackColor = t.Chrome; ForeColor = t.ChromeText;
        _header.BackColor = t.StatusBack;
        _title.ForeColor = t.StatusText;
        _hide.ForeColor = t.StatusText; _hide.BackColor = t.StatusBack;
        _newSession.ForeColor = t.StatusText;
        _newSession.BackColor = t.StatusBack;
        _html.ForeColor = t.StatusText; _html.BackColor = t.StatusBack;
        _chat.BackColor = t.EditorBack; _chat.ForeColor = t.EditorText;
        _input.BackColor = t.ListBack; _input.ForeColor = t.ListText;
        _agentCombo.BackColor = t.ListBack; _agentCombo.ForeColor = t.ListText;
        _includeContext.ForeColor = t.ChromeText;
    }

    public void FocusInput() => _input.Focus();

    /// <summary>
    /// Returns null when nothing is selected or the index falls outside the agent list.
    /// </summary>
    private AiAgentInfo? Selected => _agentCombo.SelectedIndex >= 0 && _agentCombo.SelectedIndex < _agents.Count ? _agents[_agentCombo.SelectedIndex] : null;

    private async Task SendAsync()
    {
        // Re-entrancy guard: a click or Ctrl+Enter during a running request is ignored.
        if (_cts != null) return;
        // Trimming and mojibake repair happen before the emptiness check, so whitespace-only input
        // sends nothing.
        var msg = TextEncodingRepair.RepairMojibake(_input.Text.Trim());
        if (msg.Length == 0) return;
        AiAgentInfo? agent = Selected;
        if (agent == null) return;

        _input.Clear();
        AppendRole("Você", msg, isUser: true);
        // Locks input for the duration of the request; the finally block always unlocks it.
        _send.Enabled = false; _input.Enabled = false; _html.Enabled = false;
        AppendSystem(agent.Display + " pensando...");

        _cts = new CancellationTokenSource();
        try
        {
            // The prompt is built before this message is added to _history, so it appears once, as
            // the final USUÁRIO block, and is not duplicated.
            var prompt = await BuildPromptAsync(msg);
            var answer = await AiAgents.AskAsync(agent, prompt, _cts.Token);

            // Auto-validação: confere colunas/tabelas citadas na resposta contra o schema REAL
            // antes de mostrar. Se algo não existir, pede UMA correção à IA com os erros pontuais.
            answer = await ValidateAndFixAsync(agent, answer, _cts.Token);
            answer = TextEncodingRepair.RepairMojibake(answer);

            // History is written only on success, so failed or cancelled turns are never replayed
            // to the agent.
            _history.Add(("user", msg));
            _history.Add(("assistant", answer));
            _lastAnswer = answer;
            AppendRole(agent.Display, answer, isUser: false);
            _html.Enabled = true;
        }
        catch (OperationCanceledException) { AppendSystem("(cancelado)"); }
        catch (Exception ex) { AppendSystem("Erro: " + ex.Message); }
        finally
        {
            // Clearing _cts reopens the send guard. The HTML button follows _lastAnswer, so after
            // a failure the previous answer can still be opened.
            _cts?.Dispose(); _cts = null;
            _send.Enabled = true; _input.Enabled = true; _html.Enabled = !string.IsNullOrWhiteSpace(_lastAnswer); _input.Focus();
        }
    }

    private void NewSession()
    {
        // Signals cancellation to any running request through the shared token, then drops all
        // conversation state so the next prompt starts without history.
        _cts?.Cancel();
        _history.Clear(); _lastAnswer = ""; _html.Enabled = false;
        _chat.Clear(); _input.Clear();
        AppendSystem("Nova sessão iniciada. " + Intro);
        _input.Focus();
    }

    private void InsertLastSql()
    {
        // Only the first fenced block is used, via the same sql-first, generic-fence fallback as
        // ExtractSql.
        var sql = ExtractSql(_lastAnswer);
        if (sql == null) { AppendSystem("Nenhum bloco de SQL na última resposta."); return; }
        _insertSql(sql);
        AppendSystem("SQL inserido no editor.");
    }

    private void OpenLastAnswerHtml()
    {
        if (string.IsNullOrWhiteSpace(_lastAnswer))
        {
            AppendSystem("Ainda não há resposta para abrir em HTML.");
            return;
        }

        // The timestamp in the name has one-second resolution, so each export normally gets a new
        // file in the temp folder.
        var path = Path.Combine(Path.GetTempPath(), $"AlviFen-analise-{DateTime.Now:yyyyMMdd-HHmmss}.html");
        var html = AssistantHtmlReport.Build("Relatorio de analise SQL", _dialect(), _lastAnswer, DateTimeOffset.Now);
        try
        {
            // UTF8Encoding(true) writes a BOM; the report is then opened with the shell's default
            // handler for .html.
            File.WriteAllText(path, html, new UTF8Encoding(true));
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            AppendSystem("Relatório HTML aberto no navegador.");
        }
        catch (Exception ex)
        {
            AppendSystem("Não foi possível abrir o HTML: " + ex.Message);
        }
    }

    /// <summary>Extrai o conteúdo do primeiro bloco ```sql ... ``` (ou ``` ... ```).</summary>
    private static string? ExtractSql(string text)
    {
        // The lazy .*? stops at the first closing fence, and Singleline lets it span lines. For
        // example, "a ```sql\nSELECT 1\n``` b" yields "SELECT 1".
        var m = Regex.Match(text, @"```sql\s*(.*?)```", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        if (m.Success) return m.Groups[1].Value.Trim();
        m = Regex.Match(text, @"```\s*(.*?)```", RegexOptions.Singleline);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private async Task<string> BuildPromptAsync(string userMsg)
    {
        var sb = new StringBuilder();
        // Order matters: instructions, encoding note, optional context, history, then the new
        // message and a closing marker that cues the answer.
        sb.AppendLine("Você é um assistente especialista em SQL para " + _dialect() + ". Ajude a construir, analisar e otimizar consultas, procedures e funções, e a implementar regras de negócio. Responda em português do Brasil, direto ao ponto, com o SQL pronto para colar em bloco ```sql.");
        sb.AppendLine();
        sb.AppendLine("REGRA ABSOLUTA — É PROIBIDO INVENTAR: use SOMENTE tabelas e colunas que aparecem no CONTEXTO abaixo (ou tabelas temporárias #... presentes no SQL). NUNCA escreva o nome de uma coluna ou tabela que não esteja listada. Antes de usar cada coluna, confira se ela está na lista da tabela dela. Se uma coluna/tabela que você precisaria NÃO estiver no contexto, NÃO a use — diga claramente o que falta ou peça para a tabela ser aberta. Prefira respostas que rodam de primeira a respostas 'completas' com campos imaginados.");
        sb.AppendLine("ENCODING: se aparecerem sequências como Ã, Â, â€ ou � em palavras portuguesas, trate como texto com encoding corrompido, não como valor correto do banco. Preserve acentos corretos em procedures, por exemplo SAÍDA e DEVOLUÇÃO.");
        if (_includeContext.Checked)
        {
            // Context is fetched fresh on every send, so it reflects the editor's current state.
            var ctx = await _contextProvider();
            sb.AppendLine();
            sb.AppendLine("=== CONTEXTO (banco + editor) ===");
            sb.AppendLine(ctx);
        }
        foreach (var (role, text) in _history)
        {
            sb.AppendLine();
            // Any role other than "user" is labelled as the assistant.
            sb.AppendLine(role == "user" ? "USUÁRIO:" : "ASSISTENTE:");
            sb.AppendLine(text);
        }
        sb.AppendLine();
        sb.AppendLine("USUÁRIO:");
        sb.AppendLine(userMsg);
        sb.AppendLine();
        sb.AppendLine("ASSISTENTE (responda agora):");
        return sb.ToString();
    }

    // ---- Auto-correção vs schema real ----

    /// <summary>
    /// Valida os blocos ```sql da resposta contra o schema real. Se houver referências
    /// inexistentes, pede UMA correção à IA listando os erros pontuais; o usuário vê o
    /// resultado final (já corrigido quando possível) ou um aviso do que ainda não confere.
    /// </summary>
    private async Task<string> ValidateAndFixAsync(AiAgentInfo agent, string answer, CancellationToken ct)
    {
        var initial = await ValidateAllSqlAsync(answer);
        // When the validator reports no issue, the answer is returned as-is and no second agent
        // call is made.
        if (initial.Ok) return answer;

        AppendSystem("Conferindo no schema real… encontrei referências que não existem:");
        foreach (var p in initial.Problems) AppendSystem("• " + p);
        AppendSystem("Pedindo correção à IA (1 tentativa)…");

        var fixPrompt = await BuildFixPromptAsync(answer, initial.Problems);
        // Exactly one correction attempt is made; the corrected text is returned whether or not it
        // passes revalidation.
        var corrected = await AiAgents.AskAsync(agent, fixPrompt, ct);

        var finalIssues = await ValidateAllSqlAsync(corrected);
        if (finalIssues.Ok)
        {
            AppendSystem("✔ Corrigido — todas as colunas/tabelas conferem com o schema real.");
            return corrected;
        }
        AppendSystem("⚠ Ainda há referências fora do schema (confira antes de rodar):");
        foreach (var p in finalIssues.Problems) AppendSystem("• " + p);
        return corrected;
    }

    /// <summary>Valida todos os blocos ```sql (ou todo o conteúdo se não houver fence) na resposta.</summary>
    private async Task<SqlValidation> ValidateAllSqlAsync(string answer)
    {
        var all = new List<string>();
        // Problems from every block are merged with exact-string de-duplication, keeping
        // first-seen order.
        foreach (var code in ExtractAllSql(answer))
        {
            var v = await _validateSql(code);
            foreach (var p in v.Problems)
                if (!all.Contains(p)) all.Add(p);
        }
        // An answer with no fenced code produces an empty problem list.
        return new SqlValidation(all);
    }

    private static IEnumerable<string> ExtractAllSql(string text)
    {
        // A lazy iterator: sql-tagged blocks take priority, and generic fences are read only when
        // none exist. Text with no fence yields nothing, and unlike ExtractSql the blocks are not
        // trimmed.
        bool any = false;
        foreach (Match m in Regex.Matches(text, @"```sql\s*(.*?)```", RegexOptions.Singleline | RegexOptions.IgnoreCase))
        {
            any = true;
            yield return m.Groups[1].Value;
        }
        if (!any)
            foreach (Match m in Regex.Matches(text, @"```\s*(.*?)```", RegexOptions.Singleline))
                yield return m.Groups[1].Value;
    }

    /// <summary>Monta um prompt de correção dirigido: lista os erros exatos e pede reescrita usando só o schema real.</summary>
    private async Task<string> BuildFixPromptAsync(string answer, IReadOnlyList<string> problems)
    {
        var sb = new StringBuilder();
        // Carries no chat history, only the problems, the optional context and the answer to
        // rewrite.
        sb.AppendLine("Você é um assistente de SQL para " + _dialect() + ". A sua resposta anterior usou tabelas/colunas que NÃO existem no banco. Corrija usando SOMENTE colunas e tabelas reais do contexto (ou tabelas temporárias #... do código). NÃO invente nada. Se uma coluna pedida não existir, remova-a ou troque pela coluna real equivalente e explique a troca em 1 linha. Responda de novo, completa, com o SQL em bloco ```sql.");
        sb.AppendLine();
        sb.AppendLine("PROBLEMAS DETECTADOS (corrija todos):");
        foreach (var p in problems) sb.AppendLine("- " + p);
        if (_includeContext.Checked)
        {
            var ctx = await _contextProvider();
            sb.AppendLine();
            sb.AppendLine("=== CONTEXTO (schema real — única fonte de verdade) ===");
            sb.AppendLine(ctx);
        }
        sb.AppendLine();
        sb.AppendLine("SUA RESPOSTA ANTERIOR (a corrigir):");
        sb.AppendLine(answer);
        sb.AppendLine();
        sb.AppendLine("Reescreva a resposta corrigida agora:");
        return sb.ToString();
    }

    private void AppendRole(string who, string text, bool isUser)
    {
        // Moving the caret to the end makes the colour and font settings apply to the appended
        // text; resetting them afterwards keeps the next append in default style.
        _chat.SelectionStart = _chat.TextLength;
        _chat.SelectionColor = isUser ? Color.FromArgb(0x56, 0x9C, 0xD6) : Color.FromArgb(0x4E, 0xC9, 0xB0);
        _chat.SelectionFont = new Font(_chat.Font, FontStyle.Bold);
        _chat.AppendText(who + ":\n");
        _chat.SelectionColor = _chat.ForeColor;
        _chat.SelectionFont = _chat.Font;
        // TrimEnd plus a blank line keeps one empty line between chat entries.
        _chat.AppendText(text.TrimEnd() + "\n\n");
        _chat.ScrollToCaret();
    }

    private void AppendSystem(string text)
    {
        _chat.SelectionStart = _chat.TextLength;
        _chat.SelectionColor = Color.Gray;
        _chat.SelectionFont = new Font(_chat.Font, FontStyle.Italic);
        _chat.AppendText(text + "\n\n");
        _chat.SelectionColor = _chat.ForeColor;
        _chat.SelectionFont = _chat.Font;
        _chat.ScrollToCaret();
    }

    /// <summary>
    /// Shown on construction and after each new session.
    /// </summary>
    private const string Intro = "Pergunte, peça SQL, análise de procedure ou descreva uma regra de negócio. Digite @ para inserir uma tabela/coluna/procedure. (Ctrl+Enter envia)";
}
