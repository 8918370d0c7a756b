namespace AlviFen.App;

/// <summary>
/// Marcadores de análise de uma aba (bolinha na margem, atalho Ctrl+2..9 opcional, nota).
/// Acompanha as linhas inseridas/removidas no editor.
/// </summary>
public sealed class SqlAnalysisMarkers
{
    private readonly List<SqlAnalysisMarker> _items = [];

    public SqlAnalysisMarkers() { }

    public SqlAnalysisMarkers(IEnumerable<SqlAnalysisMarker> markers)
    {
        // Negative lines are dropped. When two markers share a line, the first one wins.
        foreach (var m in markers)
            if (m.Line >= 0 && MarkerAtLine(m.Line) == null) _items.Add(m);
    }

    public IReadOnlyList<SqlAnalysisMarker> Items => _items;

    public SqlAnalysisMarker? MarkerAtLine(int line) => _items.FirstOrDefault(m => m.Line == line);

    public SqlAnalysisMarker AddOrGetLine(int line)
    {
        var marker = MarkerAtLine(line);
        if (marker != null) return marker;
        marker = new SqlAnalysisMarker { Line = line };
        _items.Add(marker);
        return marker;
    }

    /// <summary>Atalho para a linha: o marcador da linha recebe o atalho (que sai de outro marcador, se houver).</summary>
    public SqlAnalysisMarker SetShortcut(int shortcut, int line)
    {
        // Other markers lose this shortcut first, so each shortcut belongs to at most one marker.
        foreach (var other in _items.Where(m => m.Shortcut == shortcut && m.Line != line))
            other.Shortcut = null;
        var marker = AddOrGetLine(line);
        marker.Shortcut = shortcut;
        return marker;
    }

    public bool Remove(SqlAnalysisMarker marker) => _items.Remove(marker);

    public void ApplyLineInserted(int index, int count)
    {
        foreach (var m in _items)
            if (m.Line >= index) m.Line += count;
    }

    public void ApplyLineRemoved(int index, int count)
    {
        // Markers inside the removed block are deleted, and those after it shift up. For example,
        // removing 3 lines at 4 deletes markers on 4–6 and moves 10 to 7.
        _items.RemoveAll(m => m.Line >= index && m.Line < index + count);
        foreach (var m in _items)
            if (m.Line >= index + count) m.Line -= count;
    }
}
