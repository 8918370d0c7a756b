using PoorMansTSqlFormatterRedux;
using PoorMansTSqlFormatterRedux.Formatters;
using PoorMansTSqlFormatterRedux.Interfaces;

namespace AlviFen.App;

/// <summary>
/// Formata SQL com o PoorMansTSqlFormatterRedux (offline). UPPERCASE de keywords,
/// indentação de 4. Se falhar, devolve o texto original.
/// </summary>
public static class SqlPrettyPrinter
{
    private static SqlFormattingManager Build()
    {
        var opts = new TSqlStandardFormatterOptions
        {
            IndentString = "    ",          // 4 espaços
            UppercaseKeywords = true,
            TrailingCommas = true,
            SpaceAfterExpandedComma = true,
            ExpandCommaLists = true,
            ExpandBooleanExpressions = true,
            ExpandCaseStatements = true,
            ExpandBetweenConditions = true,
            BreakJoinOnSections = true       // ON do join em linha própria
        };
        return new SqlFormattingManager(new TSqlStandardFormatter(opts));
    }

    /// <summary>
    /// Built once and shared by every call.
    /// </summary>
    private static readonly SqlFormattingManager Manager = Build();

    public static string Format(string sql)
    {
        if (string.IsNullOrWhiteSpace(sql)) return sql;
        try
        {
            var result = Manager.Format(sql);
            // An empty formatter result would blank the editor, so the input is kept instead.
            // TrimEnd drops trailing newlines.
            return string.IsNullOrWhiteSpace(result) ? sql : result.TrimEnd();
        }
        catch
        {
            return sql; // falha de parse (ex.: DDL exótica) → deixa intocado
        }
    }
}
