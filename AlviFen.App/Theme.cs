namespace AlviFen.App;

/// <summary>Paleta de cores nomeada da interface (janela, listas, editor, grades, status).</summary>
public sealed class Theme
{
    public string Name { get; private init; } = "";
    public bool IsDark { get; private init; }

    public Color Chrome { get; private init; }
    public Color ChromeText { get; private init; }
    public Color Border { get; private init; }
    public Color SelectionBack { get; private init; }
    public Color SelectionText { get; private init; }
    public Color ListBack { get; private init; }
    public Color ListText { get; private init; }
    public Color EditorBack { get; private init; }
    public Color EditorText { get; private init; }
    public Color StatusBack { get; private init; }
    public Color StatusText { get; private init; }
    public Color HeaderBack { get; private init; }
    public Color HeaderText { get; private init; }
    public Color GridBack { get; private init; }
    public Color GridText { get; private init; }
    public Color GridLines { get; private init; }
    public Color AltRowBack { get; private init; }

    /// <summary>Escuro (VS Code) — padrão.</summary>
    public static Theme Dark { get; } = new()
    {
        Name = "Dark", IsDark = true,
        Chrome = Color.FromArgb(37, 37, 38), ChromeText = Color.FromArgb(204, 204, 204),
        Border = Color.FromArgb(63, 63, 70),
        SelectionBack = Color.FromArgb(38, 79, 120), SelectionText = Color.White,
        ListBack = Color.FromArgb(30, 30, 30), ListText = Color.FromArgb(212, 212, 212),
        EditorBack = Color.FromArgb(30, 30, 30), EditorText = Color.FromArgb(212, 212, 212),
        StatusBack = Color.FromArgb(0, 122, 204), StatusText = Color.White,
        HeaderBack = Color.FromArgb(45, 45, 48), HeaderText = Color.FromArgb(220, 220, 220),
        GridBack = Color.FromArgb(30, 30, 30), GridText = Color.FromArgb(212, 212, 212),
        GridLines = Color.FromArgb(60, 60, 60), AltRowBack = Color.FromArgb(40, 40, 42),
    };

    /// <summary>Claro (SSMS).</summary>
    public static Theme Light { get; } = new()
    {
        Name = "Light", IsDark = false,
        Chrome = Color.FromArgb(238, 238, 242), ChromeText = Color.FromArgb(30, 30, 30),
        Border = Color.FromArgb(204, 206, 219),
        SelectionBack = Color.FromArgb(51, 153, 255), SelectionText = Color.White,
        ListBack = Color.White, ListText = Color.Black,
        EditorBack = Color.White, EditorText = Color.Black,
        StatusBack = Color.FromArgb(0, 122, 204), StatusText = Color.White,
        HeaderBack = Color.FromArgb(240, 240, 240), HeaderText = Color.Black,
        GridBack = Color.White, GridText = Color.Black,
        GridLines = Color.FromArgb(220, 220, 220), AltRowBack = Color.FromArgb(245, 247, 250),
    };

    /// <summary>Corporate (VS 2022, azul claro).</summary>
    public static Theme Corporate { get; } = new()
    {
        Name = "Corporate", IsDark = false,
        Chrome = Color.FromArgb(214, 219, 233), ChromeText = Color.FromArgb(30, 30, 30),
        Border = Color.FromArgb(142, 155, 188),
        SelectionBack = Color.FromArgb(0, 120, 215), SelectionText = Color.White,
        ListBack = Color.White, ListText = Color.FromArgb(30, 30, 30),
        EditorBack = Color.White, EditorText = Color.Black,
        StatusBack = Color.FromArgb(104, 33, 122), StatusText = Color.White,
        HeaderBack = Color.FromArgb(207, 214, 229), HeaderText = Color.FromArgb(27, 41, 62),
        GridBack = Color.White, GridText = Color.Black,
        GridLines = Color.FromArgb(204, 210, 224), AltRowBack = Color.FromArgb(240, 243, 249),
    };

    /// <summary>Alto contraste (GitHub Dark High Contrast).</summary>
    public static Theme HighContrast { get; } = new()
    {
        Name = "HighContrast", IsDark = true,
        Chrome = Color.FromArgb(10, 12, 16), ChromeText = Color.FromArgb(240, 243, 246),
        Border = Color.FromArgb(122, 130, 142),
        SelectionBack = Color.FromArgb(64, 158, 255), SelectionText = Color.FromArgb(10, 12, 16),
        ListBack = Color.FromArgb(10, 12, 16), ListText = Color.FromArgb(240, 243, 246),
        EditorBack = Color.FromArgb(10, 12, 16), EditorText = Color.FromArgb(240, 243, 246),
        StatusBack = Color.FromArgb(39, 43, 51), StatusText = Color.FromArgb(240, 243, 246),
        HeaderBack = Color.FromArgb(33, 38, 45), HeaderText = Color.White,
        GridBack = Color.FromArgb(10, 12, 16), GridText = Color.FromArgb(240, 243, 246),
        GridLines = Color.FromArgb(82, 91, 101), AltRowBack = Color.FromArgb(23, 27, 34),
    };

    /// <summary>Todos os temas, na ordem do menu.</summary>
    public static IReadOnlyList<Theme> All { get; } = [Dark, Light, Corporate, HighContrast];

    /// <summary>Tema pelo nome gravado nas configurações; desconhecido/vazio → Escuro.</summary>
    public static Theme ByName(string? name)
        => All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) ?? Dark;
}
