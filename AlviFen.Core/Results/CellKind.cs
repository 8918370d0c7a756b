namespace AlviFen.Core.Results;

/// <summary>
/// Tipo de uma coluna de um <see cref="RowBlock"/>.
/// </summary>
/// <remarks>
/// Em coluna tipada, <c>NULL</c> é representado por <see cref="ValueColumn{T}.Nulls"/>.
/// </remarks>
public enum CellKind : byte
{
    /// <summary>Coluna inteiramente <c>NULL</c> (ou vazia) — representada por <see cref="EmptyColumn"/>.</summary>
    Empty = 0,

    /// <summary>Coluna de texto.</summary>
    String = 1,

    /// <summary>Coluna de inteiros de 64 bits com sinal.</summary>
    Int64 = 2,

    /// <summary>Coluna de ponto-flutuante de 64 bits.</summary>
    Double = 3,

    /// <summary>Coluna de ponto-flutuante de 32 bits.</summary>
    Single = 4,

    /// <summary>Coluna de <c>System.Decimal</c>, exata.</summary>
    Decimal = 5,

    /// <summary>Coluna de data/hora.</summary>
    DateTime = 6,

    /// <summary>Coluna booleana.</summary>
    Boolean = 7,

    /// <summary>Coluna com valores de mais de um tipo.</summary>
    Mixed = 8,
}
