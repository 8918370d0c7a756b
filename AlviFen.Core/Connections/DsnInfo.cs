namespace AlviFen.Core.Connections;

/// <summary>Whether a DSN was found in the machine-wide or the current-user registry.</summary>
public enum DsnScope { System, User }

/// <summary>Which ODBC bitness the DSN registration belongs to (registry view).</summary>
public enum OdbcPlatform { X86, X64 }

/// <summary>Um DSN ODBC encontrado no registro.</summary>
public sealed record DsnInfo(string Name, DsnScope Scope, OdbcPlatform Platform, string Driver)
{
    /// <summary>Rótulo da plataforma mostrado na lista de conexões.</summary>
    public string PlatformLabel => Platform == OdbcPlatform.X64 ? "64 bits" : "32 bits";
}
