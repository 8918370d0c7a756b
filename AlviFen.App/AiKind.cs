namespace AlviFen.App;

/// <summary>Backend de assistente de IA suportado pelo editor.</summary>
public enum AiKind
{
    /// <summary>
    /// Underlying values follow declaration order, starting at zero with Claude.
    /// </summary>
    Claude,
    Codex,
    Antigravity,
}
