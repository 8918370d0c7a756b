using System.Collections.Generic;

namespace AlviFen.App;

/// <summary>
/// Move um item de uma lista do índice de origem para o de destino.
/// Fora do WinForms p/ ser testável.
/// </summary>
public static class ResultReorder
{
    public static bool Move<T>(IList<T> list, int from, int to)
    {
        if (list == null) return false;
        // Null list, out-of-range indices or from == to return false and leave the list unchanged.
        if (from < 0 || from >= list.Count || to < 0 || to >= list.Count || from == to) return false;
        var it = list[from];
        list.RemoveAt(from);
        // After RemoveAt, to is still a valid insert index, so the item ends exactly at to;
        // [a,b,c] 0→2 gives [b,c,a].
        list.Insert(to, it);
        return true;
    }
}
