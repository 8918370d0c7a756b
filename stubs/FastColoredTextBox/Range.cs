// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
using System.Text;
using System.Text.RegularExpressions;

namespace FastColoredTextBoxNS;

/// <summary>
/// Trecho do texto entre Start e End. Na seleção, Start é a posição da caret; atribuir Start
/// recolhe a seleção (End = Start), atribuir End estende a seleção.
/// </summary>
public sealed class Range
{
    private readonly FastColoredTextBox _tb;
    private readonly bool _isSelection;
    private Place _start, _end;

    internal Range(FastColoredTextBox tb, Place start, Place end, bool isSelection = false)
    {
        _tb = tb;
        _start = start;
        _end = end;
        _isSelection = isSelection;
    }

    public Place Start
    {
        get => _isSelection ? _tb.CaretPlace : _start;
        set
        {
            var p = _tb.ClampPlace(value);
            if (_isSelection) _tb.SetSelection(p, p);
            else _start = _end = p;
        }
    }

    public Place End
    {
        get => _isSelection ? _tb.AnchorPlace : _end;
        set
        {
            var p = _tb.ClampPlace(value);
            if (_isSelection) _tb.SetSelection(_tb.CaretPlace, p);
            else _end = p;
        }
    }

    private (Place, Place) Ordered()
    {
        var a = _tb.ClampPlace(Start);
        var b = _tb.ClampPlace(End);
        return Place.Compare(a, b) <= 0 ? (a, b) : (b, a);
    }

    private (int From, int To) LineSpan()
    {
        var (a, b) = Ordered();
        return (a.iLine, b.iLine);
    }

    /// <summary>
    /// Aplica o estilo a cada ocorrência da expressão nas linhas inteiras tocadas pelo trecho
    /// (linhas unidas por '\n'). Se a expressão tem o grupo "range", só ele recebe o estilo.
    /// </summary>
    public void SetStyle(Style style, string regexPattern, RegexOptions options = RegexOptions.None)
    {
        var (from, to) = LineSpan();
        var lines = _tb.TextLines;
        var starts = new int[to - from + 1];
        var sb = new StringBuilder();
        for (var i = from; i <= to; i++)
        {
            starts[i - from] = sb.Length;
            sb.Append(lines[i]);
            if (i < to) sb.Append('\n');
        }
        var bit = 1u << _tb.StyleIndex(style);
        foreach (Match m in Regex.Matches(sb.ToString(), regexPattern, options))
        {
            var g = m.Groups["range"].Success ? m.Groups["range"] : (Group)m;
            if (g.Length == 0) continue;
            var li = Array.BinarySearch(starts, g.Index);
            if (li < 0) li = ~li - 1;
            for (var pos = g.Index; pos < g.Index + g.Length; pos++)
            {
                while (li + 1 < starts.Length && pos >= starts[li + 1]) li++;
                var ch = pos - starts[li];
                var marks = _tb.StyleMarks[from + li];
                if (ch < marks.Length) marks[ch] |= bit;
            }
        }
        _tb.Invalidate();
    }

    /// <summary>Tira os estilos dados (ou todos, sem argumentos) das linhas inteiras tocadas pelo trecho.</summary>
    public void ClearStyle(params Style[] styles)
    {
        var (from, to) = LineSpan();
        var mask = 0u;
        if (styles.Length == 0) mask = uint.MaxValue;
        foreach (var s in styles) mask |= 1u << _tb.StyleIndex(s);
        for (var i = from; i <= to; i++)
        {
            var marks = _tb.StyleMarks[i];
            for (var c = 0; c < marks.Length; c++) marks[c] &= ~mask;
        }
        _tb.Invalidate();
    }
}
