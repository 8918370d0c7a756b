namespace AlviFen.Core.Connections;

/// <summary>Whether a DSN was found in the machine-wide or the current-user registry.</summary>
public enum DsnScope { System, User }

/// <summary>Which ODBC bitness the DSN registration belongs to (registry view).</summary>
public enum OdbcPlatform { X86, X64 }
