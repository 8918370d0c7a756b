using System.Linq;
using System.Text.RegularExpressions;

namespace AlviFen.App;

/// <summary>
/// Rótulos das abas de resultado pela **origem** (nome da tabela/view/procedure), não "Result 1..N".
/// Devolve um <b>rótulo curto</b> por resultado: a fonte de cada SELECT se a contagem bater; senão um
/// rótulo por sentença (split no ';'); senão o mesmo rótulo repetido para todos.
/// Fora do WinForms p/ ser testável.
/// </summary>
public static class ResultSources
{
    // identificador SQL: aspas ANSI "x", crase `x`, colchetes T-SQL [x] ou simples.
    private const string IdQ = @"(?:""[^""]+""|`[^`]+`|\[[^\]]+\]|[#A-Za-z_]\w*)";
    // fonte de dados, opcionalmente qualificada (schema.objeto), com espaços tolerados em volta do ponto.
    private const string FonteDados = @"(?:""[^""]+""|`[^`]+`|\[[^\]]+\]|[#A-Za-z_]\w*)(?:\s*\.\s*(?:""[^""]+""|`[^`]+`|\[[^\]]+\]|[#A-Za-z_]\w*))?";

    public static List<string> Derive(string sql, int count)
    {
        // Zero or negative count yields an empty list and skips all parsing.
        if (count <= 0) return new();
        // 1) fonte de dados de cada SELECT (exceto SELECT ... INTO), em ordem
        var fromClauses = new List<string>();
        // Lazy match with Singleline binds each SELECT to the nearest following FROM, even across
        // lines; matches never overlap.
        foreach (Match m in Regex.Matches(sql, @"\bselect\b(.*?)\bfrom\s+(" + FonteDados + @")",
                     RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // SELECT ... INTO is left out so it takes no label slot.
            if (!Regex.IsMatch(m.Groups[1].Value, @"\binto\b", RegexOptions.IgnoreCase))
                fromClauses.Add(NormalizeSource(m.Groups[2].Value));
        }
        // Per-SELECT sources are used only when their count equals count exactly; otherwise
        // positions would not line up.
        if (fromClauses.Count == count) return fromClauses;
        // 2) uma sentença por statement (split no ';')
        var stmts = sql.Split(';').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
        // Empty pieces are dropped first, so a trailing ';' adds no statement: "select 1; select
        // 2;" counts 2.
        if (stmts.Count == count) return stmts.Select(Label).ToList();
        // 3) mesmo texto pra todos (pela origem se achar)
        return Enumerable.Repeat(Label(sql), count).ToList();
    }

    /// <summary>Rótulo curto: objeto do FROM, procedure do CALL, ou o início da sentença
    /// (espaços colapsados, até 40 caracteres).</summary>
    public static string Label(string stmt)
    {
        // 1) FROM [schema.]objeto
        var m = Regex.Match(stmt, @"\bfrom\s+(" + FonteDados + @")", RegexOptions.IgnoreCase);
        // Whitespace inside the name is removed: "dbo . t" becomes "dbo.t".
        if (m.Success) return NormalizeSource(m.Groups[1].Value);
        // 2) procedure em CALL
        var c = Regex.Match(stmt, @"\bcall\s+([\w.]+)", RegexOptions.IgnoreCase);
        if (c.Success) return c.Groups[1].Value + "()";
        // 3) fallback: início da sentença numa linha só
        var t = Regex.Replace(stmt.Replace("\r", " ").Replace("\n", " "), @"\s+", " ").Trim();
        // Labels are at most 40 characters plus the ellipsis.
        return t.Length <= 40 ? t : t.Substring(0, 40) + "…";
    }

    // remove todo o whitespace do nome da fonte (inclusive em volta do ponto).
    private static string NormalizeSource(string source) => Regex.Replace(source, @"\s+", "");
}
