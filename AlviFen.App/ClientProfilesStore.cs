/*
 * Keeps client profiles and shared restore settings in one object that is read from and written to
 * clients.json under the user's application-data folder. The store loads when constructed and
 * exposes its live lists, so callers edit them in place and then call Save. A corrupt or
 * unreadable file yields empty defaults, and write errors are ignored.
 */
using System.IO;
using System.Text.Json;

namespace AlviFen.App;

public sealed class ClientProfile
{
    public string Name { get; set; } = "";
    public string NetworkBackupPath { get; set; } = "";   // pasta de rede com os backups
    public string LocalRestoreFolder { get; set; } = "";  // pasta local para restauração
    public string ServiceName { get; set; } = "";          // dbsrv -n
    public string DatabaseFileName { get; set; } = "";     // arquivo .db (opcional)
    public string DictionaryFile { get; set; } = "";       // .sql do dicionário (opcional)
    public string DsnName { get; set; } = "";              // DSN ODBC (opcional)
    /// <summary>
    /// Used as the list box text; a blank name shows a placeholder.
    /// </summary>
    public override string ToString() => string.IsNullOrWhiteSpace(Name) ? "(sem nome)" : Name;
}

public sealed class RestoreSettings
{
    public string ExtractorPath { get; set; } = "";
    /// <summary>
    /// Each template marks its variable parts with brace placeholders such as {archive}, {outdir},
    /// {service}, {db} and {dictionary}.
    /// </summary>
    public string ExtractorArgsTemplate { get; set; } = "x -y \"{archive}\" \"{outdir}\\\"";
    public string StopServiceCommandTemplate { get; set; } = "dbstop -y -c \"ENG={service};UID=DBA;PWD=sql\"";
    public string ServiceCommandTemplate { get; set; } = "dbsrv9 -n {service} \"{db}\" -ch 500m -c 500m";
    public string DictionaryCommandTemplate { get; set; } = "\"C:\\centauro\\Utilitarios\\RestauraDicionario.bat\" banco {service} \"{dictionary}\"";
}

public sealed class ClientProfilesStore
{
    /// <summary>
    /// Both properties return the current Data's objects, so references taken before Load replaces
    /// _data still point to the old ones.
    /// </summary>
    public List<ClientProfile> Clients => _data.Clients;
    public RestoreSettings Restore => _data.Restore;
    private Data _data = new Data();
    private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlviFen", "clients.json");

    public ClientProfilesStore() { Load(); }

    public void Load()
    {
        try
        {
            // If the file is absent, the current data is kept; JSON null or a read or parse error
            // resets to empty defaults.
            if (File.Exists(FilePath))
                _data = JsonSerializer.Deserialize<Data>(File.ReadAllText(FilePath)) ?? new Data();
        }
        catch { _data = new Data(); }
    }

    public void Save()
    {
        try
        {
            // Creates the folder on first save; any IO or serialization failure is swallowed, so a
            // failed save is silent.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private sealed class Data
    {
        public List<ClientProfile> Clients { get; set; } = new List<ClientProfile>();
        public RestoreSettings Restore { get; set; } = new RestoreSettings();
    }
}
