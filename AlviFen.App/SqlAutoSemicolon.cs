using System.Text.RegularExpressions;

namespace AlviFen.App;

/// <summary>
/// Decide se uma linha que termina de ser digitada constitui instrução completa
/// que merece um ';' automático. Conservador por desenho: só SELECT (exige FROM) e
/// EXEC/EXECUTE/CALL em uma única linha. DML/DDL não é inferível com segurança
/// de uma única linha. Se a linha já termina em ';', nada é acrescentado.
/// </summary>
public static class SqlAutoSemicolon
{
    /// <summary>
    /// Palavras que, como última palavra da linha, indicam cláusula/expressão incompleta:
    /// cláusulas (FROM, JOIN, WHERE...), operadores (AND, OR, IN...) e partes
    /// de expressão (CASE, WHEN, THEN, ELSE).
    /// </summary>
    private static readonly HashSet<string> Continuations = new(StringComparer.OrdinalIgnoreCase)
    {
        "from", "join", "inner", "left", "right", "outer", "full", "cross",
        "where", "on", "and", "or",
        "group", "order", "by", "having", "into", "values", "set", "select", "as", "union",
        "not", "in", "between", "like", "is", "exists", "case", "when", "then", "else",
        "distinct", "top", "all", "having"
    };

    /// <param name="line">Linha recém-concluída pelo Enter.</param>
    public static bool ShouldAppend(string line)
    {
        // Whitespace-only lines return here, so t is never empty below and t[^1] is safe.
        if (string.IsNullOrWhiteSpace(line)) return false;
        var t = line.Trim();
        if (t.EndsWith(";", StringComparison.Ordinal)) return false; // já encerrada pelo usuário

        var low = t.ToLowerInvariant();
        // A separator is required after the keyword, so "selection" or a bare "select" never
        // counts.
        bool isSelect = low.StartsWith("select ") || low.StartsWith("select\t");
        bool isExec = low.StartsWith("exec ") || low.StartsWith("execute ") || low.StartsWith("call ");
        if (!isSelect && !isExec) return false;

        // A trailing operator, dot, comma or '(' means the expression goes on to the next line.
        if ("=<>+-*/.,(".IndexOf(t[^1]) >= 0) return false; // inclui '(' pendurado

        // This is "" when the line ends in ')' or a quote; "" is not a continuation, so those
        // lines pass this check.
        var last = LastWord(t);
        if (Continuations.Contains(last)) return false; // última palavra indica alvo/condição/cláusula incompleta

        // Word-bounded, so "fromage" does not count, but a "from" anywhere on the line does.
        if (isSelect && !Regex.IsMatch(t, @"\bfrom\b", RegexOptions.IgnoreCase)) return false;

        // parênteses desbalanceados (ex.: subconsulta ou lista de argumentos ainda aberta)
        if (CountChar(t, '(') != CountChar(t, ')')) return false;

        // "select * from t where id = 1" gets ';', but "select * from t where" does not.
        return true;
    }

    private static string LastWord(string s)
    {
        var m = Regex.Match(s, @"([A-Za-z_]\w*)\s*$");
        return m.Success ? m.Groups[1].Value : "";
    }

    private static int CountChar(string s, char c)
    {
        int n = 0; foreach (var ch in s) if (ch == c) n++; return n;
    }
}
