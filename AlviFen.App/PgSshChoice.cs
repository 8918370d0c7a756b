namespace AlviFen.App;

/// <summary>Escolha do PgSshForm: host SSH + o PostgreSQL alcançável por ele.</summary>
public sealed record PgSshChoice(string SshAlias, string PgHost, int PgPort, string PgUser, string PgPassword, string Database);
