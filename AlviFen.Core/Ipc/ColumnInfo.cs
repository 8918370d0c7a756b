namespace AlviFen.Core.Ipc;

/// <summary>Metadados de uma coluna (de um result set ou do catálogo).</summary>
public sealed class ColumnInfo
{
    public string Name { get; set; } = "";
    public string? TypeName { get; set; }
    public int Size { get; set; }
    public int Precision { get; set; }
    public int Scale { get; set; }
    public bool Nullable { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsForeignKey { get; set; }
    public bool IsIndexed { get; set; }

    /// <summary>Tipo para exibição: <c>varchar(40)</c>, <c>numeric(10,2)</c>, <c>integer</c>.</summary>
    public string DisplayType
    {
        // Example: TypeName "numeric" with Precision 10 and Scale 2 → "numeric(10,2)". A null
        // TypeName gives "".
        get
        {
            var type = TypeName ?? "";
            var t = type.ToLowerInvariant();
            if (t.Contains("(")) return type;   // o tipo já traz o tamanho: character varying(40)
            // Matches any name containing char or binary (varchar, nchar, varbinary). Size 0
            // leaves the bare name.
            if (t.Contains("char") || t.Contains("binary"))
                return Size > 0 ? $"{type}({Size})" : type;
            // Only the exact names get precision. Precision 0 means unknown, so no suffix is
            // added.
            if (t is "numeric" or "decimal")
                return Precision > 0 ? $"{type}({Precision},{Scale})" : type;
            return type;
        }
    }
}
