/*
 * Builds the SQL text that a debug notebook runs for each step of a procedure body, using regex
 * rewrites instead of parsing. Temporary table declarations and input parameters are emitted after
 * a drop that swallows any error, so a step can be rerun. IF/ELSEIF headers become a select that
 * reports whether the branch would run. Local variable declarations are detected and collected
 * through the shared TypePattern.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace AlviFen.Core.Debugging;

/// <summary>
/// Produz os SQLs do notebook de debug, sem compilar PSM.
/// </summary>
public static class NotebookStepSql
{
    /// <summary>
    /// Matches one type keyword as a whole word plus an optional parenthesized size, e.g.
    /// "varchar(50)" or "numeric (10,2)".
    /// </summary>
    private const string TypePattern =
        @"(?:long\s+(?:var)?char|unsigned\s+\w+|int|integer|bigint|smallint|tinyint|numeric|decimal|dec|" +
        @"float|real|double|money|smallmoney|var(?:char)?|n?char|n?varchar|text|date|datetime|smalldatetime|" +
        @"timestamp|time|bit|binary|varbinary|uniqueidentifier|xml)\b(?:\s*\([^)]*\))?";
    /// <summary>
    /// The empty exception handler lets the drop succeed whether or not the object exists.
    /// </summary>
    public static string TolerantDropTable(string name) => "begin drop table " + name + " exception when others then end";
    public static string TolerantDropVariable(string name) => "begin drop variable " + name + " exception when others then end";

    /// <summary>CREATE/DECLARE LOCAL TEMPORARY TABLE autocontido + DROP TABLE tolerante (declaracao autocontida).</summary>
    public static string ForDeclareTempTable(string sql)
    {
        var s = sql.Trim();
        // Only the keyword is replaced; the column list and options stay as written.
        s = Regex.Replace(s, @"(?is)\bdeclare\s+local\s+temporary\s+table\b", "create local temporary table");
        var core = s.EndsWith(";", StringComparison.Ordinal) ? s[..^1] : s;
        core = core.TrimEnd();
        // An existing ON COMMIT clause is forced to PRESERVE ROWS; otherwise one is inserted, e.g.
        // "(a int) not transactional" becomes "(a int) on commit preserve rows not transactional".
        if (Regex.IsMatch(core, @"(?is)\bon\s+commit\b"))
            core = Regex.Replace(core, @"(?is)\bon\s+commit\s+(?:delete|preserve)\s+rows\b", "on commit preserve rows");
        else
        {
            var nt = Regex.Match(core, @"(?is)\bnot\s+transactional\b");
            core = nt.Success ? core[..nt.Index] + "on commit preserve rows " + core[nt.Index..] : core + " on commit preserve rows";
        }
        // The name comes from the untouched input; when none is found, no drop is prepended.
        var name = ExtractTempTableName(sql);
        string exec = core + ";";
        return name is not null ? TolerantDropTable(name) + ";\n" + exec : exec;
    }

    public static string ForIfCondition(string sqlText)
    {
        // The lazy group stops at the first "then"; text not starting with IF/ELSEIF is returned
        // unchanged apart from a trailing semicolon.
        var m = Regex.Match(sqlText, @"(?is)^\s*(?:if|elseif)\s+(?<cond>.+?)\s+then\b");
        if (!m.Success) return EnsureSemicolon(sqlText);
        var cond = m.Groups["cond"].Value.Trim();
        // The server evaluates the condition and returns one row whose Avaliacao column says which
        // way the branch goes.
        return "select if " + cond + " then 'SIM — ramo executado' else 'NÃO — ramo ignorado' endif as Avaliacao;";
    }

    public static string ForElse() => "select 'ramo ELSE' as Avaliacao;";

    /// <summary>Seed de parametros de entrada: CREATE VARIABLE por parametro e SET quando ha valor.</summary>
    public static string SeedParameters(IEnumerable<(string Name, string Type, string? Value)> parameters)
    {
        var sb = new StringBuilder();
        foreach (var (name, type, value) in parameters)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // A trailing DEFAULT clause is cut, e.g. "int default 0" becomes "int"; an empty
            // result falls back to long varchar.
            var declaredType = string.IsNullOrWhiteSpace(type) ? "long varchar" : type.Trim();
            declaredType = Regex.Replace(declaredType, @"(?is)\s+default\b.*$", "").Trim();
            if (declaredType.Length == 0) declaredType = "long varchar";
            sb.Append(TolerantDropVariable(name)).Append(";\n");
            sb.Append("create variable ").Append(name).Append(' ').Append(declaredType).Append(";\n");
            // The value is inserted verbatim as an SQL expression, so string values must already
            // carry their quotes.
            if (!string.IsNullOrWhiteSpace(value)) sb.Append("set ").Append(name).Append(" = ").Append(value).Append(";\n");
        }
        return sb.ToString();
    }

    /// <summary>DECLARE @x TYPE; variaveis locais do corpo (DECLARE local/CURSOR sao ignorados).</summary>
    public static IReadOnlyList<(string Name, string Type)> ExtractLocalVariables(string procSql)
    {
        var list = new List<(string, string)>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The lookahead skips DECLARE LOCAL/GLOBAL temporary tables; runs of whitespace in the
        // type collapse, e.g. "long   varchar" becomes "long varchar".
        foreach (Match m in Regex.Matches(procSql,
                     @"(?im)\bdeclare\s+(?!local\b|global\b)(?<name>@?\w+)\s+(?<type>" + TypePattern + @")"))
        {
            var name = m.Groups["name"].Value;
            var type = Regex.Replace(m.Groups["type"].Value.Trim(), @"\s+", " ");
            // The first declaration of a name wins, compared case-insensitively, and source order
            // is kept.
            if (seen.Add(name)) list.Add((name, type));
        }
        return list;
    }

    /// <summary>DECLARE @x TYPE; / DECLARE @x TYPE = expr; (NAO declara TABLE nem CURSOR).</summary>
    public static bool IsLocalVariableDeclare(string sql) =>
        Regex.IsMatch(sql, @"(?is)^\s*declare\s+(?!local\b|global\b)@?\w+\s+" + TypePattern) && !Regex.IsMatch(sql, @"(?is)\bcursor\b");

    private static string? ExtractTempTableName(string sql)
    {
        var m = Regex.Match(sql, @"(?is)\b(?:declare|create)\s+local\s+temporary\s+table\s+(?<name>[#""\w]+)");
        // Surrounding double quotes are trimmed, so "\"T1\"" yields T1.
        return m.Success ? m.Groups["name"].Value.Trim('"') : null;
    }

    private static string EnsureSemicolon(string sql) { var t = sql.Trim(); return t.EndsWith(";", StringComparison.Ordinal) ? t : t + ";"; }
}
