/*
 * Keeps named SQL queries, with optional summed columns and column order, in a JSON file under the
 * user's application-data folder. The constructor loads the file once, and Add, Remove and Rename
 * each rewrite the whole file right away. Errors are swallowed: an unreadable or corrupt file
 * yields an empty list, and a failed save keeps changes only in memory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace AlviFen.App;

public sealed class SavedQuery
{
    public string Name { get; set; } = "";
    public string Sql { get; set; } = "";
    /// <summary>Colunas somadas (SUM) guardadas junto com a query.</summary>
    public List<string>? Summed { get; set; }
    /// <summary>Ordem das colunas guardada junto com a query.</summary>
    public List<string>? ColumnOrder { get; set; }
    public override string ToString() => Name;
}

/// <summary>Queries salvas do usuário (%APPDATA%\AlviFen\queries.json).</summary>
public sealed class SavedQueriesStore
{
    private static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "queries.json");

    public List<SavedQuery> Items { get; private set; } = new();

    public SavedQueriesStore() => Load();

    public void Load()
    {
        try
        {
            // A missing file leaves Items as it is, and a JSON null falls back to an empty list.
            if (File.Exists(Path))
                Items = JsonSerializer.Deserialize<List<SavedQuery>>(File.ReadAllText(Path)) ?? new();
        }
        catch { Items = new(); }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
            File.WriteAllText(Path, JsonSerializer.Serialize(Items, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public SavedQuery Add(string name, string sql, IEnumerable<string>? summed = null, IEnumerable<string>? order = null)
    {
        var q = new SavedQuery { Name = name, Sql = sql,
            Summed = summed is null ? null : summed.ToList(),
            ColumnOrder = order is null ? null : order.ToList() };
        Items.Add(q); Save(); return q;
    }

    /// <summary>
    /// SavedQuery keeps reference equality, so only that exact instance is removed; an unknown one
    /// changes nothing but is still saved.
    /// </summary>
    public void Remove(SavedQuery q) { Items.Remove(q); Save(); }

    public void Rename(SavedQuery q, string name) { q.Name = name; Save(); }
}
