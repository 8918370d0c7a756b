namespace AlviFen.Tests;

/// <summary>O stand-in do SQL Anywhere criado por stubs/sybase/setup.sh.</summary>
public static class SybaseStandIn
{
    /// <summary>Mesmo nome que DSN= em stubs/sybase/setup.sh.</summary>
    public const string Dsn = "AlviFen_Sybase";
}
