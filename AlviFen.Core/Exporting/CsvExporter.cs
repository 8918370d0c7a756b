using System.Text;

namespace AlviFen.Core.Exporting;

/// <summary>Texto delimitado (CSV/TSV) com linha de cabeçalho; aspas só onde precisa.</summary>
public static class CsvExporter
{
    /// <summary>
    /// Every line ends with "\r\n", the last one included. Rows are written as given, with no check
    /// against the header count.
    /// </summary>
    public static string ToDelimited(IReadOnlyList<string> headers, IReadOnlyList<string?[]> rows, char separator)
    {
        var sb = new StringBuilder();
        AppendLine(sb, headers, separator);
        foreach (var row in rows)
            AppendLine(sb, row, separator);
        return sb.ToString();
    }

    private static void AppendLine(StringBuilder sb, IReadOnlyList<string?> values, char separator)
    {
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) sb.Append(separator);
            sb.Append(Quote(values[i] ?? "", separator));
        }
        sb.Append("\r\n");
    }

    /// <summary>
    /// A field holding the separator, a quote, CR or LF is wrapped in quotes with inner quotes
    /// doubled: a"b → "a""b".
    /// </summary>
    private static string Quote(string value, char separator)
        => value.IndexOf(separator) >= 0 || value.IndexOfAny(['"', '\r', '\n']) >= 0
            ? "\"" + value.Replace("\"", "\"\"") + "\""
            : value;
}
