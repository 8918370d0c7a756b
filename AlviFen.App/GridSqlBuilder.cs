using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace AlviFen.App;

/// <summary>
/// Geradores de SQL/texto dos menus da grade de resultado (como no SSMS): Generate,
/// Copy Special, Export e o UPDATE de uma célula do Modify.
/// </summary>
public static class GridSqlBuilder
{
    // Fonte "pura": um identificador, opcionalmente schema.objeto ("x", `x`, [x], #tmp).
    private static readonly Regex PlainSource = new(
        @"^(?:""[^""]+""|`[^`]+`|\[[^\]]+\]|[#A-Za-z_]\w*)(?:\.(?:""[^""]+""|`[^`]+`|\[[^\]]+\]|[A-Za-z_]\w*))?$");

    public static bool CanModifySource(string source)
        => !string.IsNullOrWhiteSpace(source) && PlainSource.IsMatch(source.Trim());

    public static string BuildScript(string sourceOrTable, IReadOnlyList<GridSelectedColumn> columns, GridSqlOperation operation)
    {
        if (columns.Count == 0) return "";
        string table = sourceOrTable;
        string names = string.Join(", ", columns.Select(c => c.Name));
        int rows = RowCount(columns);
        var sb = new StringBuilder();
        switch (operation)
        {
            case GridSqlOperation.Select:
                sb.Append($"SELECT {names}\r\nFROM {table};");
                break;
            case GridSqlOperation.Insert:
                if (rows == 0)
                    sb.Append($"INSERT INTO {table} ({names})\r\nVALUES ({string.Join(", ", columns.Select(Placeholder))});");
                for (int r = 0; r < rows; r++)
                    sb.Append($"INSERT INTO {table} ({names}) VALUES ({string.Join(", ", columns.Select(c => Literal(c, r)))});\r\n");
                break;
            case GridSqlOperation.Update:
                if (rows == 0)
                    sb.Append($"UPDATE {table}\r\nSET {string.Join(",\r\n    ", columns.Select(c => c.Name + " = " + Placeholder(c)))}\r\nWHERE <condição>;");
                for (int r = 0; r < rows; r++)
                    sb.Append($"UPDATE {table}\r\nSET {string.Join(",\r\n    ", columns.Select(c => c.Name + " = " + Literal(c, r)))}\r\nWHERE <condição>;\r\n");
                break;
            case GridSqlOperation.Delete:
                if (rows == 0)
                    sb.Append($"DELETE FROM {table}\r\nWHERE <condição>;");
                for (int r = 0; r < rows; r++)
                    sb.Append($"DELETE FROM {table}\r\nWHERE {RowCondition(columns, r)};\r\n");
                break;
            case GridSqlOperation.WhereIn:
                sb.Append("WHERE ").Append(InConditions(columns));
                break;
            case GridSqlOperation.OrderBy:
                sb.Append("ORDER BY ").Append(names);
                break;
            case GridSqlOperation.GroupBy:
                sb.Append($"SELECT {names}, COUNT(*) AS qtd\r\nFROM {table}\r\nGROUP BY {names}\r\nORDER BY {names};");
                break;
            case GridSqlOperation.CreateTable:
                sb.Append($"CREATE TABLE {table} (\r\n    ")
                  .Append(string.Join(",\r\n    ", columns.Select(c => c.Name + " " + (string.IsNullOrWhiteSpace(c.Type) ? "varchar(255)" : c.Type) + " NULL")))
                  .Append("\r\n);");
                break;
        }
        return sb.ToString().TrimEnd('\r', '\n');
    }

    public static string BuildCopySpecial(string sourceOrTable, IReadOnlyList<GridSelectedColumn> columns, GridCopySpecialKind kind)
    {
        if (columns.Count == 0) return "";
        int rows = RowCount(columns);
        var sb = new StringBuilder();
        switch (kind)
        {
            case GridCopySpecialKind.WithColumnNames:
                sb.Append(string.Join("\t", columns.Select(c => c.Name))).Append("\r\n");
                AppendDelimited(sb, columns, rows);
                break;
            case GridCopySpecialKind.ColumnNames:
                sb.Append(string.Join(", ", columns.Select(c => c.Name)));
                break;
            case GridCopySpecialKind.ColumnNamesAndTypes:
                sb.Append(string.Join(",\r\n", columns.Select(c => (c.Name + " " + c.Type).TrimEnd())));
                break;
            case GridCopySpecialKind.FormattedText:
                var widths = columns.Select(c => Math.Max(c.Name.Length, c.Values.Select(v => Display(v).Length).DefaultIfEmpty(0).Max())).ToList();
                sb.Append(string.Join(" ", columns.Select((c, i) => c.Name.PadRight(widths[i])))).Append("\r\n");
                sb.Append(string.Join(" ", widths.Select(w => new string('-', w)))).Append("\r\n");
                for (int r = 0; r < rows; r++)
                    sb.Append(string.Join(" ", columns.Select((c, i) => Display(Value(c, r)).PadRight(widths[i])))).Append("\r\n");
                break;
            case GridCopySpecialKind.Delimited:
                AppendDelimited(sb, columns, rows);
                break;
            case GridCopySpecialKind.Xml:
                sb.Append("<rows>\r\n");
                for (int r = 0; r < rows; r++)
                {
                    sb.Append("  <row>");
                    foreach (var c in columns)
                    {
                        string tag = System.Xml.XmlConvert.EncodeLocalName(c.Name);
                        string? v = Value(c, r);
                        sb.Append(v is null ? $"<{tag} />" : $"<{tag}>{SecurityElement.Escape(v)}</{tag}>");
                    }
                    sb.Append("</row>\r\n");
                }
                sb.Append("</rows>");
                break;
            case GridCopySpecialKind.Html:
                sb.Append(HtmlTable(columns));
                break;
            case GridCopySpecialKind.ResultQuery:
                if (rows == 0)
                    sb.Append($"SELECT {string.Join(", ", columns.Select(c => c.Name))}\r\nFROM {sourceOrTable};");
                for (int r = 0; r < rows; r++)
                    sb.Append(r == 0 ? "SELECT " : "\r\nUNION ALL SELECT ")
                      .Append(string.Join(", ", columns.Select(c => Literal(c, r) + (r == 0 ? " AS " + c.Name : ""))));
                if (rows > 0) sb.Append(';');
                break;
        }
        return sb.ToString().TrimEnd('\r', '\n');
    }

    /// <summary>UPDATE de uma célula; o WHERE compara todas as colunas com os valores antigos da linha.</summary>
    public static string BuildCellUpdate(string source, IReadOnlyList<GridSelectedColumn> allColumns, string?[] row, int columnIndex, string? newValue)
    {
        var column = allColumns[columnIndex];
        var where = allColumns.Select((c, i) => Condition(c, i < row.Length ? row[i] : null));
        return $"UPDATE {source}\r\nSET {column.Name} = {Literal(newValue, column.Type)}\r\nWHERE {string.Join("\r\n  AND ", where)};";
    }

    /// <summary>Página HTML com a tabela (o Excel abre como planilha quando salva em .xls).</summary>
    public static string BuildExcelHtml(IReadOnlyList<GridSelectedColumn> columns)
        => "<html><head><meta charset=\"utf-8\"></head><body>\r\n" + HtmlTable(columns) + "\r\n</body></html>";

    private static string HtmlTable(IReadOnlyList<GridSelectedColumn> columns)
    {
        int rows = RowCount(columns);
        var sb = new StringBuilder("<table border=\"1\">\r\n<tr>");
        foreach (var c in columns) sb.Append("<th>").Append(WebUtility.HtmlEncode(c.Name)).Append("</th>");
        sb.Append("</tr>\r\n");
        for (int r = 0; r < rows; r++)
        {
            sb.Append("<tr>");
            foreach (var c in columns) sb.Append("<td>").Append(WebUtility.HtmlEncode(Value(c, r) ?? "")).Append("</td>");
            sb.Append("</tr>\r\n");
        }
        return sb.Append("</table>").ToString();
    }

    private static void AppendDelimited(StringBuilder sb, IReadOnlyList<GridSelectedColumn> columns, int rows)
    {
        for (int r = 0; r < rows; r++)
            sb.Append(string.Join("\t", columns.Select(c => Value(c, r) ?? ""))).Append("\r\n");
    }

    private static string InConditions(IReadOnlyList<GridSelectedColumn> columns)
        => string.Join("\r\n  AND ", columns.Select(c =>
        {
            var values = c.Values.Where(v => v != null).Distinct().ToList();
            if (values.Count == 0) return c.Name + " IS NULL";
            string list = c.Name + " IN (" + string.Join(", ", values.Select(v => Literal(v, c.Type))) + ")";
            return c.Values.Contains(null) ? "(" + list + " OR " + c.Name + " IS NULL)" : list;
        }));

    private static string RowCondition(IReadOnlyList<GridSelectedColumn> columns, int r)
        => string.Join(" AND ", columns.Select(c => Condition(c, Value(c, r))));

    private static string Condition(GridSelectedColumn c, string? value)
        => value is null ? c.Name + " IS NULL" : c.Name + " = " + Literal(value, c.Type);

    private static int RowCount(IReadOnlyList<GridSelectedColumn> columns)
        => columns.Count == 0 ? 0 : columns.Max(c => c.Values.Count);

    private static string? Value(GridSelectedColumn c, int r) => r < c.Values.Count ? c.Values[r] : null;

    private static string Literal(GridSelectedColumn c, int r) => Literal(Value(c, r), c.Type);

    private static string Literal(string? value, string type)
        => value is null ? "NULL" : SqlValueFormatter.ToSqlLiteral(value, type);

    private static string Placeholder(GridSelectedColumn c)
        => $"<{c.Name}, {(string.IsNullOrWhiteSpace(c.Type) ? "?" : c.Type)},>";

    private static string Display(string? v) => v ?? "NULL";
}
