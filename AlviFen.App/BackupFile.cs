namespace AlviFen.App;

/// <summary>Um arquivo da pasta de backups (rede ou cópia local).</summary>
public sealed record BackupFile(string Name, string FullPath, DateTime Modified);
