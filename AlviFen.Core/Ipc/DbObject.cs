namespace AlviFen.Core.Ipc;

/// <summary>Objeto do catálogo: tabela, view, procedure, função ou trigger.</summary>
public sealed class DbObject
{
    /// <summary>
    /// An empty Schema makes Qualified just Name, with no leading dot.
    /// </summary>
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary><c>schema.nome</c> (só o nome quando não há schema).</summary>
    public string Qualified => string.IsNullOrEmpty(Schema) ? Name : Schema + "." + Name;
}
