using System.Text.RegularExpressions;
using FastColoredTextBoxNS;
using Range = FastColoredTextBoxNS.Range;

namespace AlviFen.App;

/// <summary>
/// Realce de SQL no editor: comentários, strings, números, palavras-chave e nomes conhecidos
/// (tabelas/views e funções do catálogo), com as cores do tema.
/// </summary>
public sealed class SqlSyntax
{
    private const string Keywords =
        "add|all|alter|and|any|as|asc|begin|between|break|by|call|cascade|case|cast|check|close|column|commit|" +
        "constraint|continue|convert|create|cross|cursor|database|deallocate|declare|default|delete|desc|distinct|" +
        "do|drop|else|elseif|end|escape|except|exec|execute|exists|fetch|for|foreign|from|full|function|go|grant|" +
        "group|having|if|in|index|inner|insert|intersect|into|is|join|key|left|like|limit|local|loop|merge|not|" +
        "null|of|offset|on|open|or|order|outer|over|partition|primary|print|procedure|raiserror|references|return|" +
        "returns|revoke|right|rollback|rows|schema|select|set|table|temporary|then|top|transaction|trigger|" +
        "truncate|union|unique|update|use|using|values|view|when|where|while|with";

    private const string BuiltinFunctions =
        "abs|avg|ceiling|char_length|charindex|coalesce|concat|count|current_date|current_timestamp|dateadd|" +
        "datediff|datepart|day|floor|getdate|isnull|ifnull|left|len|length|lower|ltrim|max|min|month|now|nullif|" +
        "replace|round|row_number|rtrim|string_agg|substr|substring|sum|today|trim|upper|year";

    private readonly FastColoredTextBox _editor;
    private readonly TextStyle _comment = new(null, null, FontStyle.Italic);
    private readonly TextStyle _string = new(null, null, FontStyle.Regular);
    private readonly TextStyle _number = new(null, null, FontStyle.Regular);
    private readonly TextStyle _keyword = new(null, null, FontStyle.Bold);
    private readonly TextStyle _function = new(null, null, FontStyle.Regular);
    private readonly TextStyle _table = new(null, null, FontStyle.Regular);
    private string? _tablePattern;
    /// <summary>
    /// Built-in names count as functions only when followed by '('. For example, "left(" is a
    /// function, while "left join" stays a keyword.
    /// </summary>
    private string _functionPattern = @"\b(" + BuiltinFunctions + @")(?=\s*\()";

    public SqlSyntax(FastColoredTextBox editor, Theme theme)
    {
        _editor = editor;
        SetTheme(theme);
    }

    public void SetTheme(Theme theme)
    {
        var (comment, str, number, keyword, function, table) = theme.Name switch
        {
            "Light" => (Color.Green, Color.Red, Color.Black, Color.Blue, Color.Magenta, Color.Teal),
            "Corporate" => (Color.FromArgb(0, 128, 0), Color.FromArgb(163, 21, 21), Color.FromArgb(9, 134, 88),
                Color.FromArgb(0, 0, 255), Color.FromArgb(121, 94, 38), Color.FromArgb(38, 127, 153)),
            "HighContrast" => (Color.FromArgb(189, 196, 204), Color.FromArgb(173, 220, 255), Color.FromArgb(145, 203, 255),
                Color.FromArgb(255, 148, 146), Color.FromArgb(219, 183, 255), Color.FromArgb(114, 240, 136)),
            _ => (Color.FromArgb(106, 153, 85), Color.FromArgb(206, 145, 120), Color.FromArgb(181, 206, 168),
                Color.FromArgb(86, 156, 214), Color.FromArgb(220, 220, 170), Color.FromArgb(78, 201, 176)),
        };
        // Old brushes are disposed before being replaced, so repeated theme switches do not pile
        // up brushes. On the first call the brushes are still null.
        foreach (var style in new[] { _comment, _string, _number, _keyword, _function, _table }) style.ForeBrush?.Dispose();
        _comment.ForeBrush = new SolidBrush(comment);
        _string.ForeBrush = new SolidBrush(str);
        _number.ForeBrush = new SolidBrush(number);
        _keyword.ForeBrush = new SolidBrush(keyword);
        _function.ForeBrush = new SolidBrush(function);
        _table.ForeBrush = new SolidBrush(table);
        // The style objects stay the same, so existing highlighting shows the new colors on
        // repaint.
        _editor.Invalidate();
    }

    /// <summary>Nomes do catálogo realçados como tabela/view e como função.</summary>
    public void SetNames(IEnumerable<string> tables, IEnumerable<string> functions)
    {
        _tablePattern = NamesPattern(tables);
        var fn = NamesPattern(functions);
        // Catalog function names match even without a following '('. New names take effect only on
        // the next Highlight call.
        _functionPattern = @"\b(" + BuiltinFunctions + @")(?=\s*\()" + (fn == null ? "" : "|" + fn);
    }

    public void HighlightAll() => Highlight(_editor.Range);

    public void Highlight(Range range)
    {
        // Clearing first means text that no longer matches a pattern loses its old color.
        range.ClearStyle(_comment, _string, _number, _keyword, _function, _table);
        // A ordem define a prioridade: comentário e string vencem o resto.
        range.SetStyle(_comment, @"--.*$|/\*[\s\S]*?(\*/|$(?![\s\S]))", RegexOptions.Multiline);
        // Doubled quotes stay inside the string. The closing quote is optional, so an unclosed
        // string runs to the end of the range.
        range.SetStyle(_string, @"'(?:[^']|'')*'?");
        range.SetStyle(_number, @"\b\d+(?:\.\d+)?\b");
        range.SetStyle(_keyword, @"\b(" + Keywords + @")\b", RegexOptions.IgnoreCase);
        range.SetStyle(_function, _functionPattern, RegexOptions.IgnoreCase);
        if (_tablePattern != null)
            range.SetStyle(_table, _tablePattern, RegexOptions.IgnoreCase);
    }

    // Último segmento de cada nome (schema.tabela → tabela), sem repetição, como alternativa de palavras.
    private static string? NamesPattern(IEnumerable<string> names)
    {
        // Only the part after the last dot is kept. For example, "dbo.Clientes" becomes
        // "Clientes".
        var list = names
            .Select(n => n.Substring(n.LastIndexOf('.') + 1).Trim())
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(n => n.Length)
            .Select(Regex.Escape)
            .ToList();
        // Names are regex-escaped and sorted longest first. The lookbehind keeps "#name" and names
        // glued to other word characters from matching.
        return list.Count == 0 ? null : @"(?<![\w#])(" + string.Join("|", list) + @")(?![\w])";
    }
}
