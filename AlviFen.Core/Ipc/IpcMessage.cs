namespace AlviFen.Core.Ipc;

/// <summary>
/// Único tipo de frame do protocolo app ↔ worker; também é o retorno das chamadas de metadados
/// de toda <c>IDbSession</c>. <see cref="Kind"/> é uma das constantes de <see cref="IpcKind"/>.
/// </summary>
public sealed class IpcMessage
{
    /// <summary>
    /// Aliases that must stay equal to the IpcKind values they copy.
    /// </summary>
    public const string KindObjectList = IpcKind.ObjectList;
    public const string KindColumnList = IpcKind.ColumnList;
    public const string KindDefinitionResult = IpcKind.DefinitionResult;
    public const string KindJoinKeysResult = IpcKind.JoinKeysResult;

    /// <summary>
    /// Empty by default, which matches no IpcKind constant.
    /// </summary>
    public string Kind { get; set; } = "";
    /// <summary>
    /// One flat class serves every Kind: fields a kind does not use keep their defaults. Property
    /// names are the JSON keys, so renaming one changes the wire format.
    /// </summary>
    public int ProtocolVersion { get; set; }
    public string? ConnectionString { get; set; }
    public string? Sql { get; set; }
    public int MaxRows { get; set; }
    public string? ObjectKind { get; set; }
    public string? Schema { get; set; }
    public string? Table { get; set; }
    public string? Table2 { get; set; }
    public List<ColumnInfo>? Columns { get; set; }
    public List<string[]>? Rows { get; set; }
    public List<DbObject>? Objects { get; set; }
    public string? Definition { get; set; }
    public long RowCount { get; set; }
    public bool Truncated { get; set; }
    public int AffectedRows { get; set; }
    public long ElapsedMs { get; set; }
    public string? Error { get; set; }
    public string? SqlState { get; set; }
}
