namespace AlviFen.App;

/// <summary>Resultado de um UPDATE do "Modify" da grade (sucesso só com exatamente 1 linha alterada).</summary>
public sealed record GridModifyResult(bool Success, int AffectedRows, string Message);
