namespace DaldazoSql.Contracts;

// Contratos HTTP do servidor Daldazo SQL (serializados em JSON com System.Text.Json).

/// <summary>Um SQL executado e auditado (POST /api/audit; também o buffer audit-pending.json).</summary>
/// <remarks><c>User</c> fica nulo no app: o servidor o deduz do token.</remarks>
public sealed record AuditEventDto(
    DateTime TimestampUtc,
    string? Client,
    string? Connection,
    string? Database,
    string? Platform,
    string StatementType,
    string Sql,
    long Rows,
    long ElapsedMs,
    bool Success,
    string? Error,
    string? Dictionary,
    string? Service,
    string? Directory,
    string? LocalIp,
    string? User);

/// <summary>POST /api/auth/login.</summary>
public sealed record LoginRequest(string Email, string Password);

/// <summary>POST /api/auth/register (o usuário novo fica pendente até o admin aprovar).</summary>
public sealed record RegisterRequest(string Email, string Password, string Name);

/// <summary>Resposta do login: token Bearer + nome e papel do usuário.</summary>
public sealed class LoginResponse
{
    public string Token { get; set; } = "";
    public string? Name { get; set; }
    public string? Role { get; set; }
}

/// <summary>Marcador de análise numa linha do editor, como é guardado no estado das abas.</summary>
public sealed class SqlAnalysisMarker
{
    public int Line { get; set; }
    public int? Shortcut { get; set; }
    public string? Note { get; set; }
}
