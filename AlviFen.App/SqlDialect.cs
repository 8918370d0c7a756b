namespace AlviFen.App;

/// <summary>Dialeto SQL de uma sessão de banco.</summary>
public enum SqlDialect
{
    /// <summary>
    /// Sybase is zero, so it is the default of an unset SqlDialect.
    /// </summary>
    Sybase,
    MySql,
    Postgres
}
