namespace AlviFen.App;

/// <summary>Coluna da grade (nome, tipo) com os valores das linhas selecionadas, na ordem da grade.</summary>
public sealed record GridSelectedColumn(string Name, string Type, IReadOnlyList<string?> Values);
