using System.IO;
using System.Text.Json;

namespace AlviFen.App;

/// <summary>Preferências do usuário (%APPDATA%\AlviFen\settings.json).</summary>
public sealed class AppSettings
{
    public string? Theme { get; set; }
    /// <summary>
    /// The initializer applies when the key is absent from the JSON, so older files keep tab
    /// restoring on.
    /// </summary>
    public bool RestoreTabs { get; set; } = true;
    public List<TabState>? Tabs { get; set; }
    public bool WinMaximized { get; set; }
    public int WinWidth { get; set; }
    public int WinHeight { get; set; }
    public int MainSplitter { get; set; }
    public string? ServerUrl { get; set; }
    public string? ServerEmail { get; set; }
    public string? DbtranPath { get; set; }

    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "settings.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON "null", gives default settings instead of
    /// an error.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch { }
        return new AppSettings();
    }

    /// <summary>
    /// Failures are ignored: preferences are lost silently rather than interrupting the caller.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/// <summary>Estado salvo de uma aba SQL (restaurado na próxima abertura).</summary>
public sealed class TabState
{
    public string Name { get; set; } = "";
    public string Sql { get; set; } = "";
    public List<string>? Summed { get; set; }
    public List<string>? ColumnOrder { get; set; }
    public List<int>? CollapsedResults { get; set; }
    public List<DaldazoSql.Contracts.SqlAnalysisMarker>? AnalysisMarkers { get; set; }
    public string? ConnKey { get; set; }
}
