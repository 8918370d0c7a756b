/*
 * Keeps the execution history in memory and saves it as indented JSON under the user's
 * application-data folder. The constructor loads the file once. Each Add appends one entry and
 * rewrites the whole file. Read and write exceptions are swallowed: a missing, unreadable or
 * malformed file gives an empty history, and a failed save leaves the in-memory list as it was.
 */
using System.IO;
using System.Text.Json;

namespace AlviFen.App;

/// <summary>Uma execução registrada no histórico.</summary>
public sealed class HistoryEntry
{
    public DateTime When { get; set; }
    public string Connection { get; set; } = "";
    public string Tab { get; set; } = "";
    public long ElapsedMs { get; set; }
    public long RowCount { get; set; }
    public string Sql { get; set; } = "";
}

/// <summary>Histórico de execuções do usuário (%APPDATA%\AlviFen\history.json).</summary>
public sealed class HistoryStore
{
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "history.json");
    private List<HistoryEntry> _items = new();

    /// <summary>
    /// Exposes the live list through a read-only view, so entries added later show up in it.
    /// </summary>
    public IReadOnlyList<HistoryEntry> Entries => _items;

    public HistoryStore() => Load();

    private void Load()
    {
        try
        {
            if (File.Exists(FilePath))
                _items = JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { _items = new(); }
    }

    public void Add(HistoryEntry entry)
    {
        _items.Add(entry);
        Save();
    }

    private void Save()
    {
        try
        {
            // CreateDirectory does nothing when the folder already exists, so calling it before
            // every write is harmless.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_items, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
