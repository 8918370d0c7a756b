/*
 * Finds the table name the editor points at: the selected text, or else the identifier run around
 * the caret, is cut down to its last dotted part with quoting removed. Returns null on blank text
 * or when no part is found.
 */
using System.Text.RegularExpressions;

namespace AlviFen.App;

public static class SqlEditorTarget
{
    /// <summary>
    /// Each alternative captures into "id": double-quoted with "" escapes, backticks with ``
    /// escapes, brackets, or a bare name that may start with '#'.
    /// </summary>
    private static readonly Regex IdentifierPartRx = new(
        @"""(?<id>(?:[^""]|"""")*)""|`(?<id>(?:[^`]|``)*)`|\[(?<id>[^\]]+)\]|(?<id>[A-Za-z_#][\w#]*)",
        RegexOptions.Compiled);

    public static string? ResolveTableName(string text, int selectionStart, int selectionLength)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        selectionStart = Math.Clamp(selectionStart, 0, text.Length);
        selectionLength = Math.Clamp(selectionLength, 0, text.Length - selectionStart);

        var candidate = selectionLength > 0
            ? text.Substring(selectionStart, selectionLength)
            : IdentifierUnderCaret(text, selectionStart);

        return LastIdentifierPart(candidate);
    }

    private static string IdentifierUnderCaret(string text, int caret)
    {
        if (string.IsNullOrEmpty(text)) return "";

        caret = Math.Clamp(caret, 0, text.Length);
        // Caret just after a name ("t|" at text end) uses the previous character as pivot.
        var pivot = caret < text.Length && IsIdentifierRunChar(text[caret]) ? caret : caret - 1;
        if (pivot < 0 || pivot >= text.Length || !IsIdentifierRunChar(text[pivot])) return "";

        int start = pivot;
        while (start > 0 && IsIdentifierRunChar(text[start - 1])) start--;
        int end = pivot + 1;
        while (end < text.Length && IsIdentifierRunChar(text[end])) end++;
        return text[start..end];
    }

    private static string? LastIdentifierPart(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        var matches = IdentifierPartRx.Matches(text);
        if (matches.Count == 0) return null;

        // Last match wins: "dbo.[Order Items]" gives "Order Items".
        var part = matches[^1].Groups["id"].Value;
        part = part.Replace("\"\"", "\"").Replace("``", "`").Trim();
        return string.IsNullOrWhiteSpace(part) ? null : part;
    }

    /// <summary>
    /// Dots, quotes and brackets join the run so a whole qualified name is taken.
    /// </summary>
    private static bool IsIdentifierRunChar(char c) =>
        char.IsLetterOrDigit(c) ||
        c is '.' or '_' or '"' or '`' or '[' or ']' or '#' or '$';
}
