/*
 * Exercises the AI assistant panel, the SQL schema validator and the HTML report builder against a
 * fixed two-table schema held in memory. DetectStandIn puts stubs/ai/bin at the front of PATH
 * before AiAgents.Detect runs, so the agents found are the scripts in that folder. The panel test
 * sends one question through SendAsync and checks the resulting chat text, then checks how
 * AskAsync fails on cancellation and on a non-zero exit code. Validator reads the same Schema
 * dictionary, so the validator test and the panel see identical tables and columns.
 */
using System.Windows.Forms;
using AlviFen.App;

namespace AlviFen.Tests;

/// <summary>O assistente de IA com o stand-in stubs/ai (claude/codex) no PATH.</summary>
public class AssistantTests
{
    /// <summary>
    /// Keys compare case-insensitively, so a query naming CLIENTE or Pedido still resolves. Each
    /// value is the full column list that the validator quotes back when a column is unknown.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<string>> Schema = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cliente"] = new[] { "cliente_id", "nome", "cidade" },
        ["pedido"] = new[] { "pedido_id", "cliente_id", "valor" },
    };

    /// <summary>
    /// Takes two callbacks. The first lists every table name. The second returns a table's columns,
    /// or null when the table is absent, and that null is how the validator learns a table does not
    /// exist.
    /// </summary>
    private static readonly SqlSchemaValidator Validator = new(() => Schema.Keys.ToList(),
        t => Task.FromResult(Schema.TryGetValue(t, out var c) ? c : null));

    private static List<AiAgentInfo> DetectStandIn()
    {
        // Walks up from the output folder to the folder holding AlviFen.sln, so the stubs path
        // resolves wherever the tests run from.
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "AlviFen.sln"))) dir = Path.GetDirectoryName(dir)!;
        var bin = Path.Combine(dir, "stubs", "ai", "bin");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepends only when PATH does not already start with the folder, so repeated calls do not
        // keep growing it. The change applies to the whole process and stays in place for later
        // tests.
        if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        return AiAgents.Detect();
    }

    [Fact]
    public void Panel_catches_a_missing_column_in_the_answer_and_shows_the_correction_then_cancel_and_failure() => AppTests.OnUi(async () =>
    {
        var agents = DetectStandIn();
        // Como a janela principal junta o painel: agentes detectados, contexto do banco e o validador contra o schema.
        var panel = new AssistantPanel(agents, () => "PostgreSQL",
            () => Task.FromResult("Conexão: alvifen (PostgreSQL)\nTabelas e views: cliente, pedido\nColunas de cliente: cliente_id, nome, cidade\nColunas de pedido: pedido_id, cliente_id, valor\n"),
            () => Schema.Keys.ToList(), () => Schema.Keys.ToList(), t => Schema[t], _ => { }, Validator.ValidateAsync, _ => { }, Theme.Dark);
        // The question asks for desconto, a column that pedido lacks. The panel must therefore
        // flag the first answer and produce a correction.
        AppTests.F<Control>(panel, "_input").Text = "mostre as colunas valor e desconto de pedido";
        await AppTests.Call<Task>(panel, "SendAsync");

        var chat = AppTests.F<RichTextBox>(panel, "_chat").Text;
        Assert.Contains("• A coluna \"desconto\" não existe na tabela \"pedido\"", chat);
        Assert.Contains("✔ Corrigido", chat);
        var answer = AppTests.F<string>(panel, "_lastAnswer");
        // The final answer must close the chat and contain a SELECT with only p.valor, which shows
        // that the corrected answer replaced the invalid one.
        Assert.True(chat.TrimEnd().EndsWith(answer.TrimEnd()) && answer.Contains("```sql\nSELECT p.valor\nFROM pedido p;"), answer);

        var codex = agents.Single(a => a.Kind == AiKind.Codex);
        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before AskAsync is called. ThrowsAnyAsync also accepts subclasses
        // such as TaskCanceledException.
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => AiAgents.AskAsync(codex, "=== CONTEXTO", cancelled.Token));
        // AskAsync surfaces the failed process as an InvalidOperationException whose message
        // includes the exit code.
        var wrongArgs = new AiAgentInfo("Codex", AiKind.Claude, codex.Command); // "codex -p": o CLI sai com erro
        Assert.Contains("código 2", (await Assert.ThrowsAsync<InvalidOperationException>(() => AiAgents.AskAsync(wrongArgs, "=== CONTEXTO", default))).Message);
    });

    [Fact]
    public async Task Validator_flags_unknown_tables_but_not_temp_tables_ctes_literals_or_unqualified_names()
    {
        // One statement covers every case. c.xx is the only bad column and fantasma the only bad
        // table. The CTE t, the temp table #tmp with its alias m, the unqualified sumido, the
        // string literal and the trailing comment must all be ignored.
        var v = await Validator.ValidateAsync(
            "WITH t AS (SELECT 1 x) SELECT c.nome, c.xx, sumido, 'p.nada' FROM cliente c JOIN #tmp m ON m.a = c.cliente_id JOIN t ON t.x = 1 JOIN fantasma f ON f.y = 1 WHERE m.b = 2 -- c.comentario");
        // The expected order puts the fantasma table error before the c.xx column error, even
        // though c.xx comes first in the text. A column error lists the table's real columns.
        Assert.Equal(new[] { "A tabela \"fantasma\" não existe no banco.",
            "A coluna \"xx\" não existe na tabela \"cliente\" (referência c.xx). Colunas reais de cliente: cliente_id, nome, cidade." }, v.Problems);
        // With an empty table list and a lookup that returns null for everything, the unknown
        // table nada is not flagged and the result is Ok.
        Assert.True((await new SqlSchemaValidator(() => new string[0], _ => Task.FromResult<IReadOnlyList<string>?>(null)).ValidateAsync("SELECT a.b FROM nada a")).Ok);
    }

    [Fact]
    public void Html_report_renders_markdown_and_escapes()
    {
        // The title, the markdown and the code all contain <, so each expected fragment also
        // checks HTML escaping. The fixed UTC timestamp makes the generated-at line predictable.
        var html = AssistantHtmlReport.Build("Relatório <x>", "Sybase SQL Anywhere",
            "## Resumo\nUse **índice** em `a<b`\n- um\n- dois\n1. três\n```sql\nSELECT 1 WHERE a < b\n```", new DateTimeOffset(2024, 5, 6, 7, 8, 0, TimeSpan.Zero));
        // Checks how markdown maps to HTML: ## becomes h3, **x** becomes strong and backticks
        // become code. Dash lines form a ul, numbered lines form an ol, and a fenced sql block
        // becomes pre/code with class language-sql.
        foreach (var part in new[] { "<title>Relatório &lt;x&gt;</title>", "Gerado em 06/05/2024 07:08", "<h3>Resumo</h3>",
                     "<p>Use <strong>índice</strong> em <code>a&lt;b</code></p>", "<ul>\n<li>um</li>\n<li>dois</li>\n</ul>\n<ol>\n<li>três</li>\n</ol>",
                     "<pre><code class=\"language-sql\">SELECT 1 WHERE a &lt; b</code></pre>" })
            Assert.Contains(part, html);
    }
}
