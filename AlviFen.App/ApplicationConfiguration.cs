namespace AlviFen.App;

/// <summary>
/// Configuração inicial do WinForms. No .NET 6+ o SDK gera esta classe; no net48 ela é escrita à mão
/// com o mesmo efeito: estilos visuais e renderização de texto GDI (TextRenderer) por padrão.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before the first window is created, or WinForms throws. false makes GDI
        // TextRenderer the default.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
