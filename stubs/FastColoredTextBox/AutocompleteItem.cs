// Substituto pequeno da biblioteca FastColoredTextBox, escrito a partir do que os chamadores do AlviFen usam.
namespace FastColoredTextBoxNS;

public enum CompareResult
{
    /// <summary>Fora da lista.</summary>
    Hidden,
    /// <summary>Na lista.</summary>
    Visible,
}

/// <summary>Item da lista de autocompletar; ao ser escolhido, seu texto substitui o fragmento.</summary>
public class AutocompleteItem
{
    public string Text { get; }
    public string? ToolTipTitle { get; set; }
    public string? ToolTipText { get; set; }

    public AutocompleteItem(string text) => Text = text;

    /// <summary>Aparece quando o texto começa pelo fragmento (sem diferenciar maiúsculas) e não é igual a ele.</summary>
    public virtual CompareResult Compare(string fragmentText)
        => Text.StartsWith(fragmentText, StringComparison.InvariantCultureIgnoreCase) && Text != fragmentText
            ? CompareResult.Visible
            : CompareResult.Hidden;
}
