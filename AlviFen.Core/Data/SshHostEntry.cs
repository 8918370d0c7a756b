namespace AlviFen.Core.Data;

/// <summary>Um bloco <c>Host</c> do ~/.ssh/config (HasKey = IdentityFile configurado).</summary>
public sealed record SshHostEntry(string Alias, string? HostName, string? User, bool HasKey);
