namespace AlviFen.App;

/// <summary>Tipo de nó da árvore de objetos.</summary>
public enum NodeType
{
    /// <summary>
    /// Declaration order fixes the underlying values: 0, 1, 2.
    /// </summary>
    Category,
    Object,
    Column
}
