using System.Text;
using System.Text.RegularExpressions;

namespace AlviFen.App;

/// <summary>Página HTML autônoma com a resposta (markdown) do assistente de SQL.</summary>
public static class AssistantHtmlReport
{
    /// <summary>
    /// Supports fenced code, #-headings, single-line list items and paragraphs. Everything else is
    /// HTML-escaped text.
    /// </summary>
    public static string Build(string title, string dialect, string answerMarkdown, DateTimeOffset generatedAt)
    {
        var sb = new StringBuilder();
        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine("<html lang=\"pt-BR\"><head><meta charset=\"utf-8\">");
        sb.AppendLine($"<title>{Esc(title)}</title>");
        sb.AppendLine("<style>");
        sb.AppendLine("body{font-family:'Segoe UI',Arial,sans-serif;max-width:960px;margin:24px auto;padding:0 16px;color:#222;line-height:1.5}");
        sb.AppendLine("header{border-bottom:2px solid #2b6cb0;margin-bottom:16px}.meta{color:#666;font-size:90%}");
        sb.AppendLine("pre{background:#1e1e1e;color:#d4d4d4;padding:12px;border-radius:4px;overflow:auto}");
        sb.AppendLine("code{font-family:Consolas,monospace;background:#f0f0f0;padding:1px 4px;border-radius:3px}pre code{background:none;padding:0}");
        sb.AppendLine("</style></head><body>");
        sb.AppendLine($"<header><h1>{Esc(title)}</h1><p class=\"meta\">Banco: {Esc(dialect)} · Gerado em {generatedAt:dd/MM/yyyy HH:mm}</p></header>");

        var para = new List<string>();
        string? list = null;
        // Consecutive text lines go into one <p>, separated by <br>.
        void FlushPara()
        {
            if (para.Count > 0) sb.AppendLine("<p>" + string.Join("<br>", para.Select(Inline)) + "</p>");
            para.Clear();
        }
        void CloseList()
        {
            if (list != null) sb.AppendLine($"</{list}>");
            list = null;
        }

        // A null answer gives an empty body. CRLF is normalised so \r does not end up inside
        // lines.
        var lines = (answerMarkdown ?? "").Replace("\r\n", "\n").Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            var line = lines[i];
            var t = line.Trim();
            if (t.StartsWith("```"))
            {
                FlushPara(); CloseList();
                var lang = t.Substring(3).Trim();
                var code = new List<string>();
                // An unclosed fence takes the rest of the text as code. The closing fence line is
                // skipped by the outer loop's i++.
                for (i++; i < lines.Length && !lines[i].Trim().StartsWith("```"); i++) code.Add(lines[i]);
                var cls = lang.Length > 0 ? $" class=\"language-{Esc(lang)}\"" : "";
                sb.AppendLine($"<pre><code{cls}>{Esc(string.Join("\n", code))}</code></pre>");
                continue;
            }
            var h = Regex.Match(t, @"^(#{1,6})\s+(.*)$");
            if (h.Success)
            {
                FlushPara(); CloseList();
                // For example, "#" becomes h2, and both "#####" and "######" become h6.
                int level = Math.Min(h.Groups[1].Length + 1, 6);   // h1 é o título da página
                sb.AppendLine($"<h{level}>{Inline(h.Groups[2].Value)}</h{level}>");
                continue;
            }
            var li = Regex.Match(t, @"^([-*•]|\d+[.)])\s+(.*)$");
            if (li.Success)
            {
                FlushPara();
                // "1." or "2)" opens an ol; "-", "*" or "•" opens a ul. Switching kind closes the
                // open list first.
                var kind = char.IsDigit(li.Groups[1].Value[0]) ? "ol" : "ul";
                if (list != kind) { CloseList(); list = kind; sb.AppendLine($"<{kind}>"); }
                sb.AppendLine("<li>" + Inline(li.Groups[2].Value) + "</li>");
                continue;
            }
            if (t.Length == 0) { FlushPara(); CloseList(); continue; }
            // Items span one line only: a plain text line closes the list and starts a paragraph.
            CloseList();
            para.Add(t);
        }
        FlushPara(); CloseList();
        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    /// <summary>Texto de uma linha: escapa HTML e aplica `código`, **negrito** e *itálico*.</summary>
    private static string Inline(string text)
    {
        // The capturing group keeps the code spans in the split result, so they are emitted
        // without bold or italic formatting.
        var parts = Regex.Split(text, @"(`[^`]+`)");
        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            // Length > 1 so a lone backtick is treated as plain text.
            if (part.Length > 1 && part[0] == '`' && part[part.Length - 1] == '`')
            {
                sb.Append("<code>").Append(Esc(part.Substring(1, part.Length - 2))).Append("</code>");
                continue;
            }
            // Escaping comes before formatting. Esc leaves '*' untouched, so the patterns below
            // still match, and the tags they add are not escaped.
            var s = Esc(part);
            s = Regex.Replace(s, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
            // A single asterisk needs a non-space inside and no word character or asterisk
            // outside. So "a*b*c" and "2 * 3" stay unchanged.
            s = Regex.Replace(s, @"(?<![\w*])\*(?!\s)(.+?)(?<!\s)\*(?![\w*])", "<em>$1</em>");
            sb.Append(s);
        }
        return sb.ToString();
    }

    private static string Esc(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
}
